/*
 * Renders the page for creating a campaign. It shows a radio group of starting points (blank, each
 * gallery sequence, each gallery template, each of the user's own templates), then name, language
 * and mailbox fields and a create button. Initialization resolves the language, loads mailboxes
 * and own templates, then selects the origin from the query string, which proposes a free name.
 * Choosing another origin or language proposes a new name unless the user has typed one. Creating
 * validates the name, calls the campaign service and navigates to the new campaign, or puts a
 * repeated-name error on the same field so everything typed stays in place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Plantillas;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Campanas;

/// <summary>Crear una campaña: qué enviamos, nombre y buzón.</summary>
/// <remarks>
/// Si el nombre está ocupado avisamos y se corrige <i>aquí</i>, con lo escrito delante, y no
/// después de haberlo borrado todo.
/// </remarks>
[Route("/campanas/nueva")]
public class PaginaNuevaCampana : ComponentBase
{
    /// <summary>
    /// C supplies shared texts such as the cancel label; T supplies this page's texts and the
    /// proposed default name.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private ServicioPlantillas Plantillas { get; set; } = default!;
    [Inject] private ServicioCampanas Campanas { get; set; } = default!;

    /// <summary>Con qué la arrancamos; por eso aparece ya elegida y su nombre propuesto.</summary>
    [SupplyParameterFromQuery(Name = "plantilla")]
    public string? Plantilla { get; set; }

    /// <summary>
    /// Sequence id from the query string; at startup it is combined with Plantilla and Propia into
    /// one OrigenCampana, and Clave gives it priority over the other two when several are present.
    /// </summary>
    [SupplyParameterFromQuery(Name = "secuencia")]
    public string? Secuencia { get; set; }

    /// <summary>
    /// Id of one of the user's own templates; it only matches an option if it appears in the list
    /// loaded into _propias.
    /// </summary>
    [SupplyParameterFromQuery(Name = "propia")]
    public int? Propia { get; set; }

    /// <summary>
    /// En qué idioma escribimos la campaña. Si no viene en la dirección, el de las preferencias.
    /// </summary>
    [SupplyParameterFromQuery(Name = "idioma")]
    public string? Idioma { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // When normalizing the query value gives null, the preference language is used, so the
        // "es" initializer of _idioma is always replaced here.
        _idioma = Idiomas.Normalizar(Idioma) ?? Preferencias.Idioma;
        _buzones = await Campanas.BuzonesAsync();
        // Preselects the first active mailbox; 0 stands for no mailbox, matching the "0" option in
        // the select and the `_buzon > 0` check in CrearAsync.
        _buzon = _buzones.FirstOrDefault(b => b.Activo)?.Id ?? 0;
        // Own templates must be loaded before ElegirAsync, because NombreDe looks up own-template
        // names in _propias.
        _propias = await Plantillas.PropiasAsync();
        // The initial choice goes through the same path as a click, so a free name is proposed at
        // once; _nombreTocado is still false here.
        await ElegirAsync(new OrigenCampana(Plantilla, Secuencia, Propia));
    }

    /// <summary>
    /// With all three members null this is the blank origin, whose key from Clave is "".
    /// </summary>
    private OrigenCampana _origen = new(null, null, null);
    private string _nombre = "";
    private string _idioma = "es";
    private int _buzon;
    /// <summary>
    /// True while CrearAsync waits on the service; it disables the create button.
    /// </summary>
    private bool _creando;
    /// <summary>
    /// Set only by the name input's binder, so names proposed by ElegirAsync never count as typed.
    /// </summary>
    private bool _nombreTocado;
    /// <summary>
    /// Passed to the name Campo as its Error; null shows no message.
    /// </summary>
    private string? _errorNombre;
    private List<Remitente> _buzones = [];
    private List<PlantillaPropia> _propias = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each builder call carries a constant sequence number, and loop iterations repeat the
        // same numbers, so new calls need fixed numbers of their own rather than computed ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-pagina esc-pagina--estrecha");
        builder.OpenComponent<CabeceraPagina>(2);
        builder.AddComponentParameter(3, "Titulo", T["Campanas.Nueva"].Value);
        builder.AddComponentParameter(4, "Subtitulo", T["NuevaCampana.Subtitulo"].Value);
        builder.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "campanas"));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n    ");

        builder.OpenElement(7, "fieldset");
        builder.AddAttribute(8, "class", "esc-opciones esc-opciones--columna esc-origenes");
        builder.OpenElement(9, "legend");
        builder.AddAttribute(10, "class", "sz-etiqueta");
        builder.AddContent(11, T["NuevaCampana.Empezar"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");

        // The blank option is checked when the current key is "", i.e. when no sequence, template
        // or own template is set.
        var enBlanco = new OrigenCampana(null, null, null);
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", Opcion(enBlanco));
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "radio");
        builder.AddAttribute(17, "name", "origen");
        builder.AddAttribute(18, "checked", Clave(_origen) == "");
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ElegirAsync(enBlanco)));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n            ");
        builder.OpenElement(21, "span");
        builder.OpenElement(22, "b");
        builder.AddContent(23, T["NuevaCampana.EnBlanco"].Value);
        builder.CloseElement();
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "sz-nota");
        builder.AddContent(26, T["NuevaCampana.EnBlanco.Texto"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        foreach (var s in Galeria.Secuencias)
        {
            // A fresh variable per iteration, so each onchange lambda captures its own origin
            // rather than the last one.
            var origen = new OrigenCampana(null, s.Id, null);
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", Opcion(origen));
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "radio");
            builder.AddAttribute(31, "name", "origen");
            // Options are compared by Clave, not by the whole OrigenCampana, so only the field
            // that Clave picks decides which radio is checked.
            builder.AddAttribute(32, "checked", Clave(_origen) == Clave(origen));
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ElegirAsync(origen)));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                ");
            builder.OpenElement(35, "span");
            builder.OpenElement(36, "b");
            builder.AddContent(37, s.Nombre(_idioma));
            builder.AddContent(38, " ");
            builder.OpenComponent<Pastilla>(39);
            builder.AddComponentParameter(40, "Tono", Tono.Info);
            // The pill text is a plural form built from the sequence's step count and its Dias
            // value.
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(pastilla =>
                pastilla.AddContent(42, Plurales.Plural(T, "Plantillas.Correos", s.Pasos.Count, s.Dias))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "sz-nota");
            builder.AddContent(45, s.Descripcion(_idioma));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var plantilla in Galeria.Plantillas)
        {
            var origen = new OrigenCampana(plantilla.Id, null, null);
            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", Opcion(origen));
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "radio");
            builder.AddAttribute(50, "name", "origen");
            builder.AddAttribute(51, "checked", Clave(_origen) == Clave(origen));
            builder.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ElegirAsync(origen)));
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                ");
            builder.OpenElement(54, "span");
            builder.OpenElement(55, "b");
            // The template's localized name is passed as a format argument to the label text.
            builder.AddContent(56, T["NuevaCampana.UnCorreo", plantilla.Nombre(_idioma)].Value);
            builder.CloseElement();
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "sz-nota");
            builder.AddContent(59, plantilla.Descripcion(_idioma));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var propia in _propias)
        {
            // Own templates come from the list loaded once at initialization and are not reloaded
            // while the page is open.
            var origen = new OrigenCampana(null, null, propia.Id);
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "class", Opcion(origen));
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "radio");
            builder.AddAttribute(64, "name", "origen");
            builder.AddAttribute(65, "checked", Clave(_origen) == Clave(origen));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ElegirAsync(origen)));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                ");
            builder.OpenElement(68, "span");
            builder.OpenElement(69, "b");
            builder.AddContent(70, T["NuevaCampana.UnCorreo", propia.Nombre].Value);
            builder.CloseElement();
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "sz-nota");
            builder.AddContent(73, T["NuevaCampana.Propia"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n    ");

        builder.OpenComponent<Tarjeta>(75);
        builder.AddAttribute(76, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenElement(77, "div");
            tarjeta.AddAttribute(78, "class", "sz-pila");
            tarjeta.OpenElement(79, "div");
            tarjeta.AddAttribute(80, "class", "esc-rejilla-2");

            tarjeta.OpenComponent<Campo>(81);
            tarjeta.AddComponentParameter(82, "Id", "nueva-nombre");
            tarjeta.AddComponentParameter(83, "Etiqueta", T["Campana.Nombre"].Value);
            tarjeta.AddComponentParameter(84, "Error", _errorNombre);
            tarjeta.AddAttribute(85, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(86, "input");
                campo.AddAttribute(87, "class", "sz-entrada");
                campo.AddAttribute(88, "id", "nueva-nombre");
                // Limits typing in the browser only; CrearAsync does not check the length.
                campo.AddAttribute(89, "maxlength", "100");
                campo.AddAttribute(90, "value", BindConverter.FormatValue(_nombre));
                // The binder fires on change, not on each keystroke. Clearing the field still
                // marks it as touched, but ElegirAsync's empty-name check lets the next origin
                // refill it.
                campo.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) =>
                {
                    _nombre = valor;
                    _nombreTocado = true;
                }, _nombre));
                // Marks value as updated by the browser, so the renderer treats the DOM value as
                // already current after the change event.
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(92, "\r\n                ");

            tarjeta.OpenComponent<Campo>(93);
            tarjeta.AddComponentParameter(94, "Id", "nueva-idioma");
            tarjeta.AddComponentParameter(95, "Etiqueta", T["Campana.Idioma"].Value);
            tarjeta.AddComponentParameter(96, "Ayuda", T["Campana.Idioma.Ayuda"].Value);
            tarjeta.AddAttribute(97, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(98, "select");
                campo.AddAttribute(99, "class", "sz-entrada");
                campo.AddAttribute(100, "id", "nueva-idioma");
                // Links the select to the help text that Campo renders under the id derived from
                // "nueva-idioma".
                campo.AddAttribute(101, "aria-describedby", Campo.IdDescripcion("nueva-idioma"));
                campo.AddAttribute(102, "value", BindConverter.FormatValue(_idioma));
                // After storing the new language, a name is proposed again in that language,
                // subject to the same touched rule.
                campo.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string, Task>(async valor =>
                {
                    _idioma = valor;
                    await CambiarIdiomaAsync();
                }), _idioma));
                campo.SetUpdatesAttributeName("value");
                foreach (var idioma in Idiomas.Todos)
                {
                    campo.OpenElement(104, "option");
                    campo.AddAttribute(105, "value", idioma);
                    campo.AddContent(106, Idiomas.Autonimo(idioma));
                    campo.CloseElement();
                }
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(107, "\r\n                ");

            tarjeta.OpenComponent<Campo>(108);
            tarjeta.AddComponentParameter(109, "Id", "nueva-buzon");
            tarjeta.AddComponentParameter(110, "Etiqueta", T["Campana.Buzon"].Value);
            tarjeta.AddAttribute(111, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(112, "select");
                campo.AddAttribute(113, "class", "sz-entrada");
                campo.AddAttribute(114, "id", "nueva-buzon");
                campo.AddAttribute(115, "value", BindConverter.FormatValue(_buzon));
                // The binder parses the option value as int; "0" means no mailbox and becomes null
                // when creating.
                campo.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { _buzon = valor; }, _buzon));
                campo.SetUpdatesAttributeName("value");
                campo.OpenElement(117, "option");
                campo.AddAttribute(118, "value", "0");
                campo.AddContent(119, T["Campana.Buzon.Ninguno"].Value);
                campo.CloseElement();
                foreach (var buzon in _buzones)
                {
                    campo.OpenElement(120, "option");
                    // The mailbox Id becomes the option value that the int binder reads back.
                    campo.AddAttribute(121, "value", buzon.Id);
                    campo.AddContent(122, buzon.NombreDe);
                    campo.AddMarkupContent(123, " · ");
                    campo.AddContent(124, buzon.EmailDe);
                    campo.CloseElement();
                }
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();

            // The warning appears only when the service returned no mailboxes at all, not when
            // none is active.
            if (_buzones.Count == 0)
            {
                tarjeta.OpenComponent<Aviso>(125);
                tarjeta.AddComponentParameter(126, "Tono", Tono.Cuidado);
                tarjeta.AddAttribute(127, "ChildContent", (RenderFragment)(aviso =>
                {
                    aviso.AddContent(128, T["NuevaCampana.SinBuzones"].Value);
                    aviso.AddContent(129, " ");
                    aviso.OpenElement(130, "a");
                    // Relative href, resolved against the document's base URI like the other links
                    // on this page.
                    aviso.AddAttribute(131, "href", "quien-envia/nuevo");
                    aviso.AddContent(132, T["NuevaCampana.AnadirBuzon"].Value);
                    aviso.CloseElement();
                }));
                tarjeta.CloseComponent();
            }

            tarjeta.OpenElement(133, "p");
            tarjeta.AddAttribute(134, "class", "sz-nota");
            tarjeta.AddContent(135, T["NuevaCampana.NacePara"].Value);
            tarjeta.CloseElement();
            tarjeta.AddMarkupContent(136, "\r\n            ");

            tarjeta.OpenElement(137, "div");
            tarjeta.AddAttribute(138, "class", "sz-fila");
            tarjeta.OpenComponent<Boton>(139);
            tarjeta.AddComponentParameter(140, "Icono", "plus");
            tarjeta.AddComponentParameter(141, "Variante", VarianteBoton.Primario);
            // Clicks go to CrearAsync; with Deshabilitado bound to _creando, a second click cannot
            // start another creation while one is running.
            tarjeta.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CrearAsync));
            tarjeta.AddComponentParameter(143, "Deshabilitado", _creando);
            tarjeta.AddAttribute(144, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(145, T["NuevaCampana.Crear"].Value)));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(146, "\r\n                ");
            tarjeta.OpenComponent<Boton>(147);
            tarjeta.AddComponentParameter(148, "Variante", VarianteBoton.Fantasma);
            // Cancel only navigates to the campaign list; nothing is saved.
            tarjeta.AddComponentParameter(149, "Href", "campanas");
            tarjeta.AddAttribute(150, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(151, C["Accion.Cancelar"].Value)));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();

            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Maps an origin to one key, checking sequence, then template, then own template. With
    /// Plantilla "a" and Secuencia "b" the key is "s:b". The prefixes keep equal ids apart:
    /// template "7" gives "p:7" and own template 7 gives "m:7".
    /// </summary>
    private static string Clave(OrigenCampana o)
        => o.Secuencia is { } s ? $"s:{s}"
         : o.Plantilla is { } p ? $"p:{p}"
         : o.Propia is { } m ? $"m:{m}"
         : "";

    /// <summary>
    /// Every option gets the base classes, and the one whose key equals the current origin's key
    /// also gets " elegida".
    /// </summary>
    private string Opcion(OrigenCampana o)
        => "esc-opcion esc-opcion--larga" + (Clave(_origen) == Clave(o) ? " elegida" : "");

    /// <summary>
    /// Base name for the proposal: the sequence name in the current language, else the template
    /// name, else the own template's name, else the localized default name, which a blank origin
    /// always reaches.
    /// </summary>
    private string NombreDe(OrigenCampana o)
        => Galeria.Secuencia(o.Secuencia)?.Nombre(_idioma)
         ?? Galeria.Plantilla(o.Plantilla)?.Nombre(_idioma)
         ?? _propias.FirstOrDefault(p => p.Id == o.Propia)?.Nombre
         ?? T["NuevaCampana.NombrePorDefecto"];

    /// <summary>
    /// Sets the current origin first, so the radios follow the choice even while the name request
    /// is pending; the service then turns the base name from NombreDe into the name to show.
    /// </summary>
    private async Task ElegirAsync(OrigenCampana o)
    {
        _origen = o;

        // Si ya lo hemos escrito, ése no lo tocamos.
        if (!_nombreTocado || _nombre.Length == 0)
            _nombre = await Campanas.NombreLibreAsync(NombreDe(o));
    }

    /// <summary>
    /// Re-runs the choice with the unchanged origin so the proposed name follows the new _idioma; a
    /// typed name is kept.
    /// </summary>
    private Task CambiarIdiomaAsync() => ElegirAsync(_origen);

    private async Task CrearAsync()
    {
        // Empty or whitespace-only names stop here before any service call; a valid name clears an
        // earlier error.
        _errorNombre = string.IsNullOrWhiteSpace(_nombre) ? T["Campana.Error.Nombre"].Value : null;
        if (_errorNombre is not null) return;

        // Set before the first await, so the render after that await shows the button disabled.
        _creando = true;
        try
        {
            // A _buzon of 0 is sent as null. The service receives the current origin and language
            // as well.
            var id = await Campanas.CrearAsync(_nombre, _buzon > 0 ? _buzon : null, _idioma, _origen);
            // The path is relative to the base URI and uses the id returned by the service.
            Navegacion.NavigateTo($"campanas/{id}");
        }
        catch (NombreCampanaRepetidoException)
        {
            // Only the error text changes; name, language, mailbox and origin keep what the user
            // entered so the name can be corrected here. Other exceptions are not caught.
            _errorNombre = T["Campana.Error.NombreRepetido"];
        }
        finally
        {
            // Runs after success, after the repeated-name error and on any other exception, so the
            // button is enabled again in every case.
            _creando = false;
        }
    }
}
