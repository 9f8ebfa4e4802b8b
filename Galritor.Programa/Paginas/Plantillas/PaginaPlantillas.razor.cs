/*
 * Renders the templates screen by building the Blazor render tree by hand. The screen has a header
 * with a selector for the sample language, a warning when the company record is incomplete, three
 * tabs and two overlays: a preview window and a delete confirmation. The active tab is read from
 * the route parameter, and switching tabs navigates to that tab's URL instead of keeping separate
 * state. Gallery and sequence samples are composed from the company record in the sample language
 * and cached in _html, which the language selector empties. Opening a preview fills _previa,
 * _tituloPrevia and _asuntoPrevia, and clearing _previa closes the window; setting _eliminar opens
 * the confirmation, whose confirm handler deletes the template and reloads the list of own
 * templates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Plantillas;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes;
using Galritor.Programa.Componentes.Plantillas;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Plantillas;

/// <summary>La pantalla Plantillas, en tres pestañas. La primera es una galería de diseños base para
/// ensayar y usar. La segunda, las <em>secuencias</em>: correos unidos por los días de espera que los
/// separan. La tercera, las plantillas propias, que se pueden usar o eliminar.</summary>
[Route("/plantillas")]
[Route("/plantillas/{Pestana}")]
public class PaginaPlantillas : ComponentBase
{
    // El orden de las pestañas vive aquí: la URL de cada una sale de aquí.
    // "" es Galería, que da en /plantillas sin más.
    private static readonly string[] Nombres = ["", "secuencias", "propias"];

    /// <summary>
    /// C supplies the section title and the loading notice; T supplies the rest of the page's
    /// texts, including formatted ones that take a name as an argument.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    /// <summary>
    /// Preferencias gives the starting sample language and also the interface language used for the
    /// help link in the header.
    /// </summary>
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private ServicioPlantillas Plantillas { get; set; } = default!;

    // Hay dos idiomas con peso en esta pantalla: el de la interfaz y el de los correos de ejemplo. Es el
    // segundo el que pilota el resto (el asunto, el cuerpo y la descripción de cada propuesta), y
    // se queda también en la URL de "Usar" para que la campaña que se abre salga en el mismo idioma.
    private string _idioma = "es";

    // La ficha de la propia empresa, con la que se componen los ejemplos. Sin ficha o sin dirección,
    // la página lo avisa arriba.
    private FichaEmpresa _ficha = new();
    /// <summary>
    /// Set only in OnInitializedAsync, so edits made to the company record elsewhere show here only
    /// after the page is initialized again.
    /// </summary>
    private bool _sinFicha;

    // La previa abierta en la ventana, con su título y su asunto, en escritorio o en móvil y con o sin
    // modo oscuro.
    private string? _previa;
    private string? _tituloPrevia;
    private string? _asuntoPrevia;
    /// <summary>
    /// Neither _movil nor _oscuro is reset when the window closes, so the next preview opens with
    /// the same size and dark-mode choice.
    /// </summary>
    private bool _movil;
    private bool _oscuro;

    // La caché es por base y por idioma; se vacía al cambiar el idioma de los ejemplos.
    private readonly Dictionary<string, string> _html = [];

    /// <summary>
    /// Composes the sample with ServicioPlantillas.Componer using the sample language and the
    /// company record, passes it through Plantillas.Previa, and stores it under a key made from the
    /// base and the language. For example, base "carta" in "en" gives the key "carta|en", and later
    /// miniatures or previews of that sample reuse the stored string. The key does not include the
    /// company record, so an entry keeps the record it was composed with until Recomponer empties
    /// the cache.
    /// </summary>
    private string Html(CorreoEjemplo c)
    {
        var clave = c.Base + "|" + _idioma;
        return _html.TryGetValue(clave, out var compuesto)
            ? compuesto
            : _html[clave] = Plantillas.Previa(ServicioPlantillas.Componer(c, _idioma, _ficha), _idioma);
    }

    /// <summary>
    /// The title is the gallery name in the current sample language. The subject goes through
    /// Previa, and the body comes from the same cache the miniature uses, so opening the preview
    /// does not compose the sample again.
    /// </summary>
    private void Ver(PlantillaGaleria p)
    {
        _tituloPrevia = p.Nombre(_idioma);
        _asuntoPrevia = Plantillas.Previa(p.Correo.Asunto(_idioma), _idioma);
        _previa = Html(p.Correo);
    }

    /// <summary>
    /// The title is the sequence name given by the caller rather than the mail's subject, so every
    /// step of one sequence opens under the same window title.
    /// </summary>
    private void VerCorreo(CorreoEjemplo c, string secuencia)
    {
        _tituloPrevia = secuencia;
        _asuntoPrevia = Plantillas.Previa(c.Asunto(_idioma), _idioma);
        _previa = Html(c);
    }

    /// <summary>
    /// Uses the template's own Idioma instead of _idioma, so own templates preview the same way
    /// whatever the selector says. A null subject leaves _asuntoPrevia null, and Previa then omits
    /// the subject line. The body is not cached and goes through Previa each time it is opened.
    /// </summary>
    private void VerPropia(PlantillaPropia p)
    {
        _tituloPrevia = p.Nombre;
        _asuntoPrevia = p.Asunto is { } a ? Plantillas.Previa(a, p.Idioma) : null;
        _previa = Plantillas.Previa(p.Html, p.Idioma);
    }

    // Las propias se cargan de la base; _eliminar es la que espera confirmación para borrarse.
    private List<PlantillaPropia>? _propias;
    /// <summary>
    /// Also serves as the dialog's visibility flag: a non-null value shows DialogoConfirmacion, and
    /// both the confirm path and the cancel path set it back to null.
    /// </summary>
    private PlantillaPropia? _eliminar;

    // Cada pestaña lleva URL propia; Galería vive en /plantillas.
    [Parameter] public string? Pestana { get; set; }

    /// <summary>
    /// Maps the route value to a tab index: "propias" gives 2, and null gives the index of "" which
    /// is 0. An unknown value such as "otra" gives -1 from IndexOf, and Math.Max turns that into 0,
    /// the gallery.
    /// </summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? ""));

    /// <summary>
    /// Turns a tab index into a relative URL: 0 gives "plantillas" and 2 gives
    /// "plantillas/propias". Without forceLoad the app stays loaded, the router passes the new
    /// Pestana to this page, and Indice follows it. Each switch is added to the browser history.
    /// </summary>
    private void Cambiar(int i)
        => Navegacion.NavigateTo(i == 0 ? "plantillas" : "plantillas/" + Nombres[i], forceLoad: false);

    /// <summary>
    /// After this, the next render composes every visible sample again, now in the newly chosen
    /// language.
    /// </summary>
    private void Recomponer() => _html.Clear();

    protected override async Task OnInitializedAsync()
    {
        // Read before the first await because Blazor can render when that await yields, and the
        // header select and the samples already read _idioma.
        _idioma = Preferencias.Idioma;
        _ficha = await Plantillas.FichaAsync(T["Plantillas.EmpresaEjemplo"]);
        // Shows the warning when the record has Id 0 or a blank address.
        _sinFicha = _ficha.Id == 0 || string.IsNullOrWhiteSpace(_ficha.Direccion);
        // Until this returns, _propias stays null and ListaPropias shows the loading note.
        _propias = await Plantillas.PropiasAsync();
    }

    private async Task EliminarAsync()
    {
        // Returns without doing anything if the dialog is confirmed when no template is pending.
        if (_eliminar is null) return;
        await Plantillas.EliminarAsync(_eliminar.Id);
        // The notification reads the name before _eliminar is cleared. If the service call above
        // throws, none of these lines run, so _eliminar stays set and the dialog stays open.
        Notificaciones.Mostrar(T["Plantillas.Eliminada", _eliminar.Nombre]);
        _eliminar = null;
        // Reloads the whole list from the service instead of removing the item locally.
        _propias = await Plantillas.PropiasAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site and rise in source order, because Blazor matches
    /// frames by them when diffing. The helper methods continue the numbering where this method
    /// stops (47 to 48, 94 to 95, 134 to 135, 187 to 188), so any new frame needs a number that
    /// collides with none of these.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-pagina");

        builder.OpenComponent<CabeceraPagina>(2);
        builder.AddComponentParameter(3, "Titulo", C["Seccion.Plantillas"].Value);
        builder.AddComponentParameter(4, "Subtitulo", T["Plantillas.Subtitulo"].Value);
        // The help link uses the interface language from Preferencias, not the sample language in
        // _idioma.
        builder.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "plantillas"));
        builder.AddAttribute(6, "Acciones", (RenderFragment)(b2 =>
        {
            b2.OpenElement(7, "label");
            b2.AddAttribute(8, "class", "esc-selector-idioma");
            b2.OpenElement(9, "span");
            b2.AddAttribute(10, "class", "sz-nota");
            b2.AddContent(11, T["Plantillas.IdiomaEjemplos"].Value);
            b2.CloseElement();
            b2.AddMarkupContent(12, "\r\n                ");
            b2.OpenElement(13, "select");
            b2.AddAttribute(14, "class", "sz-entrada");
            b2.AddAttribute(15, "aria-label", T["Plantillas.IdiomaEjemplos"].Value);
            b2.AddAttribute(16, "value", BindConverter.FormatValue(_idioma));
            // The binder receives the current _idioma, stores the chosen value and empties the
            // cache. SetUpdatesAttributeName tells the renderer that this handler updates "value",
            // which keeps the DOM select in step with _idioma.
            b2.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder<string>(this, valor =>
            {
                _idioma = valor;
                Recomponer();
            }, _idioma));
            b2.SetUpdatesAttributeName("value");
            // Each option's value is the language code that ends up in _idioma, and its label is
            // the name Autonimo returns for that code.
            foreach (var idioma in Idiomas.Todos)
            {
                b2.OpenElement(18, "option");
                b2.AddAttribute(19, "value", idioma);
                b2.AddContent(20, Idiomas.Autonimo(idioma));
                b2.CloseElement();
            }
            b2.CloseElement();
            b2.CloseElement();
        }));
        builder.CloseComponent();

        // Appears only when _sinFicha is true; its button links to ajustes/empresa.
        if (_sinFicha)
        {
            builder.OpenComponent<Aviso>(21);
            builder.AddComponentParameter(22, "Tono", Tono.Cuidado);
            builder.AddComponentParameter(23, "Titulo", T["Plantillas.SinFicha.Titulo"].Value);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.AddContent(25, T["Plantillas.SinFicha"].Value);
                b2.AddMarkupContent(26, "\r\n            ");
                b2.OpenElement(27, "div");
                b2.AddAttribute(28, "class", "sz-fila esc-aviso__acciones");
                b2.OpenComponent<Boton>(29);
                b2.AddComponentParameter(30, "Pequeno", true);
                b2.AddComponentParameter(31, "Variante", VarianteBoton.Normal);
                b2.AddComponentParameter(32, "Href", "ajustes/empresa");
                b2.AddComponentParameter(33, "Icono", "pencil");
                b2.AddAttribute(34, "ChildContent", (RenderFragment)(b3 => b3.AddContent(35, T["Plantillas.SinFicha.Boton"].Value)));
                b2.CloseComponent();
                b2.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(36, "p");
        builder.AddAttribute(37, "class", "sz-nota");
        builder.AddContent(38, T["Plantillas.ComoCrear"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n\r\n    ");

        builder.OpenComponent<Pestanas>(40);
        builder.AddComponentParameter(41, "Etiqueta", C["Seccion.Plantillas"].Value);
        // Activa is derived from the URL, and ActivaChanged goes through Cambiar, so a tab change
        // is always a navigation rather than a local state change.
        builder.AddComponentParameter(42, "Activa", Indice);
        builder.AddComponentParameter(43, "ActivaChanged", EventCallback.Factory.Create<int>(this, Cambiar));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<Pestana>(45);
            b2.AddComponentParameter(46, "Titulo", T["Plantillas.Pestana.Disenos"].Value);
            // Each tab's content is a method of this class converted to a RenderFragment.
            b2.AddAttribute(47, "ChildContent", (RenderFragment)GaleriaDisenos);
            b2.CloseComponent();
            b2.AddMarkupContent(91, "\r\n\r\n        ");

            b2.OpenComponent<Pestana>(92);
            b2.AddComponentParameter(93, "Titulo", T["Plantillas.Pestana.Secuencias"].Value);
            b2.AddAttribute(94, "ChildContent", (RenderFragment)ListaSecuencias);
            b2.CloseComponent();
            b2.AddMarkupContent(131, "\r\n\r\n        ");

            b2.OpenComponent<Pestana>(132);
            b2.AddComponentParameter(133, "Titulo", T["Plantillas.Pestana.Propias"].Value);
            b2.AddAttribute(134, "ChildContent", (RenderFragment)ListaPropias);
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\r\n\r\n");

        builder.OpenComponent<Ventana>(182);
        // The window is visible while _previa is non-null. Closing it clears only _previa; the
        // title and subject are overwritten the next time a preview opens.
        builder.AddComponentParameter(183, "Visible", _previa != null);
        builder.AddComponentParameter(184, "Titulo", _tituloPrevia ?? "");
        builder.AddComponentParameter(185, "Ancha", true);
        builder.AddComponentParameter(186, "OnCerrar", EventCallback.Factory.Create(this, () => { _previa = null; }));
        builder.AddAttribute(187, "ChildContent", (RenderFragment)Previa);
        builder.CloseComponent();
        builder.AddMarkupContent(244, "\r\n\r\n");

        builder.OpenComponent<DialogoConfirmacion>(245);
        builder.AddComponentParameter(246, "Visible", _eliminar != null);
        // The title is formatted even while the dialog is hidden, which is why it falls back to an
        // empty name.
        builder.AddComponentParameter(247, "Titulo", T["Plantillas.Eliminar", _eliminar?.Nombre ?? ""].Value);
        builder.AddComponentParameter(248, "TextoConfirmar", T["Plantillas.Eliminar.Boton"].Value);
        builder.AddComponentParameter(249, "Peligroso", true);
        // Confirming runs EliminarAsync, which deletes the template, clears _eliminar and reloads
        // the list.
        builder.AddComponentParameter(250, "OnConfirmar", EventCallback.Factory.Create(this, EliminarAsync));
        builder.AddComponentParameter(251, "OnCancelar", EventCallback.Factory.Create(this, () => { _eliminar = null; }));
        builder.AddAttribute(252, "NoPasa", (RenderFragment)(b2 => b2.AddContent(253, T["Plantillas.Eliminar.NoPasa"].Value)));
        builder.CloseComponent();
    }

    private void GaleriaDisenos(RenderTreeBuilder b3)
    {
        b3.OpenElement(48, "ul");
        b3.AddAttribute(49, "class", "esc-galeria");
        // C# gives each foreach iteration its own variable, so every card's click handlers open
        // that card's template.
        foreach (var plantilla in Galeria.Plantillas)
        {
            b3.OpenElement(50, "li");
            b3.AddAttribute(51, "class", "esc-galeria__tarjeta");
            b3.OpenElement(52, "button");
            b3.AddAttribute(53, "type", "button");
            b3.AddAttribute(54, "class", "esc-galeria__previa");
            b3.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ver(plantilla)));
            b3.AddAttribute(56, "aria-label", T["Plantillas.Ver", plantilla.Nombre(_idioma)].Value);
            b3.OpenComponent<VistaCorreo>(57);
            // The miniature reads from the cache, so only the first render for each base and
            // language composes the sample.
            b3.AddComponentParameter(58, "Html", Html(plantilla.Correo));
            b3.AddComponentParameter(59, "Miniatura", true);
            b3.AddComponentParameter(60, "Titulo", plantilla.Nombre(_idioma));
            b3.CloseComponent();
            b3.CloseElement();
            b3.AddMarkupContent(61, "\r\n                        ");
            b3.OpenElement(62, "div");
            b3.AddAttribute(63, "class", "esc-galeria__texto");
            b3.OpenElement(64, "b");
            b3.AddContent(65, plantilla.Nombre(_idioma));
            // Only the template that equals Galeria.CartaSencilla gets the recommended badge.
            if (plantilla == Galeria.CartaSencilla)
            {
                b3.OpenComponent<Pastilla>(66);
                b3.AddComponentParameter(67, "Tono", Tono.Acento);
                b3.AddAttribute(68, "ChildContent", (RenderFragment)(b4 => b4.AddContent(69, T["Plantillas.Recomendada"].Value)));
                b3.CloseComponent();
            }
            b3.CloseElement();
            b3.AddMarkupContent(70, "\r\n                            ");
            b3.OpenElement(71, "span");
            b3.AddAttribute(72, "class", "sz-nota");
            b3.AddContent(73, plantilla.Descripcion(_idioma));
            b3.CloseElement();
            b3.CloseElement();
            b3.AddMarkupContent(74, "\r\n                        ");
            b3.OpenElement(75, "div");
            b3.AddAttribute(76, "class", "sz-fila");
            b3.OpenComponent<Boton>(77);
            b3.AddComponentParameter(78, "Pequeno", true);
            b3.AddComponentParameter(79, "Icono", "plus");
            // The link carries the template Id and the current sample language; for example, with
            // _idioma "en" the query ends in "&idioma=en", so the new campaign opens in the
            // language shown here.
            b3.AddComponentParameter(80, "Href", "campanas/nueva?plantilla=" + plantilla.Id + "&idioma=" + _idioma);
            b3.AddAttribute(81, "ChildContent", (RenderFragment)(b4 => b4.AddContent(82, T["Plantillas.Usar"].Value)));
            b3.CloseComponent();
            b3.AddMarkupContent(83, "\r\n                            ");
            b3.OpenComponent<Boton>(84);
            b3.AddComponentParameter(85, "Pequeno", true);
            b3.AddComponentParameter(86, "Variante", VarianteBoton.Fantasma);
            b3.AddComponentParameter(87, "Icono", "eye");
            // This button and the miniature button both call Ver with the same template.
            b3.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ver(plantilla)));
            b3.AddAttribute(89, "ChildContent", (RenderFragment)(b4 => b4.AddContent(90, T["Plantillas.VerBoton"].Value)));
            b3.CloseComponent();
            b3.CloseElement();
            b3.CloseElement();
        }
        b3.CloseElement();
    }

    private void ListaSecuencias(RenderTreeBuilder b3)
    {
        b3.OpenElement(95, "p");
        b3.AddAttribute(96, "class", "sz-nota");
        b3.AddContent(97, T["Plantillas.Secuencias.Explicacion"].Value);
        b3.CloseElement();
        b3.AddMarkupContent(98, "\r\n            ");
        b3.OpenElement(99, "div");
        b3.AddAttribute(100, "class", "esc-rejilla-tarjetas");
        foreach (var secuencia in Galeria.Secuencias)
        {
            b3.OpenComponent<Tarjeta>(101);
            b3.AddComponentParameter(102, "Titulo", secuencia.Nombre(_idioma));
            b3.AddComponentParameter(103, "Subtitulo", secuencia.Descripcion(_idioma));
            b3.AddComponentParameter(104, "Icono", secuencia.Icono);
            b3.AddAttribute(105, "ChildContent", (RenderFragment)(b4 =>
            {
                b4.OpenElement(106, "ol");
                b4.AddAttribute(107, "class", "esc-pasos-secuencia");
                foreach (var paso in secuencia.Pasos)
                {
                    // The handler captures this step's mail and evaluates
                    // secuencia.Nombre(_idioma) when it is clicked, so the title uses the language
                    // selected at that moment.
                    var correo = paso.Correo;
                    b4.OpenElement(108, "li");
                    b4.OpenElement(109, "button");
                    b4.AddAttribute(110, "type", "button");
                    b4.AddAttribute(111, "class", "esc-enlace-boton");
                    b4.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerCorreo(correo, secuencia.Nombre(_idioma))));
                    b4.OpenComponent<TextoConCampos>(113);
                    // The list shows the subject exactly as Asunto returns it, without the Previa
                    // pass that the preview window applies.
                    b4.AddComponentParameter(114, "Texto", correo.Asunto(_idioma));
                    b4.CloseComponent();
                    b4.CloseElement();
                    // The wait note appears only for a positive DiasDeEspera. For example, steps
                    // with waits 0, 3 and 7 show notes on the second and third steps only.
                    if (paso.DiasDeEspera > 0)
                    {
                        b4.OpenElement(115, "span");
                        b4.AddAttribute(116, "class", "sz-nota");
                        b4.AddContent(117, Plurales.Plural(T, "Plantillas.Espera", paso.DiasDeEspera));
                        b4.CloseElement();
                    }
                    b4.CloseElement();
                }
                b4.CloseElement();
                b4.AddMarkupContent(118, "\r\n                        ");
                b4.OpenElement(119, "div");
                b4.AddAttribute(120, "class", "sz-fila");
                b4.OpenComponent<Boton>(121);
                b4.AddComponentParameter(122, "Pequeno", true);
                b4.AddComponentParameter(123, "Icono", "plus");
                // Like the gallery link, this link carries the sequence Id and the current sample
                // language.
                b4.AddComponentParameter(124, "Href", "campanas/nueva?secuencia=" + secuencia.Id + "&idioma=" + _idioma);
                b4.AddAttribute(125, "ChildContent", (RenderFragment)(b5 => b5.AddContent(126, T["Plantillas.CrearCampana"].Value)));
                b4.CloseComponent();
                b4.AddMarkupContent(127, "\r\n                            ");
                b4.OpenElement(128, "span");
                b4.AddAttribute(129, "class", "sz-nota");
                // The step count selects the plural form, and secuencia.Dias is passed as a
                // further argument to the text; for example, a sequence with three steps calls
                // Plural with 3.
                b4.AddContent(130, Plurales.Plural(T, "Plantillas.Correos", secuencia.Pasos.Count, secuencia.Dias));
                b4.CloseElement();
                b4.CloseElement();
            }));
            b3.CloseComponent();
        }
        b3.CloseElement();
    }

    private void ListaPropias(RenderTreeBuilder b3)
    {
        // There are three states: null while loading, a list with no items showing the empty
        // state, and the card list.
        if (_propias is null)
        {
            b3.OpenElement(135, "p");
            b3.AddAttribute(136, "class", "sz-nota");
            b3.AddContent(137, C["Aviso.Cargando"].Value);
            b3.CloseElement();
            return;
        }
        if (_propias.Count == 0)
        {
            b3.OpenComponent<EstadoVacio>(138);
            b3.AddComponentParameter(139, "Icono", "layout-template");
            b3.AddComponentParameter(140, "Titulo", T["Plantillas.Propias.Vacio.Titulo"].Value);
            b3.AddComponentParameter(141, "Texto", T["Plantillas.Propias.Vacio.Texto"].Value);
            b3.CloseComponent();
            return;
        }
        b3.OpenElement(142, "ul");
        b3.AddAttribute(143, "class", "esc-galeria");
        foreach (var propia in _propias)
        {
            b3.OpenElement(144, "li");
            b3.AddAttribute(145, "class", "esc-galeria__tarjeta");
            b3.OpenElement(146, "button");
            b3.AddAttribute(147, "type", "button");
            b3.AddAttribute(148, "class", "esc-galeria__previa");
            b3.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerPropia(propia)));
            b3.AddAttribute(150, "aria-label", T["Plantillas.Ver", propia.Nombre].Value);
            b3.OpenComponent<VistaCorreo>(151);
            // Own-template miniatures are not cached; Previa runs on each render using the
            // template's own language.
            b3.AddComponentParameter(152, "Html", Plantillas.Previa(propia.Html, propia.Idioma));
            b3.AddComponentParameter(153, "Miniatura", true);
            b3.AddComponentParameter(154, "Titulo", propia.Nombre);
            b3.CloseComponent();
            b3.CloseElement();
            b3.AddMarkupContent(155, "\r\n                            ");
            b3.OpenElement(156, "div");
            b3.AddAttribute(157, "class", "esc-galeria__texto");
            b3.OpenElement(158, "b");
            b3.AddContent(159, propia.Nombre);
            b3.CloseElement();
            b3.AddMarkupContent(160, "\r\n                                ");
            b3.OpenElement(161, "span");
            b3.AddAttribute(162, "class", "sz-nota");
            // When a template has no description, the card shows the name of its language instead.
            b3.AddContent(163, propia.Descripcion ?? Idiomas.Autonimo(propia.Idioma));
            b3.CloseElement();
            b3.CloseElement();
            b3.AddMarkupContent(164, "\r\n                            ");
            b3.OpenElement(165, "div");
            b3.AddAttribute(166, "class", "sz-fila");
            b3.OpenComponent<Boton>(167);
            b3.AddComponentParameter(168, "Pequeno", true);
            b3.AddComponentParameter(169, "Icono", "plus");
            // Only the Id is sent, with no language, because an own template carries its own
            // Idioma.
            b3.AddComponentParameter(170, "Href", $"campanas/nueva?propia={propia.Id}");
            b3.AddAttribute(171, "ChildContent", (RenderFragment)(b4 => b4.AddContent(172, T["Plantillas.Usar"].Value)));
            b3.CloseComponent();
            b3.AddMarkupContent(173, "\r\n                                ");
            b3.OpenComponent<Boton>(174);
            b3.AddComponentParameter(175, "Pequeno", true);
            b3.AddComponentParameter(176, "Variante", VarianteBoton.Fantasma);
            b3.AddComponentParameter(177, "Icono", "trash-2");
            b3.AddComponentParameter(178, "SoloIcono", true);
            b3.AddComponentParameter(179, "EtiquetaAccesible", T["Plantillas.Eliminar", propia.Nombre].Value);
            // The trash button only marks the template as pending; deletion happens after the
            // dialog is confirmed.
            b3.AddComponentParameter(180, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _eliminar = propia; }));
            b3.CloseComponent();
            b3.CloseElement();
            b3.CloseElement();
        }
        b3.CloseElement();
    }

    /// <summary>
    /// The controls set _movil and _oscuro, which go straight to VistaCorreo. Changing them
    /// re-renders the same _previa without composing the sample again.
    /// </summary>
    private void Previa(RenderTreeBuilder b2)
    {
        b2.OpenElement(188, "div");
        b2.AddAttribute(189, "class", "sz-fila esc-previa__opciones");
        b2.OpenElement(190, "fieldset");
        b2.AddAttribute(191, "class", "esc-opciones");
        b2.OpenElement(192, "legend");
        b2.AddAttribute(193, "class", "esc-solo-lector");
        b2.AddContent(194, T["Vista.Tamano"].Value);
        b2.CloseElement();
        b2.AddMarkupContent(195, "\r\n                ");
        b2.OpenElement(196, "label");
        // Both radios share the name "previa-tamano". Their checked state and the "elegida" class
        // come from _movil, and each onchange sets a fixed value instead of toggling, so choosing
        // the option that is already selected changes nothing.
        b2.AddAttribute(197, "class", "esc-opcion" + (!_movil ? " elegida" : ""));
        b2.OpenElement(198, "input");
        b2.AddAttribute(199, "type", "radio");
        b2.AddAttribute(200, "name", "previa-tamano");
        b2.AddAttribute(201, "checked", !_movil);
        b2.AddAttribute(202, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _movil = false; }));
        b2.CloseElement();
        b2.OpenComponent<Icono>(203);
        b2.AddComponentParameter(204, "Nombre", "monitor");
        b2.CloseComponent();
        b2.AddContent(205, " ");
        b2.AddContent(206, T["Vista.Escritorio"].Value);
        b2.CloseElement();
        b2.AddMarkupContent(207, "\r\n                ");
        b2.OpenElement(208, "label");
        b2.AddAttribute(209, "class", "esc-opcion" + (_movil ? " elegida" : ""));
        b2.OpenElement(210, "input");
        b2.AddAttribute(211, "type", "radio");
        b2.AddAttribute(212, "name", "previa-tamano");
        b2.AddAttribute(213, "checked", _movil);
        b2.AddAttribute(214, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _movil = true; }));
        b2.CloseElement();
        b2.OpenComponent<Icono>(215);
        b2.AddComponentParameter(216, "Nombre", "menu");
        b2.CloseComponent();
        b2.AddContent(217, " ");
        b2.AddContent(218, T["Vista.Movil"].Value);
        b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(219, "\r\n            ");
        b2.OpenElement(220, "label");
        b2.AddAttribute(221, "class", "sz-casilla");
        b2.OpenElement(222, "input");
        b2.AddAttribute(223, "type", "checkbox");
        b2.AddAttribute(224, "checked", BindConverter.FormatValue(_oscuro));
        // The binder receives the current _oscuro and stores the checkbox value;
        // SetUpdatesAttributeName keeps "checked" in step with it.
        b2.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder<bool>(this, valor => { _oscuro = valor; }, _oscuro));
        b2.SetUpdatesAttributeName("checked");
        b2.CloseElement();
        b2.AddContent(226, " ");
        b2.AddContent(227, T["Vista.Oscuro"].Value);
        b2.CloseElement();
        b2.CloseElement();

        // The subject row is omitted when _asuntoPrevia is null, as happens for own templates
        // without a subject.
        if (_asuntoPrevia != null)
        {
            b2.OpenElement(228, "p");
            b2.AddAttribute(229, "class", "esc-previa__asunto");
            b2.OpenElement(230, "span");
            b2.AddAttribute(231, "class", "sz-nota");
            b2.AddContent(232, T["Vista.Asunto"].Value);
            b2.CloseElement();
            b2.AddContent(233, " ");
            b2.OpenElement(234, "b");
            b2.AddContent(235, _asuntoPrevia);
            b2.CloseElement();
            b2.CloseElement();
        }

        b2.OpenComponent<VistaCorreo>(236);
        // Falls back to an empty string so the parameter is never null when no preview is open.
        b2.AddComponentParameter(237, "Html", _previa ?? "");
        b2.AddComponentParameter(238, "Movil", _movil);
        b2.AddComponentParameter(239, "Oscuro", _oscuro);
        b2.AddComponentParameter(240, "Titulo", _tituloPrevia);
        b2.CloseComponent();

        // This help note is shown only while dark mode is on.
        if (_oscuro)
        {
            b2.OpenElement(241, "p");
            b2.AddAttribute(242, "class", "sz-nota");
            b2.AddContent(243, T["Vista.Oscuro.Ayuda"].Value);
            b2.CloseElement();
        }
    }
}
