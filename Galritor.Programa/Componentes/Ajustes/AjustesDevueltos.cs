/*
 * Renders an editable settings form from values loaded from the local database and saves them back
 * on submit. OnInitializedAsync reads one ValoresAjustes object through the context factory. Every
 * input's change handler then writes straight into that shared object, and nothing is persisted
 * until the form is submitted and GuardarAsync runs. The form appears only once that read has
 * finished. When the license is not Pro, a notice is shown first, every input is disabled, the
 * save button is left out and GuardarAsync returns without saving.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Core.Rebotes;
using Galritor.Datos;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Ajustes
{
    /// <summary>
    /// Builds its markup by hand in BuildRenderTree, so each sequence number stands for a fixed
    /// source position. The renderer diffs by these numbers, which is why content inside the loops
    /// repeats the same numbers on every iteration.
    /// </summary>
    public class AjustesDevueltos : ComponentBase
    {
        /// <summary>
        /// Null until OnInitializedAsync completes, because the first render happens while the read
        /// is still pending. Edits change this one instance in place and are kept only in memory
        /// until saved.
        /// </summary>
        private Servicios.ValoresAjustes? _valores;

        /// <summary>
        /// Localizer for shared texts, used here only for the save button's label.
        /// </summary>
        [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
        [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
        [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
        [Inject] private Servicios.ServicioLicencia Licencia { get; set; } = default!;
        /// <summary>
        /// Handed to the read and save methods of ValoresAjustes; this component opens no context
        /// itself.
        /// </summary>
        [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // EsPro is read on every render rather than cached, so the notice and every disabled
            // state follow the license's current value each time the component redraws.
            if (!Licencia.EsPro)
            {
                builder.OpenComponent<AvisoPro>(0);
                builder.AddComponentParameter(1, "Titulo", T["Ajustes.Devueltos.SoloPro.Titulo"].Value);
                // The notice's body is a single localized text passed as child content.
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(aviso =>
                {
                    aviso.AddContent(3, T["Ajustes.Devueltos.SoloPro"].Value);
                }));
                builder.CloseComponent();
            }

            // The pattern both checks for null and gives the nested lambdas a non-null local to
            // capture.
            if (_valores is { } valores)
            {
                builder.OpenElement(4, "form");
                builder.AddAttribute(5, "class", "esc-rejilla-tarjetas");
                // The callback targets this component, so it re-renders after GuardarAsync
                // finishes. The prevent-default attribute on the same event stops the browser from
                // posting the form and reloading the page.
                builder.AddAttribute(6, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GuardarAsync));
                builder.AddEventPreventDefaultAttribute(7, "onsubmit", true);

                builder.OpenComponent<Tarjeta>(8);
                builder.AddComponentParameter(9, "Titulo", T["Ajustes.Devueltos.Politica.Titulo"].Value);
                builder.AddComponentParameter(10, "Subtitulo", T["Ajustes.Devueltos.Politica.Subtitulo"].Value);
                builder.AddComponentParameter(11, "Icono", "inbox");
                builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenElement(13, "fieldset");
                    tarjeta.AddAttribute(14, "class", "esc-opciones esc-opciones--columna");
                    // A disabled fieldset disables every radio button inside it, so without Pro
                    // the policy cannot be changed.
                    tarjeta.AddAttribute(15, "disabled", !Licencia.EsPro);
                    tarjeta.OpenElement(16, "legend");
                    tarjeta.AddAttribute(17, "class", "sz-oculto-visual");
                    tarjeta.AddContent(18, T["Ajustes.Devueltos.Politica.Titulo"].Value);
                    tarjeta.CloseElement();
                    // Emits one label and radio for each enum member, in Enum.GetValues order,
                    // reusing sequence numbers 19 to 31 for each item as repeated content
                    // requires.
                    foreach (var politica in Enum.GetValues<PoliticaBaja>())
                    {
                        tarjeta.OpenElement(19, "label");
                        // The extra elegida class marks the label of the currently stored policy.
                        // It moves when another radio is picked, because that change handler
                        // triggers a re-render.
                        tarjeta.AddAttribute(20, "class", valores.RebotesPolitica == politica ? "esc-opcion esc-opcion--larga elegida" : "esc-opcion esc-opcion--larga");
                        tarjeta.OpenElement(21, "input");
                        tarjeta.AddAttribute(22, "type", "radio");
                        tarjeta.AddAttribute(23, "name", "politica");
                        tarjeta.AddAttribute(24, "checked", valores.RebotesPolitica == politica);
                        // foreach gives each iteration its own variable, so each radio's lambda
                        // assigns the policy of its own label, not the last one in the loop.
                        tarjeta.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => valores.RebotesPolitica = politica));
                        tarjeta.CloseElement();
                        tarjeta.OpenElement(26, "span");
                        tarjeta.OpenElement(27, "b");
                        // Text keys are built from the member name. For example, in the action
                        // list below, MoverACarpeta looks up
                        // Ajustes.Devueltos.Accion.MoverACarpeta. Here each policy also needs a
                        // second key ending in .Ayuda.
                        tarjeta.AddContent(28, T["Ajustes.Devueltos.Politica." + politica].Value);
                        tarjeta.CloseElement();
                        tarjeta.OpenElement(29, "span");
                        tarjeta.AddAttribute(30, "class", "sz-nota");
                        tarjeta.AddContent(31, T["Ajustes.Devueltos.Politica." + politica + ".Ayuda"].Value);
                        tarjeta.CloseElement();
                        tarjeta.CloseElement();
                        tarjeta.CloseElement();
                    }
                    // Closes the fieldset. The number field and the switch that follow sit outside
                    // it, so each sets its own disabled state.
                    tarjeta.CloseElement();

                    tarjeta.OpenComponent<Campo>(32);
                    tarjeta.AddComponentParameter(33, "Id", "ajustes-blandos");
                    tarjeta.AddComponentParameter(34, "Etiqueta", T["Ajustes.Devueltos.Blandos"].Value);
                    tarjeta.AddComponentParameter(35, "Ayuda", T["Ajustes.Devueltos.Blandos.Ayuda"].Value);
                    tarjeta.AddComponentParameter(36, "ChildContent", (RenderFragment)(campo =>
                    {
                        campo.OpenElement(37, "input");
                        campo.AddAttribute(38, "class", "sz-entrada esc-numero");
                        campo.AddAttribute(39, "id", "ajustes-blandos");
                        campo.AddAttribute(40, "type", "number");
                        campo.AddAttribute(41, "min", "1");
                        campo.AddAttribute(42, "max", "20");
                        campo.AddAttribute(43, "disabled", !Licencia.EsPro);
                        campo.AddAttribute(44, "aria-describedby", Campo.IdDescripcion("ajustes-blandos"));
                        // Invariant culture keeps the number in the plain digit form a number
                        // input expects, whatever the interface culture.
                        campo.AddAttribute(45, "value", BindConverter.FormatValue(valores.UmbralRebotesBlandos, CultureInfo.InvariantCulture));
                        // The binder parses the text as an int with the same culture and, if
                        // parsing fails, assigns the existing value instead. min and max only
                        // guide the browser, so any integer that parses is assigned on change, and
                        // the 1 to 20 range is enforced only by the browser's validation when the
                        // form is submitted.
                        campo.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => valores.UmbralRebotesBlandos = valor, valores.UmbralRebotesBlandos, CultureInfo.InvariantCulture));
                        // Tells the renderer that this onchange updates the value attribute, so
                        // its record of the field tracks what the user typed and later diffs don't
                        // reset it.
                        campo.SetUpdatesAttributeName("value");
                        campo.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<Interruptor>(47);
                    tarjeta.AddComponentParameter(48, "Id", "ajustes-dominios");
                    tarjeta.AddComponentParameter(49, "Titulo", T["Ajustes.Devueltos.ComprobarDominios"].Value);
                    tarjeta.AddComponentParameter(50, "Descripcion", T["Ajustes.Devueltos.ComprobarDominios.Ayuda"].Value);
                    tarjeta.AddComponentParameter(51, "Deshabilitado", !Licencia.EsPro);
                    // Valor and ValorChanged form a two-way pair: the switch shows the stored flag
                    // and reports each toggle, which the lambda writes back into the shared
                    // object.
                    tarjeta.AddComponentParameter(52, "Valor", valores.RebotesComprobarDominios);
                    tarjeta.AddComponentParameter(53, "ValorChanged", EventCallback.Factory.Create<bool>(this, (bool valor) => valores.RebotesComprobarDominios = valor));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<Tarjeta>(54);
                builder.AddComponentParameter(55, "Titulo", T["Ajustes.Devueltos.Accion.Titulo"].Value);
                builder.AddComponentParameter(56, "Subtitulo", T["Ajustes.Devueltos.Accion.Subtitulo"].Value);
                builder.AddComponentParameter(57, "Icono", "list");
                builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenElement(59, "fieldset");
                    tarjeta.AddAttribute(60, "class", "esc-opciones esc-opciones--columna");
                    tarjeta.AddAttribute(61, "disabled", !Licencia.EsPro);
                    tarjeta.OpenElement(62, "legend");
                    tarjeta.AddAttribute(63, "class", "sz-oculto-visual");
                    tarjeta.AddContent(64, T["Ajustes.Devueltos.Accion.Titulo"].Value);
                    tarjeta.CloseElement();
                    // Same radio layout as the policy list, but without a help line for each
                    // action.
                    foreach (var accion in Enum.GetValues<AccionRebote>())
                    {
                        tarjeta.OpenElement(65, "label");
                        tarjeta.AddAttribute(66, "class", valores.RebotesAccion == accion ? "esc-opcion esc-opcion--larga elegida" : "esc-opcion esc-opcion--larga");
                        tarjeta.OpenElement(67, "input");
                        tarjeta.AddAttribute(68, "type", "radio");
                        tarjeta.AddAttribute(69, "name", "accion");
                        tarjeta.AddAttribute(70, "checked", valores.RebotesAccion == accion);
                        tarjeta.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => valores.RebotesAccion = accion));
                        tarjeta.CloseElement();
                        tarjeta.OpenElement(72, "span");
                        tarjeta.OpenElement(73, "b");
                        tarjeta.AddContent(74, T["Ajustes.Devueltos.Accion." + accion].Value);
                        tarjeta.CloseElement();
                        tarjeta.CloseElement();
                        tarjeta.CloseElement();
                    }
                    tarjeta.CloseElement();

                    // The folder field exists only while MoverACarpeta is the chosen action.
                    // Picking another action re-renders and removes the field, but the folder text
                    // already entered stays in _valores.
                    if (valores.RebotesAccion == AccionRebote.MoverACarpeta)
                    {
                        tarjeta.OpenComponent<Campo>(75);
                        tarjeta.AddComponentParameter(76, "Id", "ajustes-carpeta");
                        tarjeta.AddComponentParameter(77, "Etiqueta", T["Ajustes.Devueltos.Carpeta"].Value);
                        tarjeta.AddComponentParameter(78, "Ayuda", T["Ajustes.Devueltos.Carpeta.Ayuda"].Value);
                        tarjeta.AddComponentParameter(79, "ChildContent", (RenderFragment)(campo =>
                        {
                            campo.OpenElement(80, "input");
                            campo.AddAttribute(81, "class", "sz-entrada");
                            campo.AddAttribute(82, "id", "ajustes-carpeta");
                            // maxlength limits only typing in the browser; the binder assigns
                            // whatever text the field holds.
                            campo.AddAttribute(83, "maxlength", "100");
                            campo.AddAttribute(84, "placeholder", TextosCore.Interfaz("Rebotes.CarpetaDestino"));
                            campo.AddAttribute(85, "value", BindConverter.FormatValue(valores.RebotesCarpeta, culture: null));
                            campo.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => valores.RebotesCarpeta = valor, valores.RebotesCarpeta, culture: null));
                            campo.SetUpdatesAttributeName("value");
                            campo.CloseElement();
                        }));
                        tarjeta.CloseComponent();
                    }

                    tarjeta.OpenComponent<Interruptor>(87);
                    tarjeta.AddComponentParameter(88, "Id", "ajustes-limpiar");
                    tarjeta.AddComponentParameter(89, "Titulo", T["Ajustes.Devueltos.LimpiarTodo"].Value);
                    tarjeta.AddComponentParameter(90, "Descripcion", T["Ajustes.Devueltos.LimpiarTodo.Ayuda"].Value);
                    tarjeta.AddComponentParameter(91, "Deshabilitado", !Licencia.EsPro);
                    tarjeta.AddComponentParameter(92, "Valor", valores.RebotesLimpiarTodo);
                    tarjeta.AddComponentParameter(93, "ValorChanged", EventCallback.Factory.Create<bool>(this, (bool valor) => valores.RebotesLimpiarTodo = valor));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<Campo>(94);
                    tarjeta.AddComponentParameter(95, "Id", "ajustes-dias-atras");
                    tarjeta.AddComponentParameter(96, "Etiqueta", T["Ajustes.Devueltos.DiasAtras"].Value);
                    // Unlike the threshold field, no help text is passed, so this input gets no
                    // aria-describedby link.
                    tarjeta.AddComponentParameter(97, "ChildContent", (RenderFragment)(campo =>
                    {
                        campo.OpenElement(98, "input");
                        campo.AddAttribute(99, "class", "sz-entrada esc-numero");
                        campo.AddAttribute(100, "id", "ajustes-dias-atras");
                        campo.AddAttribute(101, "type", "number");
                        campo.AddAttribute(102, "min", "1");
                        // The same binding rules as the threshold field apply, here with a range
                        // of 1 to 365.
                        campo.AddAttribute(103, "max", "365");
                        campo.AddAttribute(104, "disabled", !Licencia.EsPro);
                        campo.AddAttribute(105, "value", BindConverter.FormatValue(valores.RebotesDiasAtras, CultureInfo.InvariantCulture));
                        campo.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => valores.RebotesDiasAtras = valor, valores.RebotesDiasAtras, CultureInfo.InvariantCulture));
                        campo.SetUpdatesAttributeName("value");
                        campo.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<Tarjeta>(107);
                builder.AddComponentParameter(108, "Titulo", T["Ajustes.Respuestas.Titulo"].Value);
                builder.AddComponentParameter(109, "Subtitulo", T["Ajustes.Respuestas.Subtitulo"].Value);
                builder.AddComponentParameter(110, "Icono", "reply");
                builder.AddComponentParameter(111, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<Campo>(112);
                    tarjeta.AddComponentParameter(113, "Id", "ajustes-respuestas");
                    tarjeta.AddComponentParameter(114, "Etiqueta", T["Ajustes.Respuestas.Cada"].Value);
                    tarjeta.AddComponentParameter(115, "ChildContent", (RenderFragment)(campo =>
                    {
                        campo.OpenElement(116, "select");
                        campo.AddAttribute(117, "class", "sz-entrada");
                        campo.AddAttribute(118, "id", "ajustes-respuestas");
                        campo.AddAttribute(119, "disabled", !Licencia.EsPro);
                        // A null culture means the current culture. The options are plain whole
                        // numbers, so the formatted value matches an option's value attribute.
                        campo.AddAttribute(120, "value", BindConverter.FormatValue(valores.RespuestasMinutos, culture: null));
                        campo.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => valores.RespuestasMinutos = valor, valores.RespuestasMinutos, culture: null));
                        campo.SetUpdatesAttributeName("value");
                        // A fixed set of choices. Picking 30 sends the value "30", which the
                        // binder parses back to 30 and stores in RespuestasMinutos.
                        foreach (var minutos in new[] { 5, 10, 15, 30, 60, 120 })
                        {
                            campo.OpenElement(122, "option");
                            campo.AddAttribute(123, "value", minutos);
                            campo.AddContent(124, Plurales.Plural(T, "Minutos", minutos));
                            campo.CloseElement();
                        }
                        campo.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();

                // Without Pro there is no submit button, so the form offers no way to save.
                if (Licencia.EsPro)
                {
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "sz-fila esc-ancho-completo");
                    builder.OpenComponent<Boton>(127);
                    builder.AddComponentParameter(128, "TipoHtml", "submit");
                    builder.AddComponentParameter(129, "Icono", "circle-check");
                    builder.AddComponentParameter(130, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.AddContent(131, C["Accion.Guardar"].Value);
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs once, when the component first initializes. Blazor renders once before this await
        /// completes and again afterwards, and the form appears in that second render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _valores = await Servicios.ValoresAjustes.LeerAsync(Fabrica);
        }

        private async Task GuardarAsync()
        {
            // Returns while the values are still loading and for non-Pro licenses, so a submit
            // event that still fires saves nothing.
            if (_valores is null || !Licencia.EsPro) return;
            await _valores.GuardarAsync(Fabrica);
            // Shown only after saving completes; if GuardarAsync throws, the notice is skipped.
            Notificaciones.Mostrar(T["Ajustes.Guardados"], Tono.Bien);
        }
    }
}
