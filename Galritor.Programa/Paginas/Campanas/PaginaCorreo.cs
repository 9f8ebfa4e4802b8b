/*
 * Renders the editor page for one message of a campaign and keeps a working copy in memory until
 * the user saves. CargarAsync loads the message into _edicion and picks a language version into
 * _version. Each edit handler changes those objects in place and calls Cambio, which marks the
 * page unsaved and, after a short pause, runs Recomponer. Recomponer rebuilds the composed mail
 * (_compuesto) and its spam report (_informe), which feed the preview and the review tab. New
 * language versions are added through the AI panel, whose callbacks reach AplicarCorreo or
 * CrearSinTraducir, and a NavigationLock with a confirmation dialog holds back navigation while
 * changes are unsaved.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Correo;
using Galritor.Programa.Componentes.Resultados;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Campanas;

[Route("/campanas/{IdCampana:int}/correos/{Id:int}")]
public partial class PaginaCorreo : ComponentBase, IDisposable
{
    /// <summary>
    /// The message being edited: its campaign, its list of language versions and the Mensaje
    /// settings that all versions share. It stays null until CargarAsync has read it.
    /// </summary>
    Servicios.EdicionCorreo? _edicion;
    /// <summary>
    /// The language version on screen. Edits are written straight into this object, so unsaved
    /// edits to other versions stay in _edicion.Versiones while the user switches between
    /// languages.
    /// </summary>
    Servicios.EdicionVersion? _version;
    /// <summary>
    /// Result of Correos.Componer for the current version: final subject, final HTML, warnings and
    /// the raw message. It is null until the first composition succeeds.
    /// </summary>
    Core.Correo.CorreoCompuesto? _compuesto;
    /// <summary>
    /// Report from ServicioCorreos.Analizar for the current composition. The review tab renders
    /// nothing while this is null.
    /// </summary>
    Core.Correo.InformeSpam? _informe;
    /// <summary>
    /// Tracking rows for the current _filtro. Null means they are not fetched yet, while an empty
    /// list means there are no rows.
    /// </summary>
    List<Servicios.FilaSeguimiento>? _seguimiento;
    /// <summary>
    /// _enviados is the count from Correos.EnviadosAsync and shows a warning when it is above zero.
    /// _pestana is the active tab index handed to Pestanas and starts at 1.
    /// </summary>
    int _enviados, _pestana = 1;
    /// <summary>
    /// _cambios marks unsaved edits. _movil and _oscuro only change the preview and never call
    /// Cambio. _porDentro opens the window with the raw composed message.
    /// </summary>
    bool _cambios, _movil, _oscuro, _porDentro;
    /// <summary>
    /// Route value. CargarAsync requires the loaded message to belong to this campaign and
    /// otherwise sends the user back to the campaign page.
    /// </summary>
    [Parameter] public int IdCampana { get; set; }
    /// <summary>
    /// Route value selecting the message. OnParametersSetAsync reloads only when this differs from
    /// the loaded message's id.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Builds the whole page: a navigation lock, the header, the language bar, a tabbed editor on
    /// the left, the preview on the right, then the AI panel, the raw-message window and four
    /// dialogs. The integers passed to each builder call are sequence numbers the renderer uses to
    /// match output between renders. Each call site keeps one constant number, increasing in source
    /// order, and loops reuse the same number on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // OnBeforeInternalNavigation lets AntesDeSalir cancel in-app navigation and open the leave
        // dialog instead. ConfirmExternalNavigation makes the browser ask before leaving the app,
        // but only while _cambios is true.
        builder.OpenComponent<NavigationLock>(0);
        builder.AddComponentParameter(1, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, AntesDeSalir));
        builder.AddComponentParameter(2, "ConfirmExternalNavigation", _cambios);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "esc-pagina esc-pagina--editor");
        // The editor appears only once both a message and a version are loaded. The AI panel and
        // the dialogs below render in either case.
        if (_edicion is null || _version is null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "sz-nota");
            builder.AddContent(8, C["Aviso.Cargando"]);
            builder.CloseElement();
        }
        else
        {
            var e = _edicion;
            builder.OpenComponent<CabeceraPagina>(9);
            // The title template receives the message's place in the campaign. For example,
            // Posicion 2 and Total 5 fill its two placeholders with 2 and 5.
            builder.AddComponentParameter(10, "Titulo", T["Correo.Titulo", e.Posicion, e.Total].Value);
            builder.AddComponentParameter(11, "Subtitulo", e.Campana.Nombre);
            builder.AddComponentParameter(12, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "editor"));
            builder.AddAttribute(13, "Acciones", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<Boton>(14);
                b2.AddComponentParameter(15, "Variante", VarianteBoton.Fantasma);
                b2.AddComponentParameter(16, "Icono", "chevron-left");
                b2.AddComponentParameter(17, "Href", $"campanas/{IdCampana}");
                b2.AddAttribute(18, "ChildContent", (RenderFragment)(b3 => b3.AddContent(19, T["Correo.Volver"])));
                b2.CloseComponent();
                b2.AddMarkupContent(20, "\n");
                b2.OpenComponent<Boton>(21);
                b2.AddComponentParameter(22, "Variante", VarianteBoton.Normal);
                b2.AddComponentParameter(23, "Icono", "sparkles");
                b2.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirIa));
                b2.AddAttribute(25, "ChildContent", (RenderFragment)(b3 => b3.AddContent(26, T["Ia.Boton"])));
                b2.CloseComponent();
                b2.AddMarkupContent(27, "\n");
                b2.OpenComponent<Boton>(28);
                b2.AddComponentParameter(29, "Variante", VarianteBoton.Normal);
                b2.AddComponentParameter(30, "Icono", "flask-conical");
                b2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirPruebaAsync));
                b2.AddAttribute(32, "ChildContent", (RenderFragment)(b3 => b3.AddContent(33, T["Correo.Prueba"])));
                b2.CloseComponent();
                b2.AddMarkupContent(34, "\n");
                b2.OpenComponent<Boton>(35);
                b2.AddComponentParameter(36, "Variante", VarianteBoton.Normal);
                b2.AddComponentParameter(37, "Icono", "layout-template");
                b2.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirPlantilla));
                b2.AddAttribute(39, "ChildContent", (RenderFragment)(b3 => b3.AddContent(40, T["Correo.GuardarPlantilla"])));
                b2.CloseComponent();
                b2.AddMarkupContent(41, "\n");
                b2.OpenComponent<Boton>(42);
                b2.AddComponentParameter(43, "Icono", "circle-check");
                b2.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsync));
                // Disabled while GuardarAsync runs. GuardarAsync also checks _guardando itself, so
                // a click that still gets through during a save does nothing.
                b2.AddComponentParameter(45, "Deshabilitado", _guardando);
                // The label switches between the Correo.Guardar and Correo.Guardado texts
                // depending on whether there are unsaved edits.
                b2.AddAttribute(46, "ChildContent", (RenderFragment)(b3 => b3.AddContent(47, _cambios ? T["Correo.Guardar"] : T["Correo.Guardado"])));
                b2.CloseComponent();
            }));
            builder.CloseComponent();

            // The warning appears only when Correos.EnviadosAsync reported at least one send of
            // this message. T.Plural picks the wording for that count.
            if (_enviados > 0)
            {
                builder.OpenComponent<Aviso>(48);
                builder.AddComponentParameter(49, "Tono", Tono.Cuidado);
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(b2 => b2.AddContent(51, T.Plural("Correo.YaEnviado", _enviados))));
                builder.CloseComponent();
            }

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "esc-versiones");
            builder.AddAttribute(54, "role", "group");
            builder.AddAttribute(55, "aria-label", T["Correo.Versiones"].Value);
            builder.OpenComponent<Icono>(56);
            builder.AddComponentParameter(57, "Nombre", "languages");
            builder.CloseComponent();
            // Renders one toggle button per existing version. The foreach variable v is a fresh
            // variable on each pass, so each lambda below selects its own version.
            foreach (var v in e.Versiones)
            {
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "class", "esc-version" + (v == _version ? " elegida" : ""));
                // Elegir switches to that version and recomposes, without marking anything as
                // changed.
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Elegir(v)));
                builder.AddAttribute(62, "aria-pressed", v == _version ? "true" : "false");
                builder.AddContent(63, Textos.Idiomas.Autonimo(v.Idioma));
                // The campaign's default language gets an extra marker after its name.
                builder.AddContent(64, v.Idioma == e.Campana.IdiomaPorDefecto ? " · " + T["Correo.PorDefecto"] : "");
                builder.CloseElement();
            }
            if (Textos.Idiomas.Todos.Any(i => e.Versiones.All(v => v.Idioma != i)))
            {
                builder.OpenElement(65, "select");
                builder.AddAttribute(66, "class", "sz-entrada esc-insertar");
                builder.AddAttribute(67, "aria-label", T["Correo.OtroIdioma"].Value);
                // The select is always rendered with an empty value, so after a pick it shows the
                // placeholder again. Picking a language only reaches NuevaVersion, which opens the
                // AI panel rather than adding a version.
                builder.AddAttribute(68, "value", BindConverter.FormatValue(string.Empty));
                builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, NuevaVersion, string.Empty));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(70, "option");
                builder.AddAttribute(71, "value", string.Empty);
                builder.AddContent(72, T["Correo.OtroIdioma"]);
                builder.CloseElement();
                foreach (var i in Textos.Idiomas.Todos.Where(i => e.Versiones.All(v => v.Idioma != i)))
                {
                    builder.OpenElement(73, "option");
                    builder.AddAttribute(74, "value", i);
                    builder.AddContent(75, Textos.Idiomas.Autonimo(i));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Only non-default versions get a remove button. QuitarVersion refuses the default
            // language as well.
            if (_version.Idioma != e.Campana.IdiomaPorDefecto)
            {
                builder.OpenComponent<Boton>(76);
                builder.AddComponentParameter(77, "Pequeno", true);
                builder.AddComponentParameter(78, "Variante", VarianteBoton.Fantasma);
                builder.AddComponentParameter(79, "Icono", "trash-2");
                // This only opens the confirmation dialog further down. The removal itself happens
                // in QuitarVersion.
                builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _quitarVersion = true));
                builder.AddAttribute(81, "ChildContent", (RenderFragment)(b2 => b2.AddContent(82, T["Correo.QuitarVersion"])));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "esc-editor");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "esc-editor__izquierda");
            builder.OpenComponent<Pestanas>(87);
            builder.AddComponentParameter(88, "Etiqueta", T["Correo.Titulo", e.Posicion, e.Total].Value);
            builder.AddComponentParameter(89, "Activa", _pestana);
            // ActivaChanged stores the tab the user picks, so the same tab stays open across
            // renders. Code can switch tabs by setting _pestana, as AplicarAsunto does.
            builder.AddComponentParameter(90, "ActivaChanged", EventCallback.Factory.Create<int>(this, (int valor) => _pestana = valor));
            builder.AddAttribute(91, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<Pestana>(92);
                b2.AddComponentParameter(93, "Titulo", T["Correo.Pestana.Asunto"].Value);
                b2.AddAttribute(94, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<Tarjeta>(95);
                    b3.AddAttribute(96, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(97, "div");
                        b4.AddAttribute(98, "class", "sz-pila");
                        b4.OpenComponent<Campo>(99);
                        b4.AddComponentParameter(100, "Id", "correo-asunto");
                        b4.AddComponentParameter(101, "Etiqueta", T["Correo.Asunto"].Value);
                        // The help text is filled with the subject's current length, shown next to
                        // the input's 200-character maxlength; for example, a 42-character subject
                        // fills in 42.
                        b4.AddComponentParameter(102, "Ayuda", T["Correo.Asunto.Ayuda", _version.Asunto.Length].Value);
                        // A blank or whitespace-only subject shows this error. It is only
                        // displayed: GuardarAsync does not check it.
                        b4.AddComponentParameter(103, "Error", string.IsNullOrWhiteSpace(_version.Asunto) ? T["Correo.Asunto.Falta"].Value : null);
                        b4.AddAttribute(104, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenElement(105, "input");
                            b5.AddAttribute(106, "class", "sz-entrada");
                            b5.AddAttribute(107, "id", "correo-asunto");
                            b5.AddAttribute(108, "value", _version.Asunto);
                            // oninput fires on every keystroke. Cambio delays recomposition, so
                            // the preview follows the typing without recomposing for each key.
                            b5.AddAttribute(109, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarAsunto));
                            b5.AddAttribute(110, "maxlength", "200");
                            b5.AddAttribute(111, "aria-describedby", Campo.IdDescripcion("correo-asunto"));
                            b5.CloseElement();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(112, "\n");
                        b4.OpenComponent<Componentes.Plantillas.InsertarDato>(113);
                        // InsertarDato finds its target by element id, so this Destino must stay
                        // equal to the input's id "correo-asunto".
                        b4.AddComponentParameter(114, "Destino", "correo-asunto");
                        b4.AddComponentParameter(115, "Propios", e.CamposPropios);
                        b4.CloseComponent();
                        b4.AddMarkupContent(116, "\n");
                        b4.OpenComponent<Campo>(117);
                        b4.AddComponentParameter(118, "Id", "correo-preheader");
                        b4.AddComponentParameter(119, "Etiqueta", T["Correo.Preheader"].Value);
                        b4.AddComponentParameter(120, "Ayuda", T["Correo.Preheader.Ayuda"].Value);
                        b4.AddAttribute(121, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenElement(122, "input");
                            b5.AddAttribute(123, "class", "sz-entrada");
                            b5.AddAttribute(124, "id", "correo-preheader");
                            b5.AddAttribute(125, "value", _version.Preheader);
                            b5.AddAttribute(126, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarPreheader));
                            b5.AddAttribute(127, "maxlength", "200");
                            b5.AddAttribute(128, "aria-describedby", Campo.IdDescripcion("correo-preheader"));
                            b5.CloseElement();
                        }));
                        b4.CloseComponent();
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(129, "\n\n");

                b2.OpenComponent<Pestana>(130);
                b2.AddComponentParameter(131, "Titulo", T["Correo.Pestana.Contenido"].Value);
                b2.AddAttribute(132, "ChildContent", (RenderFragment)(b3 =>
                {
                    // A version with block content gets the design picker and block editor. A
                    // version without it holds hand-written HTML and only gets a notice with a way
                    // into blocks.
                    if (_version.Contenido is { } contenido)
                    {
                        b3.OpenElement(133, "fieldset");
                        b3.AddAttribute(134, "class", "esc-opciones");
                        b3.OpenElement(135, "legend");
                        b3.AddAttribute(136, "class", "sz-etiqueta");
                        b3.AddContent(137, T["Correo.Diseno"]);
                        b3.CloseElement();
                        foreach (var diseno in Core.Plantillas.DisenosCorreo.Todos)
                        {
                            b3.OpenElement(138, "label");
                            b3.AddAttribute(139, "class", "esc-opcion esc-opcion--larga" + (contenido.Diseno == diseno ? " elegida" : ""));
                            b3.OpenElement(140, "input");
                            b3.AddAttribute(141, "type", "radio");
                            b3.AddAttribute(142, "name", "correo-diseno");
                            b3.AddAttribute(143, "checked", contenido.Diseno == diseno);
                            // The with expression builds a new ContenidoCorreo with only Diseno
                            // changed. The block editor therefore receives a new Contenido
                            // instance rather than a mutated one.
                            b3.AddAttribute(144, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => CambiarContenido(contenido with { Diseno = diseno })));
                            b3.CloseElement();
                            b3.AddMarkupContent(145, "\n");
                            b3.OpenElement(146, "span");
                            b3.OpenElement(147, "b");
                            b3.AddContent(148, T["Diseno." + diseno]);
                            b3.CloseElement();
                            b3.OpenElement(149, "span");
                            b3.AddAttribute(150, "class", "sz-nota");
                            b3.AddContent(151, T["Diseno." + diseno + ".Texto"]);
                            b3.CloseElement();
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.AddMarkupContent(152, "\n");
                        b3.OpenComponent<Componentes.Plantillas.EditorBloques>(153);
                        b3.AddComponentParameter(154, "Contenido", contenido);
                        // The block editor reports each change as a whole ContenidoCorreo, which
                        // CambiarContenido stores on the current version.
                        b3.AddComponentParameter(155, "ContenidoChanged", EventCallback.Factory.Create<Core.Plantillas.ContenidoCorreo>(this, CambiarContenido));
                        b3.AddComponentParameter(156, "CamposPropios", e.CamposPropios);
                        // The prefix includes the language, for example "editor-" followed by the
                        // version's Idioma, so each version's block editor uses different element
                        // ids.
                        b3.AddComponentParameter(157, "Prefijo", "editor-" + _version.Idioma);
                        b3.CloseComponent();
                    }
                    else
                    {
                        b3.OpenComponent<Aviso>(158);
                        b3.AddComponentParameter(159, "Tono", Tono.Cuidado);
                        b3.AddComponentParameter(160, "Titulo", T["Correo.EnHtml.Titulo"].Value);
                        b3.AddAttribute(161, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.AddContent(162, T["Correo.EnHtml"]);
                            b4.AddMarkupContent(163, "\n");
                            b4.OpenElement(164, "div");
                            b4.AddAttribute(165, "class", "sz-fila esc-aviso__acciones");
                            b4.OpenComponent<Boton>(166);
                            b4.AddComponentParameter(167, "Pequeno", true);
                            b4.AddComponentParameter(168, "Variante", VarianteBoton.Normal);
                            b4.AddComponentParameter(169, "Icono", "type");
                            // PasarABloques fills Contenido, so on the next render the block
                            // branch above replaces this notice.
                            b4.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasarABloques));
                            b4.AddAttribute(171, "ChildContent", (RenderFragment)(b5 => b5.AddContent(172, T["Correo.EnHtml.Bloques"])));
                            b4.CloseComponent();
                            b4.CloseElement();
                        }));
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(173, "\n\n");

                b2.OpenComponent<Pestana>(174);
                b2.AddComponentParameter(175, "Titulo", T["Correo.Pestana.Cuando"].Value);
                b2.AddAttribute(176, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<Tarjeta>(177);
                    b3.AddAttribute(178, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(179, "div");
                        b4.AddAttribute(180, "class", "sz-pila");
                        b4.OpenComponent<Interruptor>(181);
                        b4.AddComponentParameter(182, "Id", "correo-listo");
                        b4.AddComponentParameter(183, "Titulo", T["Correo.Listo"].Value);
                        b4.AddComponentParameter(184, "Descripcion", T["Correo.Listo.Ayuda"].Value);
                        // Activo lives on the shared Mensaje rather than on a version, so it
                        // applies to every language at once and is saved with the edition.
                        b4.AddComponentParameter(185, "Valor", e.Mensaje.Activo);
                        b4.AddComponentParameter(186, "ValorChanged", EventCallback.Factory.Create<bool>(this, (bool activo) => { e.Mensaje.Activo = activo; Cambio(); }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(187, "\n");
                        b4.OpenComponent<Campo>(188);
                        b4.AddComponentParameter(189, "Id", "correo-dias");
                        b4.AddComponentParameter(190, "Etiqueta", T["Correo.Dias"].Value);
                        // The last message, where Posicion equals Total, gets its own help text
                        // for the interval.
                        b4.AddComponentParameter(191, "Ayuda", (e.Posicion == e.Total ? T["Correo.Dias.Ultimo"] : T["Correo.Dias.Ayuda"]).Value);
                        b4.AddAttribute(192, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenElement(193, "input");
                            b5.AddAttribute(194, "class", "sz-entrada esc-numero");
                            b5.AddAttribute(195, "id", "correo-dias");
                            b5.AddAttribute(196, "type", "number");
                            // min and max only guide the browser's number field. The change
                            // handler stores whatever int parses.
                            b5.AddAttribute(197, "min", "0");
                            b5.AddAttribute(198, "max", "365");
                            b5.AddAttribute(199, "value", e.Mensaje.DiasDeIntervalo);
                            b5.AddAttribute(200, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) =>
                            {
                                // Any text that doesn't parse as an int, including an emptied
                                // field, stores 0 days.
                                e.Mensaje.DiasDeIntervalo = int.TryParse(x.Value?.ToString(), out var d) ? d : 0;
                                Cambio();
                            }));
                            b5.AddAttribute(201, "aria-describedby", Campo.IdDescripcion("correo-dias"));
                            b5.CloseElement();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(202, "\n");
                        b4.OpenElement(203, "div");
                        b4.AddAttribute(204, "class", "esc-rejilla-2");
                        b4.OpenComponent<Campo>(205);
                        b4.AddComponentParameter(206, "Id", "correo-desde");
                        b4.AddComponentParameter(207, "Etiqueta", T["Correo.Desde"].Value);
                        b4.AddComponentParameter(208, "Ayuda", T["Correo.Vigencia.Ayuda"].Value);
                        b4.AddAttribute(209, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenElement(210, "input");
                            b5.AddAttribute(211, "class", "sz-entrada");
                            b5.AddAttribute(212, "id", "correo-desde");
                            b5.AddAttribute(213, "type", "date");
                            // Stored dates go through the two Fecha helpers, so the date input
                            // always shows and returns a local day as yyyy-MM-dd.
                            b5.AddAttribute(214, "value", Fecha(e.Mensaje.FechaDesde));
                            // An emptied or unreadable date field becomes null and clears that
                            // bound.
                            b5.AddAttribute(215, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => { e.Mensaje.FechaDesde = Fecha(x); Cambio(); }));
                            b5.CloseElement();
                        }));
                        b4.CloseComponent();
                        b4.AddMarkupContent(216, "\n");
                        b4.OpenComponent<Campo>(217);
                        b4.AddComponentParameter(218, "Id", "correo-hasta");
                        b4.AddComponentParameter(219, "Etiqueta", T["Correo.Hasta"].Value);
                        b4.AddAttribute(220, "ChildContent", (RenderFragment)(b5 =>
                        {
                            b5.OpenElement(221, "input");
                            b5.AddAttribute(222, "class", "sz-entrada");
                            b5.AddAttribute(223, "id", "correo-hasta");
                            b5.AddAttribute(224, "type", "date");
                            b5.AddAttribute(225, "value", Fecha(e.Mensaje.FechaHasta));
                            b5.AddAttribute(226, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => { e.Mensaje.FechaHasta = Fecha(x); Cambio(); }));
                            b5.CloseElement();
                        }));
                        b4.CloseComponent();
                        b4.CloseElement();
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(227, "\n\n");

                b2.OpenComponent<Pestana>(228);
                b2.AddComponentParameter(229, "Titulo", T["Correo.Pestana.Repaso"].Value);
                b2.AddAttribute(230, "ChildContent", (RenderFragment)(b3 =>
                {
                    // The review tab stays empty until Recomponer has produced a report.
                    if (_informe is { } inf)
                    {
                        b3.OpenComponent<Tarjeta>(231);
                        b3.AddAttribute(232, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.OpenElement(233, "div");
                            b4.AddAttribute(234, "class", "sz-pila");
                            b4.OpenElement(235, "div");
                            b4.AddAttribute(236, "class", "esc-repaso__cabecera");
                            b4.OpenElement(237, "span");
                            // The CSS modifier is the verdict's enum name, so renaming enum
                            // members changes the class applied here.
                            b4.AddAttribute(238, "class", $"esc-repaso__nota esc-repaso__nota--{inf.Veredicto}");
                            // The "0.#" format prints at most one decimal in the current culture.
                            // For example, 7.0 prints as "7" and 3.14 as "3.1".
                            b4.AddContent(239, inf.Puntuacion.ToString("0.#", CultureInfo.CurrentCulture));
                            b4.CloseElement();
                            b4.AddMarkupContent(240, "\n");
                            b4.OpenElement(241, "div");
                            b4.OpenElement(242, "b");
                            b4.AddContent(243, T["Repaso." + inf.Veredicto.ToString()]);
                            b4.CloseElement();
                            b4.AddMarkupContent(244, "\n");
                            b4.OpenElement(245, "p");
                            b4.AddAttribute(246, "class", "sz-nota");
                            // The explanation text is filled with the report's word, link and
                            // image counts.
                            b4.AddContent(247, T["Repaso.Explicacion", inf.Palabras, inf.Enlaces, inf.Imagenes]);
                            b4.CloseElement();
                            b4.CloseElement();
                            b4.CloseElement();
                            // An empty findings list shows a single all-clear line instead of the
                            // list.
                            if (inf.Hallazgos.Count == 0)
                            {
                                b4.OpenElement(248, "p");
                                b4.OpenComponent<Icono>(249);
                                b4.AddComponentParameter(250, "Nombre", "circle-check");
                                b4.AddComponentParameter(251, "Clase", "esc-si");
                                b4.CloseComponent();
                                b4.AddContent(252, " ");
                                b4.AddContent(253, T["Repaso.SinHallazgos"]);
                                b4.CloseElement();
                            }
                            else
                            {
                                b4.OpenElement(254, "ul");
                                b4.AddAttribute(255, "class", "esc-hallazgos-spam");
                                // Ascending order of Gravedad puts the findings with the danger
                                // tone, at or below Alta, at the top of the list.
                                foreach (var h in inf.Hallazgos.OrderBy(x => x.Gravedad))
                                {
                                    b4.OpenElement(256, "li");
                                    b4.OpenComponent<Pastilla>(257);
                                    // Gravedad values up to and including Alta get the danger
                                    // tone, exactly Media gets the info tone, and every other
                                    // value gets the neutral tone.
                                    b4.AddComponentParameter(258, "Tono", h.Gravedad <= Gravedad.Alta ? Tono.Peligro : h.Gravedad == Gravedad.Media ? Tono.Info : Tono.Neutro);
                                    b4.AddAttribute(259, "ChildContent", (RenderFragment)(b5 => b5.AddContent(260, T["Repaso.Puntos", h.Puntos.ToString("0.#", CultureInfo.CurrentCulture)])));
                                    b4.CloseComponent();
                                    b4.AddMarkupContent(261, "\n");
                                    b4.OpenElement(262, "div");
                                    b4.OpenElement(263, "b");
                                    // Descriptions and solutions use the user's interface language
                                    // from Preferencias, not the language of the version being
                                    // edited.
                                    b4.AddContent(264, h.Descripcion(Preferencias.Idioma));
                                    b4.CloseElement();
                                    b4.OpenElement(265, "p");
                                    b4.AddAttribute(266, "class", "sz-nota");
                                    b4.AddContent(267, h.Solucion(Preferencias.Idioma));
                                    b4.CloseElement();
                                    b4.CloseElement();
                                    b4.CloseElement();
                                }
                                b4.CloseElement();
                            }
                            // Composition warnings follow the findings. Before any composition
                            // exists, the target-typed new() gives an empty list, so none are
                            // shown.
                            foreach (var a in _compuesto?.Avisos ?? new())
                            {
                                b4.OpenComponent<Aviso>(268);
                                b4.AddComponentParameter(269, "Tono", Tono.Cuidado);
                                b4.AddAttribute(270, "ChildContent", (RenderFragment)(b5 => b5.AddContent(271, Core.TextosCore.Interfaz(a))));
                                b4.CloseComponent();
                            }
                            b4.OpenElement(272, "div");
                            b4.AddAttribute(273, "class", "sz-fila");
                            b4.OpenComponent<Boton>(274);
                            b4.AddComponentParameter(275, "Pequeno", true);
                            b4.AddComponentParameter(276, "Variante", VarianteBoton.Normal);
                            b4.AddComponentParameter(277, "Icono", "code");
                            // Opens the Ventana further down, which prints the raw composed
                            // message.
                            b4.AddComponentParameter(278, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _porDentro = true));
                            b4.AddAttribute(279, "ChildContent", (RenderFragment)(b5 => b5.AddContent(280, T["Repaso.PorDentro"])));
                            b4.CloseComponent();
                            b4.CloseElement();
                            b4.CloseElement();
                        }));
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(281, "\n\n");

                b2.OpenComponent<Pestana>(282);
                b2.AddComponentParameter(283, "Titulo", T["Correo.Pestana.Seguimiento"].Value);
                b2.AddAttribute(284, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(285, "div");
                    b3.AddAttribute(286, "class", "sz-pila");
                    b3.OpenElement(287, "div");
                    b3.AddAttribute(288, "class", "sz-fila");
                    b3.AddAttribute(289, "role", "group");
                    b3.AddAttribute(290, "aria-label", T["Correo.Pestana.Seguimiento"].Value);
                    // Renders one filter button per FiltroSeguimiento value, in the order
                    // Enum.GetValues returns them. FiltrarAsync reloads the rows for the picked
                    // filter.
                    foreach (var filtro in Enum.GetValues<Servicios.FiltroSeguimiento>())
                    {
                        b3.OpenElement(291, "button");
                        b3.AddAttribute(292, "type", "button");
                        b3.AddAttribute(293, "class", "esc-version" + (_filtro == filtro ? " elegida" : ""));
                        b3.AddAttribute(294, "aria-pressed", _filtro == filtro ? "true" : "false");
                        b3.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FiltrarAsync(filtro)));
                        b3.AddContent(296, T["Seguimiento." + filtro.ToString()]);
                        b3.CloseElement();
                    }
                    // The lifted comparison is false both for null and for zero rows, so copy and
                    // export appear only when there are rows to act on.
                    if (_seguimiento?.Count > 0)
                    {
                        b3.OpenComponent<Boton>(297);
                        b3.AddComponentParameter(298, "Pequeno", true);
                        b3.AddComponentParameter(299, "Variante", VarianteBoton.Fantasma);
                        b3.AddComponentParameter(300, "Icono", "copy");
                        b3.AddComponentParameter(301, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopiarDireccionesAsync));
                        b3.AddAttribute(302, "ChildContent", (RenderFragment)(b4 => b4.AddContent(303, T["Seguimiento.Copiar"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(304, "\n");
                        b3.OpenComponent<BotonesExportar>(305);
                        // The export table is built on demand from the rows already loaded.
                        // SoloPro is passed as true to BotonesExportar.
                        b3.AddComponentParameter(306, "Tabla", new Func<Task<TablaExportable>>(SeguimientoExportableAsync));
                        b3.AddComponentParameter(307, "SoloPro", true);
                        b3.CloseComponent();
                    }
                    b3.CloseElement();
                    // Null until CargarAsync has fetched the rows. An empty list shows the empty
                    // state instead of the table.
                    if (_seguimiento is null)
                    {
                        b3.OpenElement(308, "p");
                        b3.AddAttribute(309, "class", "sz-nota");
                        b3.AddContent(310, C["Aviso.Cargando"]);
                        b3.CloseElement();
                    }
                    else if (_seguimiento.Count == 0)
                    {
                        b3.OpenComponent<EstadoVacio>(311);
                        b3.AddComponentParameter(312, "Icono", "send");
                        b3.AddComponentParameter(313, "Titulo", T["Seguimiento.Vacio"].Value);
                        b3.CloseComponent();
                    }
                    else
                    {
                        b3.OpenElement(314, "div");
                        b3.AddAttribute(315, "class", "sz-tabla-caja esc-tabla-alta");
                        b3.OpenElement(316, "table");
                        b3.AddAttribute(317, "class", "sz-tabla");
                        b3.OpenElement(318, "thead");
                        b3.OpenElement(319, "tr");
                        b3.OpenElement(320, "th");
                        b3.AddContent(321, T["Contactos.Columna.Nombre"]);
                        b3.CloseElement();
                        b3.OpenElement(322, "th");
                        b3.AddContent(323, T["Contacto.Historial.Fecha"]);
                        b3.CloseElement();
                        b3.OpenElement(324, "th");
                        b3.AddContent(325, T["Contacto.Historial.QueHizo"]);
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.AddMarkupContent(326, "\n");
                        b3.OpenElement(327, "tbody");
                        foreach (var s in _seguimiento)
                        {
                            b3.OpenElement(328, "tr");
                            b3.OpenElement(329, "td");
                            b3.OpenElement(330, "a");
                            // Each row links to the contact's page through IdContacto.
                            b3.AddAttribute(331, "href", $"contactos/{s.IdContacto}");
                            // Shows the name when there is one and the address otherwise. With a
                            // name, the address goes on a second line below it.
                            b3.AddContent(332, s.Nombre ?? s.Email);
                            b3.CloseElement();
                            if (s.Nombre is not null)
                            {
                                b3.OpenElement(333, "div");
                                b3.AddAttribute(334, "class", "sz-nota");
                                b3.AddContent(335, s.Email);
                                b3.CloseElement();
                            }
                            b3.CloseElement();
                            b3.AddMarkupContent(336, "\n");
                            b3.OpenElement(337, "td");
                            b3.AddAttribute(338, "class", "esc-nowrap sz-nota");
                            // A missing date leaves the cell empty. Otherwise the date is shown in
                            // local time using the culture's short date and time pattern "g".
                            b3.AddContent(339, s.Fecha?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                            b3.CloseElement();
                            b3.AddMarkupContent(340, "\n");
                            b3.OpenElement(341, "td");
                            b3.AddAttribute(342, "class", "sz-nota");
                            // QueHizo joins everything the contact did into a single line of text.
                            b3.AddContent(343, QueHizo(s));
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(344, "\n\n");

                b2.OpenComponent<Pestana>(345);
                b2.AddComponentParameter(346, "Titulo", T["Correo.Pestana.Html"].Value);
                b2.AddAttribute(347, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(348, "div");
                    b3.AddAttribute(349, "class", "sz-pila");
                    // Block versions get a read-only view of the generated HTML plus a way to
                    // switch to hand-written HTML. HTML versions get an editable textarea instead.
                    if (_version.Contenido is not null)
                    {
                        b3.OpenComponent<Aviso>(350);
                        b3.AddComponentParameter(351, "Tono", Tono.Info);
                        b3.AddComponentParameter(352, "Titulo", T["Html.Bloques.Titulo"].Value);
                        b3.AddAttribute(353, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.AddContent(354, T["Html.Bloques"]);
                            b4.AddMarkupContent(355, "\n");
                            b4.OpenElement(356, "div");
                            b4.AddAttribute(357, "class", "sz-fila esc-aviso__acciones");
                            b4.OpenComponent<Boton>(358);
                            b4.AddComponentParameter(359, "Pequeno", true);
                            b4.AddComponentParameter(360, "Variante", VarianteBoton.Normal);
                            b4.AddComponentParameter(361, "Icono", "code");
                            b4.AddComponentParameter(362, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasarAHtml));
                            b4.AddAttribute(363, "ChildContent", (RenderFragment)(b5 => b5.AddContent(364, T["Html.Bloques.Boton"])));
                            b4.CloseComponent();
                            b4.CloseElement();
                        }));
                        b3.CloseComponent();
                        b3.AddMarkupContent(365, "\n");
                        b3.OpenElement(366, "pre");
                        b3.AddAttribute(367, "class", "esc-codigo-html");
                        b3.AddAttribute(368, "tabindex", "0");
                        // The HTML is generated from the blocks and the campaign's Ficha on every
                        // render. PasarAHtml makes the same call and keeps the result as the
                        // editable starting point.
                        b3.AddContent(369, Servicios.ServicioCorreos.Html(_version, e.Ficha));
                        b3.CloseElement();
                    }
                    else
                    {
                        b3.OpenElement(370, "textarea");
                        b3.AddAttribute(371, "class", "sz-entrada esc-codigo-html");
                        // This id is the Destino of InsertarDato and InsertarImagen below, so the
                        // three must stay equal.
                        b3.AddAttribute(372, "id", "correo-html");
                        b3.AddAttribute(373, "rows", "24");
                        b3.AddAttribute(374, "spellcheck", "false");
                        b3.AddAttribute(375, "aria-label", T["Correo.Pestana.Html"].Value);
                        b3.AddAttribute(376, "value", _version.Html);
                        // Each keystroke writes the whole text into Html and goes through the
                        // delayed Cambio.
                        b3.AddAttribute(377, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarHtml));
                        b3.CloseElement();
                        b3.AddMarkupContent(378, "\n");
                        b3.OpenElement(379, "div");
                        b3.AddAttribute(380, "class", "sz-fila");
                        b3.OpenComponent<Boton>(381);
                        b3.AddComponentParameter(382, "Pequeno", true);
                        b3.AddComponentParameter(383, "Variante", VarianteBoton.Normal);
                        b3.AddComponentParameter(384, "Icono", "sparkles");
                        // Ordenar reformats the HTML through FormateadorHtml.FormatearSiEsSeguro
                        // and marks the page changed.
                        b3.AddComponentParameter(385, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ordenar));
                        b3.AddAttribute(386, "ChildContent", (RenderFragment)(b4 => b4.AddContent(387, T["Html.Ordenar"])));
                        b3.CloseComponent();
                        b3.AddMarkupContent(388, "\n");
                        b3.OpenComponent<Componentes.Plantillas.InsertarDato>(389);
                        b3.AddComponentParameter(390, "Destino", "correo-html");
                        b3.AddComponentParameter(391, "Propios", e.CamposPropios);
                        b3.CloseComponent();
                        b3.AddMarkupContent(392, "\n");
                        b3.OpenComponent<Componentes.Plantillas.InsertarImagen>(393);
                        b3.AddComponentParameter(394, "Destino", "correo-html");
                        b3.CloseComponent();
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(395, "\n\n");

            builder.OpenElement(396, "aside");
            builder.AddAttribute(397, "class", "esc-editor__derecha");
            builder.AddAttribute(398, "aria-label", T["Vista.Titulo"].Value);
            builder.OpenElement(399, "div");
            builder.AddAttribute(400, "class", "sz-fila esc-previa__opciones");
            builder.OpenElement(401, "fieldset");
            builder.AddAttribute(402, "class", "esc-opciones");
            builder.OpenElement(403, "legend");
            builder.AddAttribute(404, "class", "esc-solo-lector");
            builder.AddContent(405, T["Vista.Tamano"]);
            builder.CloseElement();
            builder.AddMarkupContent(406, "\n");
            builder.OpenElement(407, "label");
            // The two radios share the name "editor-tamano" and only flip _movil. Preview settings
            // are not edits, so they leave _cambios alone.
            builder.AddAttribute(408, "class", "esc-opcion" + (!_movil ? " elegida" : ""));
            builder.OpenElement(409, "input");
            builder.AddAttribute(410, "type", "radio");
            builder.AddAttribute(411, "name", "editor-tamano");
            builder.AddAttribute(412, "checked", !_movil);
            builder.AddAttribute(413, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _movil = false));
            builder.CloseElement();
            builder.OpenComponent<Icono>(414);
            builder.AddComponentParameter(415, "Nombre", "monitor");
            builder.CloseComponent();
            builder.AddContent(416, " ");
            builder.AddContent(417, T["Vista.Escritorio"]);
            builder.CloseElement();
            builder.AddMarkupContent(418, "\n");
            builder.OpenElement(419, "label");
            builder.AddAttribute(420, "class", "esc-opcion" + (_movil ? " elegida" : ""));
            builder.OpenElement(421, "input");
            builder.AddAttribute(422, "type", "radio");
            builder.AddAttribute(423, "name", "editor-tamano");
            builder.AddAttribute(424, "checked", _movil);
            builder.AddAttribute(425, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _movil = true));
            builder.CloseElement();
            builder.OpenComponent<Icono>(426);
            builder.AddComponentParameter(427, "Nombre", "menu");
            builder.CloseComponent();
            builder.AddContent(428, " ");
            builder.AddContent(429, T["Vista.Movil"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(430, "\n");
            builder.OpenElement(431, "label");
            builder.AddAttribute(432, "class", "sz-casilla");
            builder.OpenElement(433, "input");
            builder.AddAttribute(434, "type", "checkbox");
            builder.AddAttribute(435, "checked", BindConverter.FormatValue(_oscuro));
            // Binds the dark-mode preview checkbox to _oscuro when it changes. Like the size
            // choice, it never marks the page changed.
            builder.AddAttribute(436, "onchange", EventCallback.Factory.CreateBinder(this, (bool valor) => _oscuro = valor, _oscuro));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(437, " ");
            builder.AddContent(438, T["Vista.Oscuro"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(439, "\n");
            builder.OpenElement(440, "p");
            builder.AddAttribute(441, "class", "esc-previa__asunto");
            builder.OpenElement(442, "span");
            builder.AddAttribute(443, "class", "sz-nota");
            builder.AddContent(444, T["Vista.Asunto"]);
            builder.CloseElement();
            builder.AddContent(445, " ");
            builder.OpenElement(446, "b");
            // The subject and HTML come from the last successful composition. Before the first
            // one, both are empty.
            builder.AddContent(447, _compuesto?.AsuntoFinal ?? "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(448, "\n");
            builder.OpenComponent<Componentes.Plantillas.VistaCorreo>(449);
            builder.AddComponentParameter(450, "Html", _compuesto?.HtmlFinal ?? "");
            builder.AddComponentParameter(451, "Movil", _movil);
            builder.AddComponentParameter(452, "Oscuro", _oscuro);
            builder.CloseComponent();
            builder.AddMarkupContent(453, "\n");
            builder.OpenElement(454, "p");
            builder.AddAttribute(455, "class", "sz-nota");
            builder.AddContent(456, T["Correo.VistaEjemplo"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(457, "\n\n");

        // The AI panel is rendered even while the page is loading, so each value taken from
        // _edicion or _version has a fallback: the user's language, a position and total of 1, and
        // a null subject.
        builder.OpenComponent<Componentes.Plantillas.PanelIa>(458);
        builder.AddComponentParameter(459, "Visible", _ia);
        builder.AddComponentParameter(460, "OnCerrar", EventCallback.Factory.Create(this, CerrarIa));
        // _traducirA carries the language picked in the select, or null when the panel was opened
        // from the header. The panel's results come back through OnCorreo, OnSecuencia, OnAsunto
        // and OnSinTraducir.
        builder.AddComponentParameter(461, "TraducirA", _traducirA);
        builder.AddComponentParameter(462, "OnSinTraducir", EventCallback.Factory.Create<string>(this, CrearSinTraducir));
        builder.AddComponentParameter(463, "IdiomaCorreo", _version?.Idioma ?? Preferencias.Idioma);
        builder.AddComponentParameter(464, "Puesto", _edicion?.Posicion ?? 1);
        builder.AddComponentParameter(465, "Total", _edicion?.Total ?? 1);
        builder.AddComponentParameter(466, "Asunto", _version?.Asunto);
        // Cuerpo and Hallazgos give the panel the current plain text of the message and the
        // descriptions of the review's findings.
        builder.AddComponentParameter(467, "Cuerpo", TextoActual());
        builder.AddComponentParameter(468, "Hallazgos", HallazgosTexto());
        builder.AddComponentParameter(469, "OnCorreo", EventCallback.Factory.Create<(Core.Plantillas.CorreoIa, string)>(this, AplicarCorreo));
        builder.AddComponentParameter(470, "OnSecuencia", EventCallback.Factory.Create<IReadOnlyList<Core.Plantillas.CorreoIa>>(this, AplicarSecuenciaAsync));
        builder.AddComponentParameter(471, "OnAsunto", EventCallback.Factory.Create<Core.Plantillas.AsuntoIa>(this, AplicarAsunto));
        builder.CloseComponent();
        builder.AddMarkupContent(472, "\n\n");

        builder.OpenComponent<Componentes.Ventana>(473);
        builder.AddComponentParameter(474, "Visible", _porDentro);
        builder.AddComponentParameter(475, "Titulo", T["Repaso.PorDentro"].Value);
        builder.AddComponentParameter(476, "Ancha", true);
        builder.AddComponentParameter(477, "OnCerrar", EventCallback.Factory.Create(this, () => _porDentro = false));
        builder.AddAttribute(478, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenElement(479, "p");
            b2.AddAttribute(480, "class", "sz-nota");
            b2.AddContent(481, T["Repaso.PorDentro.Ayuda"]);
            b2.CloseElement();
            b2.AddMarkupContent(482, "\n");
            b2.OpenElement(483, "pre");
            b2.AddAttribute(484, "class", "esc-codigo-html");
            b2.AddAttribute(485, "tabindex", "0");
            // Raw message text from the composition, or empty when no composition exists.
            b2.AddContent(486, _compuesto?.Mensaje.ToString() ?? "");
            b2.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(487, "\n\n");

        builder.OpenComponent<DialogoConfirmacion>(488);
        builder.AddComponentParameter(489, "Visible", _prueba);
        builder.AddComponentParameter(490, "Titulo", T["Correo.Prueba"].Value);
        builder.AddComponentParameter(491, "TextoConfirmar", (_enviandoPrueba ? T["Buzon.PruebaCorreo.Enviando"] : T["Buzon.PruebaCorreo.Enviar"]).Value);
        builder.AddComponentParameter(492, "OnConfirmar", EventCallback.Factory.Create(this, EnviarPruebaAsync));
        builder.AddComponentParameter(493, "OnCancelar", EventCallback.Factory.Create(this, () => _prueba = false));
        builder.AddAttribute(494, "ChildContent", (RenderFragment)(b2 =>
        {
            // Without a sender mailbox on the campaign, the dialog shows a link to the campaign
            // settings instead of the address field. EnviarPruebaAsync then just closes the
            // dialog.
            if (_edicion?.Campana.Remitente is null)
            {
                b2.OpenComponent<Aviso>(495);
                b2.AddComponentParameter(496, "Tono", Tono.Info);
                b2.AddAttribute(497, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.AddContent(498, T["Correo.Prueba.SinBuzon"]);
                    b3.AddContent(499, " ");
                    b3.OpenElement(500, "a");
                    b3.AddAttribute(501, "href", $"campanas/{IdCampana}/ajustes");
                    b3.AddContent(502, T["Campana.Arranque.Arreglar"]);
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }
            else
            {
                b2.OpenElement(503, "p");
                b2.AddContent(504, T["Correo.Prueba.Texto", _edicion.Campana.Remitente.EmailDe]);
                b2.CloseElement();
                b2.AddMarkupContent(505, "\n");
                b2.OpenComponent<Campo>(506);
                b2.AddComponentParameter(507, "Id", "prueba-destino");
                b2.AddComponentParameter(508, "Etiqueta", T["Ajustes.Pruebas"].Value);
                b2.AddComponentParameter(509, "Error", _errorPrueba);
                b2.AddAttribute(510, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(511, "input");
                    b3.AddAttribute(512, "class", "sz-entrada");
                    b3.AddAttribute(513, "id", "prueba-destino");
                    b3.AddAttribute(514, "type", "email");
                    b3.AddAttribute(515, "maxlength", "254");
                    b3.AddAttribute(516, "value", BindConverter.FormatValue(_destinoPrueba));
                    // The address is bound when the field changes, and null is stored as empty
                    // text, so AbrirPruebaAsync can test its Length for 0.
                    b3.AddAttribute(517, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => _destinoPrueba = valor ?? "", _destinoPrueba));
                    b3.SetUpdatesAttributeName("value");
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }
        }));
        builder.AddAttribute(518, "NoPasa", (RenderFragment)(b2 => b2.AddContent(519, T["Buzon.PruebaCorreo.NoPasa"])));
        builder.CloseComponent();
        builder.AddMarkupContent(520, "\n\n");

        builder.OpenComponent<DialogoConfirmacion>(521);
        builder.AddComponentParameter(522, "Visible", _plantilla);
        builder.AddComponentParameter(523, "Titulo", T["Correo.GuardarPlantilla"].Value);
        builder.AddComponentParameter(524, "TextoConfirmar", T["Correo.GuardarPlantilla.Boton"].Value);
        builder.AddComponentParameter(525, "OnConfirmar", EventCallback.Factory.Create(this, GuardarPlantillaAsync));
        builder.AddComponentParameter(526, "OnCancelar", EventCallback.Factory.Create(this, () => _plantilla = false));
        builder.AddAttribute(527, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<Campo>(528);
            b2.AddComponentParameter(529, "Id", "plantilla-nombre");
            b2.AddComponentParameter(530, "Etiqueta", T["Listas.Nombre"].Value);
            b2.AddComponentParameter(531, "Error", _errorPlantilla);
            b2.AddComponentParameter(532, "Ayuda", T["Correo.GuardarPlantilla.Ayuda"].Value);
            b2.AddAttribute(533, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(534, "input");
                b3.AddAttribute(535, "class", "sz-entrada");
                b3.AddAttribute(536, "id", "plantilla-nombre");
                b3.AddAttribute(537, "maxlength", "100");
                b3.AddAttribute(538, "aria-describedby", Campo.IdDescripcion("plantilla-nombre"));
                b3.AddAttribute(539, "value", BindConverter.FormatValue(_nombrePlantilla));
                // The template name is bound when the field changes, with null stored as empty
                // text. GuardarPlantillaAsync rejects a blank name.
                b3.AddAttribute(540, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => _nombrePlantilla = valor ?? "", _nombrePlantilla));
                b3.SetUpdatesAttributeName("value");
                b3.CloseElement();
            }));
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(541, "\n\n");

        builder.OpenComponent<DialogoConfirmacion>(542);
        builder.AddComponentParameter(543, "Visible", _quitarVersion);
        // The title names the current version's language. Without a version, its placeholder gets
        // an empty string.
        builder.AddComponentParameter(544, "Titulo", T["Correo.QuitarVersion.Titulo", _version == null ? "" : Textos.Idiomas.Autonimo(_version.Idioma)].Value);
        builder.AddComponentParameter(545, "TextoConfirmar", T["Correo.QuitarVersion"].Value);
        builder.AddComponentParameter(546, "Peligroso", true);
        builder.AddComponentParameter(547, "OnConfirmar", EventCallback.Factory.Create(this, QuitarVersion));
        builder.AddComponentParameter(548, "OnCancelar", EventCallback.Factory.Create(this, () => _quitarVersion = false));
        builder.AddAttribute(549, "NoPasa", (RenderFragment)(b2 => b2.AddContent(550, T["Correo.QuitarVersion.NoPasa"])));
        builder.CloseComponent();
        builder.AddMarkupContent(551, "\n\n");

        builder.OpenComponent<DialogoConfirmacion>(552);
        // Visible exactly while a blocked navigation target waits in _salirA. Cancelling clears it
        // and keeps the user on the page.
        builder.AddComponentParameter(553, "Visible", _salirA is not null);
        builder.AddComponentParameter(554, "Titulo", T["Correo.SinGuardar.Titulo"].Value);
        builder.AddComponentParameter(555, "TextoConfirmar", T["Correo.SinGuardar.Salir"].Value);
        builder.AddComponentParameter(556, "TextoCancelar", T["Correo.SinGuardar.Seguir"].Value);
        builder.AddComponentParameter(557, "Peligroso", true);
        builder.AddComponentParameter(558, "OnConfirmar", EventCallback.Factory.Create(this, SalirSinGuardar));
        builder.AddComponentParameter(559, "OnCancelar", EventCallback.Factory.Create(this, () => _salirA = null));
        builder.AddAttribute(560, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenElement(561, "p");
            b2.AddContent(562, T["Correo.SinGuardar"]);
            b2.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update. When the loaded message already has this Id, it returns
    /// early, so a re-render with the same route keeps unsaved edits in memory. Only a change of Id
    /// reloads; a different IdCampana alone does not.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_edicion?.Mensaje.Id == Id)
        {
            return;
        }

        await CargarAsync();
    }

    /// <summary>
    /// Loads the message and everything derived from it, replacing any edits held in memory.
    /// </summary>
    async Task CargarAsync()
    {
        _edicion = await Correos.LeerAsync(Id);
        // A missing message, or one whose campaign differs from the route, redirects to the
        // campaign page. _edicion keeps the value just read.
        if (_edicion is null || _edicion.Campana.Id != IdCampana)
        {
            Navegacion.NavigateTo($"campanas/{IdCampana}");
            return;
        }

        // Starts on the first version in the list, so the list needs at least one version.
        // QuitarVersion never removes the default-language version.
        _version = _edicion.Versiones[0];
        _enviados = await Correos.EnviadosAsync(Id);
        // Rows are fetched with the current _filtro, so a reload after saving keeps the filter the
        // user chose.
        _seguimiento = await Correos.SeguimientoAsync(Id, _filtro);
        // Freshly loaded data has no unsaved changes, which also lets later navigation pass
        // AntesDeSalir without the dialog.
        _cambios = false;
        // The first composition runs at once, without the delay that Cambio adds.
        Recomponer();
    }

    /// <summary>
    /// _prueba shows the test-send dialog. _saliendo is set once the user confirms leaving, so that
    /// navigation passes AntesDeSalir. _salirA holds the blocked target.
    /// </summary>
    bool _prueba, _saliendo;
    string? _salirA;
    /// <summary>
    /// Token source for the pending delayed recomposition. Each Cambio replaces it, and Dispose
    /// cancels the last one.
    /// </summary>
    CancellationTokenSource? _espera;

    /// <summary>
    /// Called after every edit. It marks the page unsaved and schedules Recomponer 350 ms later,
    /// cancelling the previous schedule, so only the last of a quick series of edits recomposes.
    /// For example, keystrokes at 0, 100 and 200 ms cancel the first two waits and recompose once,
    /// at about 550 ms.
    /// </summary>
    void Cambio()
    {
        _cambios = true;
        _espera?.Cancel();
        _espera = new CancellationTokenSource();
        var ct = _espera.Token;
        // InvokeAsync runs the wait and the recomposition on the component's dispatcher, in step
        // with event handlers. The returned task is not awaited, so Cambio returns at once.
        _ = InvokeAsync(async () =>
        {
            try
            {
                // Task.Delay throws TaskCanceledException when a later Cambio or Dispose cancels
                // the token. The empty catch drops it so the cancelled wait ends quietly.
                await Task.Delay(350, ct);
                Recomponer();
                // This runs outside an event handler, so no automatic re-render follows;
                // StateHasChanged requests one for the new preview and report.
                StateHasChanged();
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Rebuilds the composed mail and the spam report for the current version. It does nothing
    /// until both _edicion and _version exist.
    /// </summary>
    void Recomponer()
    {
        if (_edicion is null || _version is null)
        {
            return;
        }

        try
        {
            // Componer runs first because Analizar takes its result. If composing throws
            // DisenoNoValidoException, both fields keep their previous values, so the preview and
            // review show the last composition that worked.
            _compuesto = Correos.Componer(_edicion, _version);
            _informe = Servicios.ServicioCorreos.Analizar(_edicion, _version, _compuesto);
        }
        catch (Core.Plantillas.DisenoNoValidoException)
        {
        }
    }

    void CambiarAsunto(ChangeEventArgs x)
    {
        if (_version is null)
        {
            return;
        }

        // A null input value becomes empty text, so this handler never stores a null subject.
        _version.Asunto = x.Value?.ToString() ?? "";
        Cambio();
    }

    void CambiarPreheader(ChangeEventArgs x)
    {
        if (_version is null)
        {
            return;
        }

        // Unlike the subject, a null input value is stored as a null preheader.
        _version.Preheader = x.Value?.ToString();
        Cambio();
    }

    void CambiarHtml(ChangeEventArgs x)
    {
        if (_version is null)
        {
            return;
        }

        // A null input value becomes empty HTML.
        _version.Html = x.Value?.ToString() ?? "";
        Cambio();
    }

    /// <summary>
    /// Switching versions recomposes at once for the new language. It is not an edit, so _cambios
    /// keeps its value.
    /// </summary>
    void Elegir(Servicios.EdicionVersion v)
    {
        _version = v;
        Recomponer();
    }

    // Un idioma añade una versión: el mismo contenido escrita de nuevo
    void NuevaVersion(string? idioma)
    {
        // Only two-character language codes pass. Picking the empty placeholder option gives an
        // empty string and is ignored.
        if (_edicion is null || _version is null || idioma is null || idioma.Length != 2)
        {
            return;
        }

        // No version is created here. The panel opens with this language as its target;
        // CrearSinTraducir and AplicarCorreo, wired to its OnSinTraducir and OnCorreo callbacks,
        // are the handlers that add versions.
        _traducirA = idioma;
        _ia = true;
    }

    void AbrirIa()
    {
        // Opening from the header clears any target language left over from an earlier pick in the
        // select.
        _traducirA = null;
        _ia = true;
    }

    void CerrarIa()
    {
        _ia = false;
        _traducirA = null;
    }

    /// <summary>
    /// Adds a version in the given language as an untranslated copy of the current one. The panel
    /// closes first, so it is hidden even when the language already has a version and nothing is
    /// added.
    /// </summary>
    void CrearSinTraducir(string idioma)
    {
        CerrarIa();
        if (_edicion is null || _version is null
            || _edicion.Versiones.Any(v => v.Idioma == idioma))
        {
            return;
        }

        // Subject, preheader, content, HTML and Texto are taken from the version on screen, not
        // from the default-language version.
        var nueva = new Servicios.EdicionVersion
        {
            Idioma = idioma,
            Asunto = _version.Asunto,
            Preheader = _version.Preheader,
            Contenido = _version.Contenido,
            Html = _version.Html,
            Texto = _version.Texto
        };
        // The new version becomes current, and Cambio marks it unsaved. It exists only in memory
        // until GuardarAsync.
        _edicion.Versiones.Add(nueva);
        _version = nueva;
        Notificaciones.Mostrar(T["Correo.VersionNueva", Textos.Idiomas.Autonimo(idioma)]);
        Cambio();
    }

    // El idioma por defecto se queda: las demás no son necesarias
    void QuitarVersion()
    {
        // The dialog closes first, whatever the guards below decide.
        _quitarVersion = false;
        if (_edicion is null || _version is null || _version.Idioma == _edicion.Campana.IdiomaPorDefecto)
        {
            return;
        }

        // After removal, the editor moves to the first version in the list. The removal lasts only
        // in memory until the edition is saved.
        _edicion.Versiones.Remove(_version);
        _version = _edicion.Versiones[0];
        Cambio();
    }

    void CambiarContenido(Core.Plantillas.ContenidoCorreo c)
    {
        if (_version is null)
        {
            return;
        }

        // Stores the whole new content object and schedules the preview update through Cambio.
        _version.Contenido = c;
        Cambio();
    }

    /// <summary>
    /// Rebuilds block content with the "carta" design from the body of the hand-written HTML. Html
    /// itself is not touched, but with Contenido set the page treats the version as a block
    /// version.
    /// </summary>
    void PasarABloques()
    {
        if (_version is null)
        {
            return;
        }

        // A texto y de vuelta: los bloques son más pobres que el diseño del HTML
        _version.Contenido = Core.Plantillas.ContenidoCorreo.DeTexto(
            Core.Correo.HtmlATexto.Convertir(Core.Correo.PlantillaCorreo.ExtraerContenido(_version.Html)), "carta");
        Cambio();
    }

    void PasarAHtml()
    {
        if (_edicion is null || _version is null)
        {
            return;
        }

        // Html is built with the same call the HTML tab uses for block versions, and before
        // Contenido is cleared. Clearing Contenido afterwards turns the version into a
        // hand-written HTML one.
        _version.Html = Servicios.ServicioCorreos.Html(_version, _edicion.Ficha);
        _version.Contenido = null;
        Cambio();
    }

    void Ordenar()
    {
        if (_version is null)
        {
            return;
        }

        // Replaces Html with the result of FormateadorHtml.FormatearSiEsSeguro and marks the page
        // changed.
        _version.Html = Core.Correo.FormateadorHtml.FormatearSiEsSeguro(_version.Html);
        Cambio();
    }

    /// <summary>
    /// Turns a stored date into the yyyy-MM-dd text that an HTML date input expects, converted to
    /// local time first. Null gives null.
    /// </summary>
    static string? Fecha(DateTime? f) => f?.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the date input's yyyy-MM-dd text as local midnight and stores it as UTC; empty or
    /// malformed text gives null. With the overload above, the same calendar day comes back on the
    /// next render.
    /// </summary>
    static DateTime? Fecha(ChangeEventArgs x) =>
        DateTime.TryParseExact(x.Value?.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d) ? d.ToUniversalTime() : null;
}
