/*
 * Renders the results page for email sends: filters for period and campaign, six headline figures,
 * seven tabbed tables, a reference guide and export buttons. LeerAsync builds one filter from the
 * chosen period and campaign and fetches the datasets from ServicioResultados into private lists.
 * The render methods then draw only from those lists, so every filter change goes through
 * LeerAsync. The active tab comes from the route segment, and changing tab navigates to a new
 * address rather than keeping state. ReferenciasMercado.Valorar alone decides the tones, hints and
 * cell classes, so the figures and the tables always agree.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Programa.Componentes;
using Galritor.Programa.Componentes.Resultados;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;
using Galritor.UI.Componentes.Graficos;

namespace Galritor.Programa.Paginas;

/// <summary>Los resultados de los envíos: las cifras generales, siete pestañas con sus tablas y la guía de referencias.</summary>
[Route("/resultados")]
[Route("/resultados/{Pestana}")]
public class PaginaResultados : ComponentBase
{
    /// <summary>
    /// Route segments, one per tab. A tab's index here is also its index in ContenidoPestanas and
    /// its numeric value in the TablaResultados enum, so all three orders must match.
    /// </summary>
    private static readonly string[] Nombres = ["campanas", "correos", "dias", "proveedores", "aperturas", "clics", "a-quien-llamar"];

    /// <summary>Las filas que, como mucho, trae una tabla de aperturas o de clics.</summary>
    private const int MaximoFilas = ServicioResultados.MaximoFilas;

    /// <summary>
    /// The period the page opens with; SelectorPeriodo changes it and then reloads.
    /// </summary>
    private PeriodoResultados _periodo = PeriodoResultados.Mes;
    /// <summary>
    /// Zero stands for all campaigns. LeerAsync turns it into a null campaign filter, and
    /// SelectorCampana offers it as the option with value "0".
    /// </summary>
    private int _campana;
    /// <summary>
    /// Filled once on initialization. It feeds the campaign selector and NombreCampana's lookup by
    /// id.
    /// </summary>
    private List<(int Id, string Nombre)> _campanas = [];

    /// <summary>
    /// Each list starts empty and is replaced wholesale by LeerAsync. Rendering reads these fields
    /// directly.
    /// </summary>
    private List<FilaCampana> _porCampana = [];
    private List<FilaMensaje> _porCorreo = [];
    private List<FilaDia> _porDia = [];
    private List<FilaProveedor> _porProveedor = [];
    /// <summary>
    /// The Pro-only lists are assigned only when the plan is Pro, so without Pro they keep their
    /// earlier contents, which start empty.
    /// </summary>
    private List<FilaApertura> _aperturas = [];
    private List<FilaClic> _clics = [];
    private List<FilaInteres> _interes = [];

    /// <summary>
    /// True while an export runs. BotonExportar passes it as Deshabilitado, so a second click can't
    /// start a parallel export.
    /// </summary>
    private bool _exportando;
    /// <summary>
    /// Set when a non-Pro user tries to export. BuildRenderTree then shows the Pro notice under the
    /// header.
    /// </summary>
    private bool _avisoExportar;
    /// <summary>
    /// Null until the first TotalAsync finishes. BuildRenderTree shows a loading note until then,
    /// and TonoDe and Pista dereference it only after this check.
    /// </summary>
    private Metricas? _total;

    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private IPlanActual Plan { get; set; } = default!;
    [Inject] private ServicioResultados Resultados { get; set; } = default!;

    /// <summary>El segmento de la ruta: «clics», «proveedores»…; en blanco, la primera.</summary>
    [Parameter]
    public string? Pestana { get; set; }

    /// <summary>
    /// Missing segment means the first tab. IndexOf gives -1 for an unknown segment, which Math.Max
    /// turns into 0. For example, "clics" gives 5 and "xyz" gives 0.
    /// </summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? Nombres[0]));
    /// <summary>
    /// The cast keeps the numeric value, so index 5 becomes the enum member whose value is 5.
    /// </summary>
    private TablaResultados Actual => (TablaResultados)Indice;

    /// <summary>
    /// The campaigns are loaded before the data so the selector and NombreCampana have names when
    /// the tables first render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _campanas = await Resultados.CampanasAsync();
        await LeerAsync();
    }

    /// <summary>
    /// Called on initialization and after each filter change. The queries run one after another,
    /// and each result replaces its field when it arrives.
    /// </summary>
    private async Task LeerAsync()
    {
        // The same filter goes to every filtered query, so the figures and tables always describe
        // the same period and campaign.
        var filtro = Resultados.Filtro(_periodo, _campana == 0 ? null : _campana);

        _total = await Resultados.TotalAsync(filtro);
        _porCampana = await Resultados.PorCampanaAsync(filtro);
        _porCorreo = await Resultados.PorMensajeAsync(filtro);
        _porDia = await Resultados.PorDiaAsync(filtro);

        // Without Pro these four queries are skipped entirely, not just hidden.
        if (Plan.EsPro)
        {
            _aperturas = await Resultados.AperturasAsync(filtro);
            _clics = await Resultados.ClicsAsync(filtro);
            _porProveedor = await Resultados.PorProveedorAsync(filtro);
            // This one takes no filter, so the AQuienLlamar tab doesn't change with the period or
            // campaign selectors.
            _interes = await Resultados.AQuienLlamarAsync();
        }
    }

    /// <summary>Cada pestaña, su dirección.</summary>
    private void Cambiar(int i) => Navegacion.NavigateTo(i == 0 ? "resultados" : "resultados/" + Nombres[i]);

    /// <summary>
    /// Exports the table of the current tab in the chosen format. Non-Pro users get the notice
    /// instead, and nothing is fetched.
    /// </summary>
    private async Task ExportarAsync(FormatoExportacion formato)
    {
        if (!Plan.EsPro) { _avisoExportar = true; return; }
        if (Exportable() is not { } tabla) return;

        // The try/finally re-enables the buttons even when the export throws.
        _exportando = true;
        try
        {
            var ruta = await Resultados.ExportarAsync(tabla, formato, Preferencias.Idioma);
            // A null path yields no notification. Only the file name, not the full path, goes into
            // the message.
            if (ruta is not null)
                Notificaciones.Mostrar(T["Resultados.Exportado", Path.GetFileName(ruta)], Tono.Bien);
        }
        finally { _exportando = false; }
    }

    /// <summary>
    /// Builds the exportable table from the in-memory rows of the current tab, so the export
    /// matches what LeerAsync last loaded. Its title is the localized tab name.
    /// </summary>
    private TablaExportable Exportable()
    {
        var nombre = T["Resultados.Pestana." + Actual].Value;
        // The discard arm covers AQuienLlamar, the last tab, and any other value.
        return Actual switch
        {
            TablaResultados.Campanas => Columnas.Exportable(nombre, ColCampanas, _porCampana),
            TablaResultados.Correos => Columnas.Exportable(nombre, ColCorreos, _porCorreo),
            TablaResultados.Dias => Columnas.Exportable(nombre, ColDias, _porDia),
            TablaResultados.Proveedores => Columnas.Exportable(nombre, ColProveedores, _porProveedor),
            TablaResultados.Aperturas => Columnas.Exportable(nombre, ColAperturas, _aperturas),
            TablaResultados.Clics => Columnas.Exportable(nombre, ColClics, _clics),
            _ => Columnas.Exportable(nombre, ColInteres, _interes),
        };
    }

    // ── La página: cabecera, filtros, cifras, pestañas y guía ────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, even inside conditional branches, so Blazor's diff
        // can match elements between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-pagina");

        builder.OpenComponent<CabeceraPagina>(2);
        builder.AddComponentParameter(3, "Titulo", C["Seccion.Resultados"].Value);
        builder.AddComponentParameter(4, "Subtitulo", T["Resultados.Subtitulo"].Value);
        builder.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "resultados"));
        // The export buttons are passed to the header as its Acciones fragment.
        builder.AddAttribute(6, "Acciones", (RenderFragment)BotonesExportar);
        builder.CloseComponent();

        if (_avisoExportar)
            builder.AddContent(7, AvisoDePro(T["Resultados.Exportar.SoloPro"].Value));

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sz-fila esc-resultados__filtros");
        builder.OpenComponent<Campo>(10);
        builder.AddComponentParameter(11, "Id", "resultados-periodo");
        builder.AddComponentParameter(12, "Etiqueta", T["Resultados.Periodo"].Value);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)SelectorPeriodo);
        builder.CloseComponent();
        builder.OpenComponent<Campo>(14);
        builder.AddComponentParameter(15, "Id", "resultados-campana");
        builder.AddComponentParameter(16, "Etiqueta", T["Resultados.Campana"].Value);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)SelectorCampana);
        builder.CloseComponent();
        builder.CloseElement();

        // Until the totals exist, only a loading note shows. The headline figures, tabs and guide
        // all appear together once _total is set.
        if (_total is null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "sz-nota");
            builder.AddContent(20, C["Aviso.Cargando"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(21, Marcadores(_total));

            // Activa comes from the route and ActivaChanged calls Cambiar, so clicking a tab
            // changes the address, which in turn sets Pestana.
            builder.OpenComponent<Pestanas>(22);
            builder.AddComponentParameter(23, "Etiqueta", C["Seccion.Resultados"].Value);
            builder.AddComponentParameter(24, "Activa", Indice);
            builder.AddComponentParameter(25, "ActivaChanged", EventCallback.Factory.Create<int>(this, Cambiar));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)ContenidoPestanas);
            builder.CloseComponent();

            // The guide renders after the tabs, so it is visible whichever tab is active.
            builder.AddContent(27, (RenderFragment)Guia);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Both buttons call ExportarAsync and differ only in format, icon and text.
    /// </summary>
    private void BotonesExportar(RenderTreeBuilder builder)
    {
        BotonExportar(builder, 0, "file-down", FormatoExportacion.Csv, T["Resultados.Exportar.Csv"].Value);
        BotonExportar(builder, 1, "file-spreadsheet", FormatoExportacion.Xlsx, T["Resultados.Exportar.Xlsx"].Value);
    }

    /// <summary>
    /// The region gives each button its own sequence space, so both can use 0 to 5 without
    /// clashing.
    /// </summary>
    private void BotonExportar(RenderTreeBuilder builder, int secuencia, string icono, FormatoExportacion formato, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Boton>(0);
        builder.AddComponentParameter(1, "Variante", VarianteBoton.Normal);
        builder.AddComponentParameter(2, "Icono", icono);
        builder.AddComponentParameter(3, "Deshabilitado", _exportando);
        // The lambda captures formato, so each button exports in its own format.
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportarAsync(formato)));
        builder.AddAttribute(5, "ChildContent", Texto(texto));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void SelectorPeriodo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "sz-entrada");
        builder.AddAttribute(2, "id", "resultados-periodo");
        // The value is formatted with BindConverter, so it matches the option values that are
        // written from the enum.
        builder.AddAttribute(3, "value", BindConverter.FormatValue(_periodo));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, (PeriodoResultados valor) =>
        {
            _periodo = valor;
            return LeerAsync();
        }, _periodo));
        // This tells the renderer that onchange updates "value", so a user's choice isn't
        // overwritten by a stale value in the next diff.
        builder.SetUpdatesAttributeName("value");
        // There is one option per enum member, in declaration order. Each option's label comes
        // from the key "Resultados.Periodo." plus the member name.
        foreach (var periodo in Enum.GetValues<PeriodoResultados>())
        {
            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", periodo);
            builder.AddContent(7, T["Resultados.Periodo." + periodo].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Works like SelectorPeriodo, but for an int campaign id. Choosing an option sets _campana and
    /// calls LeerAsync.
    /// </summary>
    private void SelectorCampana(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "sz-entrada");
        builder.AddAttribute(2, "id", "resultados-campana");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(_campana));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) =>
        {
            _campana = valor;
            return LeerAsync();
        }, _campana));
        builder.SetUpdatesAttributeName("value");
        // The fixed first option carries value 0, which means all campaigns.
        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", "0");
        builder.AddContent(7, T["Resultados.Campana.Todas"].Value);
        builder.CloseElement();
        // Campaigns appear in the order CampanasAsync returned them.
        foreach (var (id, nombre) in _campanas)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", id);
            builder.AddContent(10, nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Las seis cifras del periodo; las que se valoran llevan su tono y su pista.</summary>
    private RenderFragment Marcadores(Metricas total) => builder =>
    {
        // A group of six markers labelled with the subtitle. Opens and the three markers built by
        // MarcadorValorado get a tone; only those three get a valuation hint.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-marcadores esc-seis-cifras");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", T["Resultados.Subtitulo"].Value);

        builder.OpenComponent<Marcador>(4);
        builder.AddComponentParameter(5, "Icono", "send");
        builder.AddComponentParameter(6, "Etiqueta", T["Resultados.Cifra.Enviados"].Value);
        builder.AddComponentParameter(7, "Valor", N(total.Enviados));
        builder.CloseComponent();

        builder.OpenComponent<Marcador>(8);
        builder.AddComponentParameter(9, "Icono", "eye");
        builder.AddComponentParameter(10, "Etiqueta", T["Resultados.Cifra.Abren"].Value);
        builder.AddComponentParameter(11, "Valor", Pct(total.TasaApertura));
        // The opens hint doesn't show a valuation. Instead it shows the open rate with automatic
        // opens included, next to the main rate.
        builder.AddComponentParameter(12, "Pista", T["Resultados.Cifra.Abren.Pista", Pct(total.TasaAperturaConAutomaticas)].Value);
        builder.AddComponentParameter(13, "Tono", TonoDe(Indicador.Apertura));
        builder.CloseComponent();

        // Click, unsubscribe and bounce rates share one shape, so MarcadorValorado builds them,
        // each in its own region.
        MarcadorValorado(builder, 14, "mouse-pointer-click", "Resultados.Cifra.Pulsan", total.TasaClic, Indicador.Clic);
        MarcadorValorado(builder, 15, "user-minus", "Resultados.Cifra.Bajas", total.TasaBaja, Indicador.Baja);
        MarcadorValorado(builder, 16, "octagon-x", "Resultados.Cifra.Devueltos", total.TasaRebote, Indicador.Rebote);

        builder.OpenComponent<Marcador>(17);
        builder.AddComponentParameter(18, "Icono", "reply");
        builder.AddComponentParameter(19, "Etiqueta", T["Resultados.Cifra.Responden"].Value);
        // Without Pro the reply rate shows a dash and the hint explains it needs Pro. With Pro,
        // the hint is null.
        builder.AddComponentParameter(20, "Valor", Plan.EsPro ? Pct(total.TasaRespuesta) : "—");
        builder.AddComponentParameter(21, "Pista", Plan.EsPro ? null : T["Resultados.Cifra.Responden.Pro"].Value);
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// Draws one valued marker: the rate as a percentage, and the hint and tone that TonoDe and
    /// Pista derive from the totals.
    /// </summary>
    private void MarcadorValorado(RenderTreeBuilder builder, int secuencia, string icono, string etiqueta, double? tasa, Indicador indicador)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Marcador>(0);
        builder.AddComponentParameter(1, "Icono", icono);
        builder.AddComponentParameter(2, "Etiqueta", T[etiqueta].Value);
        builder.AddComponentParameter(3, "Valor", Pct(tasa));
        builder.AddComponentParameter(4, "Pista", Pista(indicador));
        builder.AddComponentParameter(5, "Tono", TonoDe(indicador));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds the seven tabs in the order of Nombres. Pro-only tabs get the PRO suffix in their
    /// titles when the plan lacks Pro.
    /// </summary>
    private void ContenidoPestanas(RenderTreeBuilder builder)
    {
        var vacio = T["Resultados.Vacio"].Value;

        builder.AddContent(0, Panel(T["Resultados.Pestana.Campanas"].Value, "Campanas",
            Tabla(ColCampanas, _porCampana, T["Resultados.Campanas.Titulo"].Value, vacio)));
        builder.AddContent(1, Panel(T["Resultados.Pestana.Correos"].Value, "Correos",
            Tabla(ColCorreos, _porCorreo, T["Resultados.Correos.Titulo"].Value, vacio)));
        builder.AddContent(2, Panel(T["Resultados.Pestana.Dias"].Value, "Dias", PanelDias));
        // Only the providers panel passes an argument: the minimum that ConsultasResultados uses
        // per provider, handed to PanelResultados as Argumento.
        builder.AddContent(3, Panel(ConPro(T["Resultados.Pestana.Proveedores"].Value), "Proveedores", PanelProveedores, ConsultasResultados.MinimoPorProveedor));
        builder.AddContent(4, Panel(ConPro(T["Resultados.Pestana.Aperturas"].Value), "Aperturas", PanelAperturas));
        builder.AddContent(5, Panel(ConPro(T["Resultados.Pestana.Clics"].Value), "Clics", PanelClics));
        builder.AddContent(6, Panel(ConPro(T["Resultados.Pestana.AQuienLlamar"].Value), "AQuienLlamar", PanelAQuienLlamar));
    }

    /// <summary>Una pestaña con su panel de resultados dentro.</summary>
    private static RenderFragment Panel(string titulo, string clave, RenderFragment contenido, object? argumento = null) => builder =>
    {
        // Wraps the content in a Pestana with the title, and inside it a PanelResultados keyed by
        // clave.
        builder.OpenComponent<Pestana>(0);
        builder.AddComponentParameter(1, "Titulo", titulo);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(pestana =>
        {
            pestana.OpenComponent<PanelResultados>(0);
            pestana.AddComponentParameter(1, "Clave", clave);
            // Argumento is added only when given, so the other panels don't receive it at all.
            if (argumento is not null)
                pestana.AddComponentParameter(2, "Argumento", argumento);
            pestana.AddAttribute(3, "ChildContent", contenido);
            pestana.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// A generic table component that gets the columns, the rows, an accessible label and the
    /// empty-state text.
    /// </summary>
    private static RenderFragment Tabla<TFila>(List<Columna<TFila>> columnas, List<TFila> filas, string titulo, string vacio) => builder =>
    {
        builder.OpenComponent<TablaResultados<TFila>>(0);
        builder.AddComponentParameter(1, "Columnas", columnas);
        builder.AddComponentParameter(2, "Filas", filas);
        builder.AddComponentParameter(3, "Etiqueta", titulo);
        builder.AddComponentParameter(4, "Vacio", vacio);
        builder.CloseComponent();
    };

    /// <summary>El gráfico de los días, y debajo la tabla con los días que enviaron, del más reciente al más antiguo.</summary>
    private void PanelDias(RenderTreeBuilder builder)
    {
        // With no days, the chart is skipped and only the table, showing its empty text, remains.
        if (_porDia.Count > 0)
        {
            builder.OpenComponent<GraficoBarras>(0);
            // The chart keeps the order of _porDia, which the table below reverses.
            builder.AddComponentParameter(1, "Categorias", _porDia.Select(d => DiaCorto(d.Dia)).ToList());
            builder.AddComponentParameter(2, "Ancho", 960d);
            builder.AddComponentParameter(3, "Alto", 240d);
            // This limits the axis labels to about twelve. For example, 30 days gives Ceiling(2.5)
            // = 3, so every third day is labelled; 10 days gives 1, so every day is labelled.
            builder.AddComponentParameter(4, "EtiquetaCada", Math.Max(1, (int)Math.Ceiling(_porDia.Count / 12d)));
            builder.AddComponentParameter(5, "TextoAlternativo", T["Resultados.Grafico.Alt"].Value);
            builder.AddComponentParameter(6, "Series", SeriesDias());
            builder.CloseComponent();
        }

        // Days with nothing sent stay in the chart but are dropped from the table.
        builder.AddContent(7, Tabla(ColDias,
            _porDia.AsEnumerable().Reverse().Where(d => d.Metricas.Enviados > 0).ToList(),
            T["Resultados.Dias.Titulo"].Value, T["Resultados.Vacio"].Value));
    }

    /// <summary>
    /// Without Pro only the notice shows. The empty-state text includes the per-provider minimum.
    /// </summary>
    private void PanelProveedores(RenderTreeBuilder builder)
    {
        if (!Plan.EsPro)
        {
            builder.AddContent(0, AvisoDePro(T["Resultados.Pro.Proveedores"].Value));
            return;
        }

        builder.AddContent(1, Tabla(ColProveedores, _porProveedor,
            T["Resultados.Proveedores.Titulo"].Value, T["Resultados.Proveedores.Vacio", ConsultasResultados.MinimoPorProveedor].Value));
    }

    /// <summary>
    /// Shows the Pro notice or the table. The note about the row limit is added only when the table
    /// is full.
    /// </summary>
    private void PanelAperturas(RenderTreeBuilder builder)
    {
        if (!Plan.EsPro)
        {
            builder.AddContent(2, AvisoDePro(T["Resultados.Pro.Aperturas"].Value));
            return;
        }

        builder.AddContent(0, Tabla(ColAperturas, _aperturas,
            T["Resultados.Aperturas.Titulo"].Value, T["Resultados.Aperturas.Vacio"].Value));
        // The service returns at most MaximoFilas rows, so reaching that count means older rows
        // may have been left out.
        if (_aperturas.Count >= MaximoFilas)
            builder.AddContent(1, (RenderFragment)NotaMaximo);
    }

    /// <summary>
    /// Same layout and limit note as PanelAperturas, for clicks.
    /// </summary>
    private void PanelClics(RenderTreeBuilder builder)
    {
        if (!Plan.EsPro)
        {
            builder.AddContent(2, AvisoDePro(T["Resultados.Pro.Clics"].Value));
            return;
        }

        builder.AddContent(0, Tabla(ColClics, _clics,
            T["Resultados.Clics.Titulo"].Value, T["Resultados.Clics.Vacio"].Value));
        if (_clics.Count >= MaximoFilas)
            builder.AddContent(1, (RenderFragment)NotaMaximo);
    }

    /// <summary>
    /// Shows the Pro notice or the table. The empty text comes from its own resource key.
    /// </summary>
    private void PanelAQuienLlamar(RenderTreeBuilder builder)
    {
        if (!Plan.EsPro)
        {
            builder.AddContent(0, AvisoDePro(T["Resultados.Pro.AQuienLlamar"].Value));
            return;
        }

        builder.AddContent(1, Tabla(ColInteres, _interes,
            T["Resultados.AQuienLlamar.Titulo"].Value, T["Resultados.AQuienLlamar.Vacio"].Value));
    }

    /// <summary>
    /// Tells the user that only MaximoFilas rows are shown.
    /// </summary>
    private void NotaMaximo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "sz-nota");
        builder.AddContent(2, T["Resultados.Maximo", MaximoFilas].Value);
        builder.CloseElement();
    }

    /// <summary>La guía: qué significa cada cifra y las referencias de mercado de cada indicador.</summary>
    private void Guia(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tarjeta>(0);
        builder.AddComponentParameter(1, "Titulo", T["Resultados.Guia.Titulo"].Value);
        builder.AddComponentParameter(2, "Icono", "circle-help");
        builder.AddComponentParameter(3, "Clase", "esc-resultados__guia");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)ContenidoGuia);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders three explanatory paragraphs, then a table with one row per Indicador giving the
    /// bad, normal and good ranges.
    /// </summary>
    private void ContenidoGuia(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-resultados__guia-texto");
        // The resource keys are built from these fixed suffixes, one paragraph each.
        foreach (var clave in new[] { "Apertura", "Clic", "Bajas" })
        {
            builder.OpenElement(2, "p");
            builder.AddContent(3, T["Resultados.Guia." + clave].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sz-tabla-caja");
        builder.OpenElement(6, "table");
        builder.AddAttribute(7, "class", "sz-tabla");
        builder.OpenElement(8, "caption");
        builder.AddAttribute(9, "class", "esc-resultados__leyenda");
        builder.AddContent(10, T["Resultados.Guia.Referencias"].Value);
        builder.CloseElement();

        builder.OpenElement(11, "thead");
        builder.OpenElement(12, "tr");
        builder.OpenElement(13, "th");
        builder.AddAttribute(14, "scope", "col");
        builder.AddContent(15, T["Resultados.Guia.Cifra"].Value);
        builder.CloseElement();
        foreach (var clave in new[] { "Mal", "Normal", "Bien" })
        {
            builder.OpenElement(16, "th");
            builder.AddAttribute(17, "scope", "col");
            builder.AddAttribute(18, "class", "num");
            builder.AddContent(19, T["Resultados.Guia." + clave].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "tbody");
        // Every member of Indicador gets a row, so a new indicator appears here automatically.
        foreach (var indicador in Enum.GetValues<Indicador>())
        {
            // mal and bien are the two thresholds. masEsMejor decides which side of each one
            // counts as bad.
            var (mal, bien) = ReferenciasMercado.Umbrales(indicador);
            var masEsMejor = ReferenciasMercado.MasEsMejor(indicador);

            builder.OpenElement(21, "tr");
            builder.OpenElement(22, "th");
            builder.AddAttribute(23, "scope", "row");
            builder.AddContent(24, T["Resultados.Indicador." + indicador].Value);
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "num esc-valor--mal");
            // If more is better, bad means below mal. Otherwise bad means above mal. For example,
            // with mal 0.1 and bien 0.2 where more is better, the row reads "< 10%", "10% – 20%",
            // "> 20%".
            builder.AddContent(27, masEsMejor ? "< " : "> ");
            builder.AddContent(28, Ref(mal));
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "class", "num");
            // Min and Max make the middle range ascend whichever direction the indicator runs.
            builder.AddContent(31, Ref(Math.Min(mal, bien)));
            builder.AddContent(32, " – ");
            builder.AddContent(33, Ref(Math.Max(mal, bien)));
            builder.CloseElement();

            builder.OpenElement(34, "td");
            builder.AddAttribute(35, "class", "num esc-valor--bien");
            builder.AddContent(36, masEsMejor ? "> " : "< ");
            builder.AddContent(37, Ref(bien));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps plain text in the Pro notice component.
    /// </summary>
    private static RenderFragment AvisoDePro(string texto) => builder =>
    {
        builder.OpenComponent<AvisoPro>(0);
        builder.AddAttribute(1, "ChildContent", Texto(texto));
        builder.CloseComponent();
    };

    /// <summary>
    /// Turns a string into a RenderFragment, for parameters that expect content.
    /// </summary>
    private static RenderFragment Texto(string texto) => builder => builder.AddContent(0, texto);

    // ── Las columnas de cada tabla ──────────────────────────────────────

    /// <summary>Las cifras comunes a las tablas de campañas, correos, días y proveedores.</summary>
    private List<Columna<TFila>> Cifras<TFila>(Func<TFila, Metricas> m) =>
    [
        new(T["Resultados.Col.Enviados"], TipoColumna.Numero, f => m(f).Enviados),
        new(T["Resultados.Col.Abren"], TipoColumna.Numero, f => m(f).AbiertosPersonas),
        new(T["Resultados.Col.PctAbren"], TipoColumna.Porcentaje, f => m(f).TasaApertura),
        new(T["Resultados.Col.Pulsan"], TipoColumna.Numero, f => m(f).ConClic),
        new(T["Resultados.Col.PctPulsan"], TipoColumna.Porcentaje, f => m(f).TasaClic) { Clase = f => Clase(Indicador.Clic, m(f)) },
        new(T["Resultados.Col.Bajas"], TipoColumna.Numero, f => m(f).Bajas),
        new(T["Resultados.Col.PctBajas"], TipoColumna.Porcentaje, f => m(f).TasaBaja) { Clase = f => Clase(Indicador.Baja, m(f)) },
        new(T["Resultados.Col.Devueltos"], TipoColumna.Numero, f => m(f).Rebotes) { Clase = f => Clase(Indicador.Rebote, m(f)) },
    ];

    /// <summary>
    /// Campaign name first, then the shared metrics. The replies column is added only with Pro,
    /// because Respuestas returns an empty list otherwise.
    /// </summary>
    private List<Columna<FilaCampana>> ColCampanas => [
        new(T["Resultados.Col.Campana"], TipoColumna.Texto, f => f.Campana),

        ..Cifras<FilaCampana>(f => f.Metricas),
        ..Respuestas<FilaCampana>(f => f.Metricas),
    ];

    /// <summary>
    /// Campaign name, message number and subject, then the shared metrics. The name is looked up by
    /// id in _campanas.
    /// </summary>
    private List<Columna<FilaMensaje>> ColCorreos => [
        new(T["Resultados.Col.Campana"], TipoColumna.Texto,
            f => NombreCampana(f.IdCampana)),
        new(T["Resultados.Col.Correo"], TipoColumna.Texto, NumeroCorreo),
        new(T["Resultados.Col.Asunto"], TipoColumna.Texto, f => f.Asunto) { Celda = f => builder =>
        {
            builder.OpenComponent<TextoConCampos>(0);
            builder.AddComponentParameter(1, "Texto", f.Asunto);
            builder.CloseComponent();
        }, Clase = _ => "esc-col-asunto" },

        .. Cifras<FilaMensaje>(f => f.Metricas),
    ];

    /// <summary>
    /// The day column, typed as Dia, then the shared metrics.
    /// </summary>
    private List<Columna<FilaDia>> ColDias => [
        new(T["Resultados.Col.Dia"], TipoColumna.Dia, f => f.Dia),

        .. Cifras<FilaDia>(f => f.Metricas),
    ];

    /// <summary>
    /// The situation is worked out again from the row's metrics for both the text and the pill, so
    /// the two always agree.
    /// </summary>
    private List<Columna<FilaProveedor>> ColProveedores => [
        new(T["Resultados.Col.Proveedor"], TipoColumna.Texto, f => f.Dominio),
        new(T["Resultados.Col.Situacion"], TipoColumna.Texto, f => T["Resultados.Proveedor." + Situacion(f.Metricas)].Value) { Celda = f => builder =>
        {
            builder.OpenComponent<Pastilla>(0);
            // Entras is good and Dudoso needs care. Spam, the only other result Situacion gives,
            // is neutral.
            builder.AddComponentParameter(1, "Tono", Situacion(f.Metricas) switch { "Entras" => Tono.Bien, "Dudoso" => Tono.Cuidado, _ => Tono.Neutro });
            builder.AddAttribute(2, "ChildContent", Texto(T["Resultados.Proveedor." + Situacion(f.Metricas)].Value));
            builder.CloseComponent();
        } },

        .. Cifras<FilaProveedor>(f => f.Metricas),
    ];

    /// <summary>
    /// Open events with when, who, which campaign and message, whether the open was automatic, and
    /// the device.
    /// </summary>
    private List<Columna<FilaApertura>> ColAperturas => [
        new(T["Resultados.Col.Cuando"], TipoColumna.Fecha, f => f.Fecha),
        new(T["Resultados.Col.Quien"], TipoColumna.Texto,
            f => f.Nombre is { Length: > 0 } n ? n + " <" + f.Email + ">" : f.Email) { Celda = f => Persona(f.Nombre, f.Email) },
        new(T["Resultados.Col.Campana"], TipoColumna.Texto, f => $"{f.Campana} · {T["Resultados.Correo.Numero", Orden(f.Orden)]}"),
        new(T["Resultados.Col.Tipo"], TipoColumna.Texto,
            f => f.EsProxy ? T["Resultados.Apertura.Automatica"].Value : T["Resultados.Apertura.Persona"].Value) { Celda = f => builder =>
        {
            builder.OpenComponent<Pastilla>(0);
            builder.AddComponentParameter(1, "Tono", f.EsProxy ? Tono.Info : Tono.Bien);
            builder.AddAttribute(2, "ChildContent", Texto(f.EsProxy ? T["Resultados.Apertura.Automatica"].Value : T["Resultados.Apertura.Persona"].Value));
            builder.CloseComponent();
        } },
        new(T["Resultados.Col.Dispositivo"], TipoColumna.Texto,
            f => f.Dispositivo is { } d && T["Resultados.Dispositivo." + d] is { ResourceNotFound: false } texto ? texto.Value : null),
    ];

    /// <summary>
    /// Click events: when, who, the URL clicked and the campaign with its message number.
    /// </summary>
    private List<Columna<FilaClic>> ColClics => [
        new(T["Resultados.Col.Cuando"], TipoColumna.Fecha, f => f.Fecha),
        new(T["Resultados.Col.Quien"], TipoColumna.Texto,
            f => f.Nombre is { Length: > 0 } n ? n + " <" + f.Email + ">" : f.Email) { Celda = f => Persona(f.Nombre, f.Email) },
        new(T["Resultados.Col.Enlace"], TipoColumna.Texto, f => f.Url) { Clase = _ => "esc-tabla-resultados__url" },
        new(T["Resultados.Col.Campana"], TipoColumna.Texto, f => $"{f.Campana} · {T["Resultados.Correo.Numero", Orden(f.Orden)]}"),
    ];

    /// <summary>
    /// People ranked by the service for a call, with contact data and their interaction counts and
    /// dates.
    /// </summary>
    private List<Columna<FilaInteres>> ColInteres => [
        new(T["Resultados.Col.Quien"], TipoColumna.Texto, f => f.Nombre ?? f.Email) { Celda = f => builder =>
            {
                // The name links to the contact's page by IdContacto. It falls back to the email
                // when there is no name.
                builder.OpenElement(0, "a");
                builder.AddAttribute(1, "href", $"contactos/{f.IdContacto}");
                builder.AddAttribute(2, "class", "esc-resultados__persona");
                builder.OpenElement(3, "b");
                builder.AddContent(4, f.Nombre ?? f.Email);
                builder.CloseElement();
                // The email appears as a second line only when a name is shown above it.
                if (f.Nombre is not null)
                {
                    builder.OpenElement(5, "span");
                    builder.AddAttribute(6, "class", "sz-nota");
                    builder.AddContent(7, f.Email);
                    builder.CloseElement();
                }
                builder.CloseElement();
            } },
        new(T["Resultados.Col.Empresa"], TipoColumna.Texto, f => f.Empresa),
        new(T["Resultados.Col.Telefono"], TipoColumna.Texto, f => f.Telefono),
        new(T["Resultados.Col.Clics"], TipoColumna.Numero, f => f.Clics) { Clase = f => f.Clics > 0 ? "esc-valor--bien" : null },
        new(T["Resultados.Col.Aperturas"], TipoColumna.Numero, f => f.Aperturas),
        new(T["Resultados.Col.UltimoClic"], TipoColumna.Fecha, f => f.UltimoClic),
        new(T["Resultados.Col.Respondio"], TipoColumna.Fecha, f => f.UltimaRespuesta),
    ];

    /// <summary>La columna de respuestas, solo con el plan Pro.</summary>
    private List<Columna<TFila>> Respuestas<TFila>(Func<TFila, Metricas> m) =>
        Plan.EsPro
            ? [new(T["Resultados.Col.Responden"], TipoColumna.Numero, f => m(f).Respuestas)]
            : [];

    /// <summary>
    /// Shows the name in bold when it is present and not empty. The email is styled as a note only
    /// in that case; a null class is left out of the markup.
    /// </summary>
    private static RenderFragment Persona(string? nombre, string email) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "esc-resultados__persona");
        if (nombre is { Length: > 0 })
        {
            builder.OpenElement(2, "b");
            builder.AddContent(3, nombre);
            builder.CloseElement();
        }
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", nombre is { Length: > 0 } ? "sz-nota" : null);
        builder.AddContent(6, email);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Three series aligned with the chart categories: sent, opened by people, and clicked,
    /// converted to double for the chart.
    /// </summary>
    private IReadOnlyList<SerieGrafico> SeriesDias() => [
        new(T["Resultados.Col.Enviados"],  [.. _porDia.Select(d => (double)d.Metricas.Enviados)],       1),
        new(T["Resultados.Col.Abren"],     [.. _porDia.Select(d => (double)d.Metricas.AbiertosPersonas)], 2),
        new(T["Resultados.Col.Pulsan"],    [.. _porDia.Select(d => (double)d.Metricas.ConClic)],          3),
    ];

    // ── Tono y pista de cada indicador de valoración ──────────────────────
    // Una sola valoración: el marcador, la celda y la referencia cuentan la
    // misma. Con poca muestra es neutro y ninguna se valora.

    private static string Situacion(Metricas m) =>
        m.ConClic == 0 && (m.TasaApertura is null or < 0.05) ? "Spam"
        : m.TasaApertura is < 0.15 && m.ConClic == 0 ? "Dudoso" : "Entras";

    /// <summary>
    /// For an unknown id, FirstOrDefault returns the default tuple, whose null name becomes an
    /// empty string.
    /// </summary>
    private string NombreCampana(int id) => _campanas.FirstOrDefault(c => c.Id == id).Nombre ?? "";

    /// <summary>
    /// Adds the variant to the label only when another message in the same campaign has the same
    /// order. For example, two messages with order "01" each show number 1 with their own variant.
    /// </summary>
    private string NumeroCorreo(FilaMensaje f) =>
        _porCorreo.Any(o => o.IdMensaje != f.IdMensaje && o.IdCampana == f.IdCampana && o.Orden == f.Orden)
            ? T["Resultados.Correo.Variante", Orden(f.Orden), f.Variante]
            : T["Resultados.Correo.Numero", Orden(f.Orden)];

    /// <summary>Día y mes sin año: «6 jul», para un gráfico.</summary>
    private static string DiaCorto(DateOnly dia) =>
        dia.ToString("d MMM", CultureInfo.CurrentCulture).TrimEnd('.');

    /// <summary>«01» como se bautizó, «1» como la gente lo lee: el número, no el texto del correo.</summary>
    private static string Orden(string orden) =>
        int.TryParse(orden, CultureInfo.InvariantCulture, out var n) ? n.ToString(CultureInfo.CurrentCulture) : orden;

    /// <summary>El título de la pestaña, con «PRO» si el plan no la incluye.</summary>
    private string ConPro(string titulo) => Plan.EsPro ? titulo : titulo + " · PRO";

    /// <summary>El tono del marcador: lo que la valoración dice del número.</summary>
    private TonoMarcador TonoDe(Indicador i) => ReferenciasMercado.Valorar(i, _total!) switch
    {
        Valoracion.Bien => TonoMarcador.Bien,
        Valoracion.Mal => TonoMarcador.Peligro,
        _ => TonoMarcador.Neutro,
    };

    /// <summary>La pista del marcador: la valoración, no el número.</summary>
    private string Pista(Indicador i) => T["Resultados.Valoracion." + (ReferenciasMercado.Valorar(i, _total!)?.ToString() ?? "Pocos")];

    /// <summary>
    /// The same valuation as a CSS class for a table cell. Null means no class at all.
    /// </summary>
    private static string? Clase(Indicador i, Metricas m) => ReferenciasMercado.Valorar(i, m) switch
    {
        Valoracion.Bien => "esc-valor--bien",
        Valoracion.Mal => "esc-valor--mal",
        _ => null,
    };

    /// <summary>El número con el formato del idioma actual.</summary>
    private static string N(int n) => Formato.Numero(n, CultureInfo.CurrentCulture);

    /// <summary>
    /// La referencia como porcentaje: sin decimales si es redonda, con uno si no, y así se ve «5%» y «10,3%».
    /// </summary>
    private static string Ref(double t) => Pct(t, Math.Abs(t * 100 - Math.Round(t * 100)) < 1e-9 ? 0 : 1);

    /// <summary>
    /// A null rate shows a dash. Otherwise it is formatted in the current culture, with one decimal
    /// unless told otherwise.
    /// </summary>
    private static string Pct(double? t, int decimales = 1) => t is null ? "—" : Formato.Porcentaje(t.Value, CultureInfo.CurrentCulture, decimales);
}
