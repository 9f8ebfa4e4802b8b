/*
 * Blazor page at /campanas that lists the account's campaigns as linked cards. The summaries are
 * fetched once in OnInitializedAsync, and BuildRenderTree then shows one of three states: a
 * loading note, an empty state with shortcuts, or the list itself. The list can include a
 * plan-limit notice, a toggle for archived campaigns and one card per visible campaign. The
 * archived filter comes from the query string, and CambiarArchivadas keeps the property and the
 * URL in step. PintarBoton, PintarCampana and PintarCifra each wrap their output in a region, so
 * their sequence numbers restart at 0 whatever the caller passes.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Galritor.Core.Seguridad;
using Galritor.Programa.Componentes;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Campanas;

[Route("/campanas")]
public class PaginaCampanas : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private IPlanActual Plan { get; set; } = default!;
    [Inject] private ServicioCampanas Campanas { get; set; } = default!;

    /// Con ?archivadas=true se ven también las en reposo. Por defecto no.
    [SupplyParameterFromQuery(Name = "archivadas")]
    public bool VerArchivadas { get; set; }

    /// <summary>
    /// Null means the fetch has not finished, and an empty list means it finished with no
    /// campaigns; BuildRenderTree tells these apart.
    /// </summary>
    private List<ResumenCampana>? _campanas;

    /// <summary>
    /// Recomputed on every access; it is 0 before loading.
    /// </summary>
    private int Archivadas => _campanas?.Count(c => c.Estado == EstadoCampana.Archivada) ?? 0;
    /// <summary>
    /// A new filtered list on every access. For example, with 5 campaigns, 2 of them archived and
    /// VerArchivadas false, it holds 3.
    /// </summary>
    private List<ResumenCampana> Visibles => _campanas?.Where(c => VerArchivadas || c.Estado != EstadoCampana.Archivada).ToList() ?? new();

    /// <summary>
    /// This is the only place the data is fetched; the archived toggle only filters the list
    /// already held here.
    /// </summary>
    protected override async Task OnInitializedAsync() => _campanas = await Campanas.ListarAsync();

    private void CambiarArchivadas(bool ver)
    {
        // The property is set before navigating, so the next render already uses the new filter.
        VerArchivadas = ver;
        // replace: true rewrites the current history entry instead of adding one per click.
        Navegacion.NavigateTo(ver ? "campanas?archivadas=true" : "campanas", replace: true);
    }

    // Las cifras en local: mil separadores, porcentajes con su símbolo.
    private static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// A null rate shows a dash. Otherwise 0.25 becomes 25 percent, with the sign and spacing of
    /// the current culture.
    /// </summary>
    private static string Pct(double? t) => t is { } v ? v.ToString("P0", CultureInfo.CurrentCulture) : "—";

    /// El color de la pastilla de cada estado. En marcha en verde, lo
    /// demás en ámbar o neutro; ningún estado necesita atención urgente
    /// (el freno es suave, no un error).
    public static Tono TonoDe(EstadoCampana e) => e switch
    {
        EstadoCampana.EnMarcha => Tono.Bien,
        EstadoCampana.PausadaPorFreno => Tono.Cuidado,
        EstadoCampana.Archivada => Tono.Neutro,
        _ => Tono.Neutro,
    };

    /// <summary>
    /// The branch is chosen from _campanas: null, empty or filled.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "esc-pagina");

        b.OpenComponent<CabeceraPagina>(2);
        b.AddComponentParameter(3, "Titulo", C["Seccion.Campanas"].Value);
        b.AddComponentParameter(4, "Subtitulo", T["Campanas.Subtitulo"].Value);
        b.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "campanas"));
        // The header's "new" button appears only when campaigns exist, since the empty state below
        // shows its own.
        b.AddAttribute(6, "Acciones", (RenderFragment)(acciones =>
        {
            if (_campanas?.Count > 0)
                PintarBoton(acciones, 0, "campanas/nueva", "plus", VarianteBoton.Primario, T["Campanas.Nueva"].Value);
        }));
        b.CloseComponent();

        if (_campanas is null)
        {
            b.OpenElement(7, "p");
            b.AddAttribute(8, "class", "sz-nota");
            b.AddContent(9, C["Aviso.Cargando"].Value);
            b.CloseElement();
        }
        else if (_campanas.Count == 0)
        {
            b.OpenComponent<EstadoVacio>(10);
            b.AddComponentParameter(11, "Icono", "send");
            b.AddComponentParameter(12, "Titulo", T["Campanas.Vacio.Titulo"].Value);
            b.AddComponentParameter(13, "Texto", T["Campanas.Vacio.Texto"].Value);
            b.AddAttribute(14, "Acciones", (RenderFragment)(acciones =>
            {
                PintarBoton(acciones, 0, "campanas/nueva", "plus", VarianteBoton.Primario, T["Campanas.Nueva"].Value);
                acciones.AddMarkupContent(1, " ");
                PintarBoton(acciones, 2, "plantillas/secuencias", "layout-template", VarianteBoton.Normal, T["Campanas.VerSecuencias"].Value);
            }));
            b.CloseComponent();
        }
        else
        {
            // The notice appears only when the plan sets a limit and the number of campaigns for
            // which Envia returns true reaches it. With a limit of 3 and three such campaigns it
            // shows. Every loaded campaign is counted, whatever the archived filter.
            if (Plan.Limites.CampanasActivas is { } limite && _campanas.Count(c => ServicioCampanas.Envia(c.Estado)) >= limite)
            {
                b.OpenComponent<AvisoPro>(15);
                b.AddComponentParameter(16, "Titulo", Plurales.Plural(T, "Campanas.Limite.Titulo", limite));
                b.AddAttribute(17, "ChildContent", (RenderFragment)(aviso => aviso.AddContent(0, T["Campanas.Limite.Texto"].Value)));
                b.CloseComponent();
            }

            // The toggle is shown only when at least one campaign is archived.
            if (Archivadas > 0)
            {
                b.OpenElement(18, "label");
                b.AddAttribute(19, "class", "sz-casilla esc-campanas__archivadas");
                b.OpenElement(20, "input");
                b.AddAttribute(21, "type", "checkbox");
                b.AddAttribute(22, "id", "campanas-archivadas");
                b.AddAttribute(23, "checked", VerArchivadas);
                // Only a boxed true counts as checked; any other value turns the filter off.
                b.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ev => CambiarArchivadas(ev.Value is true)));
                b.CloseElement();
                b.AddMarkupContent(25, " ");
                b.OpenElement(26, "span");
                b.AddContent(27, Plurales.Plural(T, "Campanas.MostrarArchivadas", Archivadas));
                b.CloseElement();
                b.CloseElement();
            }

            var visibles = Visibles;
            // When every campaign is archived and hidden, a note says so; the empty container
            // below is still emitted.
            if (visibles.Count == 0)
            {
                b.OpenElement(28, "p");
                b.AddAttribute(29, "class", "sz-nota");
                b.AddContent(30, Plurales.Plural(T, "Campanas.TodasArchivadas", Archivadas));
                b.CloseElement();
            }

            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "esc-campanas sz-secuencia");
            // Every card uses sequence 33 and opens its own region, so its inner numbering starts
            // again from 0.
            foreach (var c in visibles)
                PintarCampana(b, 33, c);
            b.CloseElement();
        }

        b.CloseElement();
    }

    private static void PintarBoton(RenderTreeBuilder b, int secuencia, string href, string icono, VarianteBoton variante, string texto)
    {
        // The region isolates the button's sequence numbers from the caller's numbering.
        b.OpenRegion(secuencia);
        b.OpenComponent<Boton>(0);
        b.AddComponentParameter(1, "Href", href);
        b.AddComponentParameter(2, "Icono", icono);
        b.AddComponentParameter(3, "Variante", variante);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
        b.CloseComponent();
        b.CloseRegion();
    }

    private void PintarCampana(RenderTreeBuilder b, int secuencia, ResumenCampana c)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "a");
        // Archived cards get a modifier class so they can be styled apart.
        b.AddAttribute(1, "class", "esc-campana" + (c.Estado == EstadoCampana.Archivada ? " esc-campana--archivada" : ""));
        b.AddAttribute(2, "href", $"campanas/{c.Id}");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "esc-campana__cabecera");
        b.OpenElement(5, "b");
        b.AddAttribute(6, "title", c.Nombre);
        b.AddContent(7, c.Nombre);
        b.CloseElement();
        b.AddMarkupContent(8, " ");
        b.OpenComponent<Pastilla>(9);
        b.AddComponentParameter(10, "Tono", TonoDe(c.Estado));
        // The label's localization key is built from the enum member's name.
        b.AddAttribute(11, "ChildContent", (RenderFragment)(pastilla => pastilla.AddContent(0, T["Campana.Estado." + c.Estado].Value)));
        b.CloseComponent();
        b.CloseElement();

        b.AddMarkupContent(12, " ");
        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "sz-nota");
        // When the campaign has a mailbox, its value is passed as a format argument to the
        // localized text.
        b.AddContent(15, c.Buzon is { } buzon ? T["Campanas.ConBuzon", buzon].Value : T["Campanas.SinBuzon"].Value);
        b.AddMarkupContent(16, " · ");
        // The plural text receives both the active email count and the total.
        b.AddContent(17, Plurales.Plural(T, "Campanas.Correos", c.CorreosActivos, c.Correos));
        b.CloseElement();

        b.AddMarkupContent(18, " ");
        b.OpenElement(19, "dl");
        b.AddAttribute(20, "class", "esc-campana__cifras");
        var cifras = new (string Clave, string Valor)[]
        {
            ("Campanas.Personas", N(c.Personas)),
            ("Campanas.EnCola", N(c.EnCola)),
            ("Campanas.Enviados", N(c.Metricas.Enviados)),
            ("Campanas.Abiertos", Pct(c.Metricas.TasaApertura)),
            ("Campanas.Clics", Pct(c.Metricas.TasaClic)),
        };
        // A space goes between figures but not before the first one.
        for (var i = 0; i < cifras.Length; i++)
        {
            if (i > 0)
                b.AddMarkupContent(21, " ");
            // All five figures share sequence 22; each one's own region keeps them apart.
            PintarCifra(b, 22, cifras[i].Clave, cifras[i].Valor);
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The term is looked up by localization key, and the value arrives already formatted by N or
    /// Pct.
    /// </summary>
    private void PintarCifra(RenderTreeBuilder b, int secuencia, string clave, string valor)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.OpenElement(1, "dt");
        b.AddContent(2, T[clave].Value);
        b.CloseElement();
        b.OpenElement(3, "dd");
        b.AddContent(4, valor);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }
}
