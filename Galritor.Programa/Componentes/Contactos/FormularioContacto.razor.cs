/*
 * Renders a contact create-or-edit form as a hand-written Blazor render tree and binds each input
 * directly to the Modelo instance and to the Listas and Etiquetas sets supplied by the parent, so
 * every edit lands in those objects in place. BuildRenderTree lays out sections for person,
 * company, custom fields, lists and tags, origin and notes. Each field is wrapped in the shared
 * Campo component through PonerCampo, with the input itself drawn by a separate fragment or
 * method. Custom field values live in Modelo.Personalizados under each field's Clave, read through
 * Valor and written through Poner. The custom-field and lists sections appear only when their
 * source collections are non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using Campo = Galritor.UI.Componentes.Campo;

namespace Galritor.Programa.Componentes.Contactos
{
    /// <summary>Formulario de alta o edición de contacto.</summary>
    public class FormularioContacto : ComponentBase
    {
        /// <summary>
        /// Heading level for every section title: Titulo builds the tag name as "h" plus this
        /// value, so the default 3 yields h3 elements. The value is used without any range check.
        /// </summary>
        [Parameter]
        public int Nivel { get; set; } = 3;

        /// <summary>
        /// Every bound input writes straight into this object, so the parent observes edits through
        /// its own reference rather than through a callback.
        /// </summary>
        [Parameter, EditorRequired]
        public Contacto Modelo { get; set; } = new Contacto();

        /// <summary>
        /// Ids of the lists the contact belongs to. Opcion reads it to tick checkboxes, and Cambiar
        /// adds or removes ids in this same set instance.
        /// </summary>
        [Parameter, EditorRequired]
        public HashSet<int> Listas { get; set; } = new HashSet<int>();

        /// <summary>
        /// Ids of the contact's tags, kept the same way as Listas: read by Opcion and mutated in
        /// place by Cambiar.
        /// </summary>
        [Parameter, EditorRequired]
        public HashSet<int> Etiquetas { get; set; } = new HashSet<int>();

        /// <summary>
        /// Custom field definitions. Each one's Id builds its element id, and its Clave is the key
        /// into Modelo.Personalizados. When the list is empty, the whole section is omitted.
        /// </summary>
        [Parameter]
        public IReadOnlyList<CampoPersonalizado> Campos { get; set; } = Array.Empty<CampoPersonalizado>();

        /// <summary>
        /// Every list offered as a checkbox. Each entry's Id is looked up in Listas to decide
        /// whether it starts ticked.
        /// </summary>
        [Parameter]
        public IReadOnlyList<Galritor.Programa.Servicios.ResumenLista> TodasLasListas { get; set; }
            = Array.Empty<Galritor.Programa.Servicios.ResumenLista>();

        [Parameter]
        public IReadOnlyList<Galritor.Programa.Servicios.ResumenEtiqueta> TodasLasEtiquetas { get; set; }
            = Array.Empty<Galritor.Programa.Servicios.ResumenEtiqueta>();

        /// <summary>
        /// Texto del error bajo el campo de Email o vacío. Opcional.
        /// </summary>
        [Parameter]
        public string? ErrorEmail { get; set; }

        /// <summary>
        /// Acción que acompaña a ErrorEmail junto al campo de Email.
        /// </summary>
        [Parameter]
        public RenderFragment? AccionErrorEmail { get; set; }

        [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
        /// <summary>
        /// Source of all labels, headings and help texts, looked up by string key at render time.
        /// </summary>
        [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed per source position so the diff can match elements between
        /// renders. Loop bodies reuse the same numbers on every iteration, and helpers open regions
        /// so their inner numbering cannot clash with these.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "sz-pila");

            b.OpenElement(2, "section");
            b.AddAttribute(3, "class", "esc-seccion");
            b.AddAttribute(4, "aria-labelledby", "contacto-persona");
            // The heading id matches the section's aria-labelledby, so each section is named by
            // its own heading.
            b.AddContent(5, Titulo("contacto-persona", T["Contacto.Seccion.Persona"]));
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "esc-rejilla-2");
            PonerCampo(b, 8, "contacto-nombre", T["Contacto.Campo.Nombre"].Value,
                Entrada("contacto-nombre", null, "100", Modelo.Nombre, v => Modelo.Nombre = v));
            PonerCampo(b, 9, "contacto-apellidos", T["Contacto.Campo.Apellidos"].Value,
                Entrada("contacto-apellidos", null, "150", Modelo.Apellidos, v => Modelo.Apellidos = v));
            // Email is built inline instead of through PonerCampo because it also passes Error and
            // AccionError, parameters PonerCampo does not forward.
            b.OpenComponent<Campo>(10);
            b.AddComponentParameter(11, "Id", "contacto-email");
            b.AddComponentParameter(12, "Etiqueta", T["Contacto.Campo.Email"].Value);
            b.AddComponentParameter(13, "Error", ErrorEmail);
            // AccionErrorEmail is wrapped in a new fragment that renders it as content, so Campo
            // always receives a fragment for AccionError.
            b.AddComponentParameter(14, "AccionError", (RenderFragment)(a => a.AddContent(0, AccionErrorEmail)));
            b.AddComponentParameter(15, "ChildContent",
                Entrada("contacto-email", "email", "254", Modelo.Email, v => Modelo.Email = v));
            b.CloseComponent();
            // ListaIdiomas is passed as a method group and converts to a RenderFragment. Its
            // select sets aria-describedby to Campo.IdDescripcion for the same id that receives
            // the help text here.
            PonerCampo(b, 16, "contacto-idioma", T["Contacto.Campo.Idioma"].Value, ListaIdiomas,
                T["Contacto.Idioma.Ayuda"].Value);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(17, "section");
            b.AddAttribute(18, "class", "esc-seccion");
            b.AddAttribute(19, "aria-labelledby", "contacto-empresa");
            b.AddContent(20, Titulo("contacto-empresa", T["Contacto.Seccion.Empresa"]));
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "esc-rejilla-2");
            PonerCampo(b, 23, "contacto-empresa-nombre", T["Contacto.Campo.Empresa"].Value,
                Entrada("contacto-empresa-nombre", null, "200", Modelo.Empresa, v => Modelo.Empresa = v));
            PonerCampo(b, 24, "contacto-cargo", T["Contacto.Campo.Cargo"].Value,
                Entrada("contacto-cargo", null, "100", Modelo.Cargo, v => Modelo.Cargo = v));
            PonerCampo(b, 25, "contacto-telefono", T["Contacto.Campo.Telefono"].Value,
                Entrada("contacto-telefono", "tel", "40", Modelo.Telefono, v => Modelo.Telefono = v));
            PonerCampo(b, 26, "contacto-web", T["Contacto.Campo.Web"].Value,
                Entrada("contacto-web", "url", "200", Modelo.Web, v => Modelo.Web = v));
            PonerCampo(b, 27, "contacto-ciudad", T["Contacto.Campo.Ciudad"].Value,
                Entrada("contacto-ciudad", null, "100", Modelo.Ciudad, v => Modelo.Ciudad = v));
            PonerCampo(b, 28, "contacto-pais", T["Contacto.Campo.Pais"].Value, ListaPaises);
            b.CloseElement();
            b.CloseElement();

            if (Campos.Count > 0)
            {
                b.OpenElement(30, "section");
                b.AddAttribute(31, "class", "esc-seccion");
                b.AddAttribute(32, "aria-labelledby", "contacto-propios");
                b.AddContent(33, Titulo("contacto-propios", T["Contacto.Seccion.Propios"]));
                b.OpenElement(34, "div");
                b.AddAttribute(35, "class", "esc-rejilla-2");
                foreach (var campo in Campos)
                {
                    // Element id comes from the field's Id. For example, Id 7 gives
                    // contacto-propio-7, so distinct Ids keep the element ids unique.
                    var id = "contacto-propio-" + campo.Id;
                    var clave = campo.Clave;
                    // Yes/no fields skip Campo and render a checkbox inside its own label. The
                    // checked state is derived by CamposPropios.EsSi from the stored text.
                    if (campo.Tipo == TipoCampoPersonalizado.SiNo)
                    {
                        b.OpenElement(36, "label");
                        b.AddAttribute(37, "class", "sz-casilla esc-casilla-campo");
                        b.OpenElement(38, "input");
                        b.AddAttribute(39, "type", "checkbox");
                        b.AddAttribute(40, "id", id);
                        b.AddAttribute(41, "checked", CamposPropios.EsSi(Valor(clave)));
                        // A checkbox change carries a boolean; any value other than true is
                        // treated as unticked.
                        b.AddAttribute(42, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, e => PonerSiNo(clave, e.Value is true)));
                        b.CloseElement();
                        b.AddContent(43, " ");
                        b.AddContent(44, campo.Nombre);
                        b.CloseElement();
                    }
                    else
                    {
                        // Every non-yes/no type goes through EntradaPropia, which picks the HTML
                        // input type from campo.Tipo.
                        PonerCampo(b, 45, id, campo.Nombre, EntradaPropia(id, clave, campo.Tipo));
                    }
                }
                b.CloseElement();
                b.CloseElement();
            }

            // The section appears if either collection has entries, and each fieldset then checks
            // its own count, so an empty lists group or tags group is left out on its own.
            if (TodasLasListas.Count > 0 || TodasLasEtiquetas.Count > 0)
            {
                b.OpenElement(50, "section");
                b.AddAttribute(51, "class", "esc-seccion");
                b.AddAttribute(52, "aria-labelledby", "contacto-listas");
                b.AddContent(53, Titulo("contacto-listas", T["Contacto.Seccion.Listas"]));
                if (TodasLasListas.Count > 0)
                {
                    b.OpenElement(54, "fieldset");
                    b.AddAttribute(55, "class", "esc-opciones");
                    b.OpenElement(56, "legend");
                    b.AddAttribute(57, "class", "sz-etiqueta");
                    b.AddContent(58, T["Contactos.Pestana.Listas"].Value);
                    b.CloseElement();
                    foreach (var lista in TodasLasListas)
                        Opcion(b, 59, "esc-opcion", Listas, lista.Id, lista.Nombre);
                    b.CloseElement();
                }
                if (TodasLasEtiquetas.Count > 0)
                {
                    b.OpenElement(60, "fieldset");
                    b.AddAttribute(61, "class", "esc-opciones");
                    b.OpenElement(62, "legend");
                    b.AddAttribute(63, "class", "sz-etiqueta");
                    b.AddContent(64, T["Contactos.Pestana.Etiquetas"].Value);
                    b.CloseElement();
                    // The tag's Color is interpolated into a class name: a Color of azul gives
                    // esc-etiqueta--azul.
                    foreach (var etiqueta in TodasLasEtiquetas)
                        Opcion(b, 65, $"esc-opcion esc-opcion--etiqueta esc-etiqueta--{etiqueta.Color}",
                            Etiquetas, etiqueta.Id, etiqueta.Nombre);
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(70, "section");
            b.AddAttribute(71, "class", "esc-seccion");
            b.AddAttribute(72, "aria-labelledby", "contacto-origen");
            b.AddContent(73, Titulo("contacto-origen", T["Contacto.Seccion.Origen"]));
            b.OpenElement(74, "p");
            b.AddAttribute(75, "class", "sz-nota");
            b.AddContent(76, T["Contacto.Origen.Ayuda"].Value);
            b.CloseElement();
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "esc-rejilla-2");
            PonerCampo(b, 79, "contacto-origen-dato", T["Contacto.Campo.OrigenDato"].Value, EntradaOrigen);
            PonerCampo(b, 80, "contacto-base", T["Contacto.Campo.BaseLegal"].Value, ListaBasesLegales);
            PonerCampo(b, 81, "contacto-consentimiento", T["Contacto.Campo.FechaConsentimiento"].Value,
                EntradaConsentimiento);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(82, "section");
            b.AddAttribute(83, "class", "esc-seccion");
            b.AddAttribute(84, "aria-labelledby", "contacto-notas");
            b.AddContent(85, Titulo("contacto-notas", T["Contacto.Campo.Observaciones"]));
            // The heading and the field label use the same key. Passing esc-sin-etiqueta as Clase
            // gives Campo an extra class for this field.
            PonerCampo(b, 86, "contacto-observaciones", T["Contacto.Campo.Observaciones"].Value,
                EntradaObservaciones, T["Contacto.Observaciones.Ayuda"].Value, "esc-sin-etiqueta");
            b.CloseElement();

            b.CloseElement();
        }

        /// <summary>El título de sección con su nivel semántico.</summary>
        private RenderFragment Titulo(string id, string texto) => b =>
        {
            b.OpenElement(0, "h" + Nivel);
            b.AddAttribute(1, "id", id);
            b.AddAttribute(2, "class", "esc-subtitulo");
            b.AddContent(3, texto);
            b.CloseElement();
        };

        /// <summary>
        /// Opens a region at the caller's sequence number so the inner numbers 0 to 5 restart
        /// inside it and cannot collide with the caller's. Ayuda and Clase are only passed when
        /// non-null, which leaves Campo's own values for them untouched otherwise.
        /// </summary>
        private static void PonerCampo(RenderTreeBuilder b, int secuencia, string id, string etiqueta,
            RenderFragment contenido, string? ayuda = null, string? clase = null)
        {
            b.OpenRegion(secuencia);
            b.OpenComponent<Campo>(0);
            b.AddComponentParameter(1, "Id", id);
            b.AddComponentParameter(2, "Etiqueta", etiqueta);
            if (ayuda != null) b.AddComponentParameter(3, "Ayuda", ayuda);
            if (clase != null) b.AddComponentParameter(4, "Clase", clase);
            b.AddComponentParameter(5, "ChildContent", contenido);
            b.CloseComponent();
            b.CloseRegion();
        }

        private RenderFragment Entrada(string id, string? tipo, string maximo, string? valor, Action<string?> poner) => b =>
        {
            b.OpenElement(0, "input");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", id);
            if (tipo != null) b.AddAttribute(3, "type", tipo);
            b.AddAttribute(4, "maxlength", maximo);
            b.AddAttribute(5, "autocomplete", "off");
            b.AddAttribute(6, "value", BindConverter.FormatValue(valor));
            b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, poner, valor));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
        };

        /// <summary>
        /// Custom inputs do not use a binder. Each render reads the current text from
        /// Personalizados via Valor, and each change goes through Poner, which trims it or removes
        /// the key. Numero maps to number, Fecha to date, and any other type to text. Every custom
        /// value is capped at 500 characters.
        /// </summary>
        private RenderFragment EntradaPropia(string id, string clave, TipoCampoPersonalizado tipo) => b =>
        {
            b.OpenElement(0, "input");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", id);
            b.AddAttribute(3, "type", tipo switch
            {
                TipoCampoPersonalizado.Numero => "number",
                TipoCampoPersonalizado.Fecha => "date",
                _ => "text"
            });
            b.AddAttribute(4, "value", Valor(clave));
            b.AddAttribute(5, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => Poner(clave, e.Value?.ToString())));
            b.AddAttribute(6, "maxlength", "500");
            b.CloseElement();
        };

        /// <summary>
        /// marcado is computed once per render and drives both the checkbox and the label class.
        /// For example, clase esc-opcion with the id present in the set becomes "esc-opcion
        /// elegida". Toggling calls Cambiar on the very set passed in.
        /// </summary>
        private void Opcion(RenderTreeBuilder b, int secuencia, string clase, HashSet<int> conjunto, int id, string nombre)
        {
            var marcado = conjunto.Contains(id);
            b.OpenRegion(secuencia);
            b.OpenElement(0, "label");
            b.AddAttribute(1, "class", clase + (marcado ? " elegida" : ""));
            b.OpenElement(2, "input");
            b.AddAttribute(3, "type", "checkbox");
            b.AddAttribute(4, "checked", marcado);
            b.AddAttribute(5, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => Cambiar(conjunto, id, e.Value is true)));
            b.CloseElement();
            b.AddContent(6, " ");
            b.AddContent(7, nombre);
            b.CloseElement();
            b.CloseRegion();
        }

        private void ListaIdiomas(RenderTreeBuilder b)
        {
            b.OpenElement(0, "select");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-idioma");
            b.AddAttribute(3, "aria-describedby", Campo.IdDescripcion("contacto-idioma"));
            b.AddAttribute(4, "value", BindConverter.FormatValue(Modelo.Idioma));
            b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, v => Modelo.Idioma = v, Modelo.Idioma));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(6, "option");
            b.AddAttribute(7, "value");
            b.AddContent(8, T["Contacto.Idioma.DeLaCampana"].Value);
            b.CloseElement();
            foreach (var idioma in Idiomas.Todos)
            {
                b.OpenElement(9, "option");
                b.AddAttribute(10, "value", idioma);
                b.AddContent(11, Idiomas.Autonimo(idioma));
                b.CloseElement();
            }
            b.CloseElement();
        }

        private void ListaPaises(RenderTreeBuilder b)
        {
            b.OpenElement(0, "select");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-pais");
            b.AddAttribute(3, "value", BindConverter.FormatValue(Modelo.Pais));
            b.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, v => Modelo.Pais = v, Modelo.Pais));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(5, "option");
            b.AddAttribute(6, "value");
            b.CloseElement();
            var actual = Modelo.Pais;
            if (!string.IsNullOrEmpty(actual)
                && Galritor.Programa.Servicios.Paises.Todos().All(p => p.Codigo != actual))
            {
                b.OpenElement(7, "option");
                b.AddAttribute(8, "value", actual);
                b.AddContent(9, actual);
                b.CloseElement();
            }
            foreach (var pais in Galritor.Programa.Servicios.Paises.Todos())
            {
                b.OpenElement(10, "option");
                b.AddAttribute(11, "value", pais.Codigo);
                b.AddContent(12, pais.Nombre);
                b.CloseElement();
            }
            b.CloseElement();
        }

        private void EntradaOrigen(RenderTreeBuilder b)
        {
            b.OpenElement(0, "input");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-origen-dato");
            b.AddAttribute(3, "maxlength", "200");
            b.AddAttribute(4, "placeholder", T["Contacto.Origen.Ejemplo"].Value);
            b.AddAttribute(5, "value", BindConverter.FormatValue(Modelo.OrigenDato));
            b.AddAttribute(6, "onchange",
                EventCallback.Factory.CreateBinder(this, v => Modelo.OrigenDato = v, Modelo.OrigenDato));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
        }

        private void ListaBasesLegales(RenderTreeBuilder b)
        {
            b.OpenElement(0, "select");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-base");
            b.AddAttribute(3, "value", BindConverter.FormatValue(Modelo.BaseLegal));
            b.AddAttribute(4, "onchange",
                EventCallback.Factory.CreateBinder(this, v => Modelo.BaseLegal = v, Modelo.BaseLegal));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(5, "option");
            b.AddAttribute(6, "value");
            b.CloseElement();
            // Same pattern as the country list: a stored value missing from BasesLegales.Todas
            // gets a raw option. Known values are labelled through the key BaseLegal. followed by
            // the value.
            var actual = Modelo.BaseLegal;
            if (!string.IsNullOrEmpty(actual) && !BasesLegales.Todas.Contains(actual))
            {
                b.OpenElement(7, "option");
                b.AddAttribute(8, "value", actual);
                b.AddContent(9, actual);
                b.CloseElement();
            }
            foreach (var baseLegal in BasesLegales.Todas)
            {
                b.OpenElement(10, "option");
                b.AddAttribute(11, "value", baseLegal);
                b.AddContent(12, T["BaseLegal." + baseLegal].Value);
                b.CloseElement();
            }
            b.CloseElement();
        }

        private void EntradaConsentimiento(RenderTreeBuilder b)
        {
            b.OpenElement(0, "input");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-consentimiento");
            b.AddAttribute(3, "type", "date");
            // The stored moment is converted to local time and formatted as yyyy-MM-dd with the
            // invariant culture, the format a date input expects regardless of UI culture.
            b.AddAttribute(4, "value",
                Modelo.FechaConsentimiento?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarConsentimiento));
            b.CloseElement();
        }

        private void EntradaObservaciones(RenderTreeBuilder b)
        {
            b.OpenElement(0, "textarea");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", "contacto-observaciones");
            b.AddAttribute(3, "rows", "3");
            b.AddAttribute(4, "maxlength", "4000");
            b.AddAttribute(5, "aria-describedby", Campo.IdDescripcion("contacto-observaciones"));
            b.AddAttribute(6, "value", BindConverter.FormatValue(Modelo.Observaciones));
            b.AddAttribute(7, "onchange",
                EventCallback.Factory.CreateBinder(this, v => Modelo.Observaciones = v, Modelo.Observaciones));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
        }

        private string? Valor(string clave) =>
            Modelo.Personalizados.GetValueOrDefault(clave);

        private void Poner(string clave, string? valor)
        {
            // Blank or whitespace-only input removes the key so empty custom values are not kept.
            // Anything else is stored trimmed: "  12 " becomes "12".
            if (string.IsNullOrWhiteSpace(valor)) Modelo.Personalizados.Remove(clave);
            else Modelo.Personalizados[clave] = valor.Trim();
        }

        /// <summary>
        /// Stores the localized Comun.Si or Comun.No text rather than a boolean, so the saved value
        /// follows the wording for the current culture.
        /// </summary>
        private void PonerSiNo(string clave, bool si) =>
            Poner(clave, si ? T["Comun.Si"] : T["Comun.No"]);

        private static void Cambiar(HashSet<int> conjunto, int id, bool marcado)
        {
            // HashSet Add and Remove are no-ops for an id that is already present or already
            // absent, so repeated events leave the set consistent.
            if (marcado) conjunto.Add(id);
            else conjunto.Remove(id);
        }

        private void CambiarConsentimiento(ChangeEventArgs e)
        {
            // A cleared date input sends an empty string, TryParseExact fails, and the date
            // becomes null. A picked day is read as local midnight (AssumeLocal) and stored in
            // UTC. EntradaConsentimiento converts it back to local time, so within the same time
            // zone the same day is shown again.
            var fecha = e.Value?.ToString();
            Modelo.FechaConsentimiento = System.DateTime.TryParseExact(fecha, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var dia)
                ? dia.ToUniversalTime()
                : null;
        }
    }
}
