/*
 * Lists every sender mailbox, loaded once from ServicioBuzones when the component initializes. It
 * renders one of three states: a loading note while the list is null, an empty state with a
 * primary add button when the list has no items, or one linked card per mailbox. Each card shows
 * the name and address, a status pill whose label and tone both derive from Estado, today's sends
 * against the daily quota as text and a meter, and a list of warnings. The header's add button
 * appears only once at least one mailbox exists, so it never duplicates the empty state's button.
 * Below the cards, a Pro notice appears for unlicensed users when at least one mailbox is active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Galritor.Contratos.Api;
using Galritor.Core.Comprobaciones;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Buzones;

/// <summary>
/// <c>/quien-envia</c>: la lista de buzones entera.
///
/// Cada tarjeta lleva a su propio buzón —<c>quien-envia/{id}</c>—.
///
/// Lo que muestra cada buzón: su estado, cuántos mensajes salieron hoy y cuántos puede mandar,
/// en qué día de calentamiento está, y los avisos que importan sin entrar —sin cifrar, sin
/// rebotes que leer, el resultado de la comprobación, las campañas que lo usan—.
/// </summary>
[Route("/quien-envia")]
public class PaginaQuienEnvia : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = null!;
    [Inject] private ServicioLicencia Licencia { get; set; } = null!;
    [Inject] private ServicioBuzones Buzones { get; set; } = null!;

    /// <summary>
    /// Null means the list has not loaded yet, which is kept distinct from an empty list; the
    /// render branches on exactly that difference.
    /// </summary>
    private List<ResumenBuzon>? _buzones;

    /// <summary>
    /// The first render runs before this await completes and shows the loading note. Once the task
    /// finishes, the component renders again with the list.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => _buzones = await Buzones.ListarAsync();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "esc-pagina");
        __builder.OpenComponent<Galritor.UI.Componentes.CabeceraPagina>(2);
        __builder.AddComponentParameter(3, "Titulo", C["Seccion.QuienEnvia"].Value);
        __builder.AddComponentParameter(4, "Subtitulo", T["Buzones.Subtitulo"].Value);
        __builder.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "buzon"));
        __builder.AddAttribute(6, "Acciones", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            // The lifted comparison is false when the list is null, so the header button is hidden
            // both while loading and when the list is empty. The empty state supplies its own
            // button in that case.
            if (_buzones?.Count > 0)
            {
                __builder2.OpenComponent<Boton>(7);
                __builder2.AddComponentParameter(8, "Href", "quien-envia/nuevo");
                __builder2.AddComponentParameter(9, "Icono", "plus");
                __builder2.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(11, T["Buzones.Anadir"]);
                }
                ));
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.CloseComponent();
        // The order matters: null must be tested before Count, otherwise loading would throw
        // instead of showing the note.
        if (_buzones == null)
        {
            __builder.OpenElement(12, "p");
            __builder.AddAttribute(13, "class", "sz-nota");
            __builder.AddContent(14, C["Aviso.Cargando"]);
            __builder.CloseElement();
        }
        else if (_buzones.Count == 0)
        {
            // El vacío es el camino esperado la primera vez, no un fallo.
            __builder.OpenComponent<Galritor.UI.Componentes.EstadoVacio>(15);
            __builder.AddComponentParameter(16, "Icono", "mail");
            __builder.AddComponentParameter(17, "Titulo", T["Buzones.Vacio.Titulo"].Value);
            __builder.AddComponentParameter(18, "Texto", T["Buzones.Vacio.Texto"].Value);
            __builder.AddAttribute(19, "Acciones", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<Boton>(20);
                __builder2.AddComponentParameter(21, "Href", "quien-envia/nuevo");
                __builder2.AddComponentParameter(22, "Icono", "plus");
                __builder2.AddComponentParameter(23, "Variante", Galritor.UI.Componentes.VarianteBoton.Primario);
                __builder2.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(25, T["Buzones.Anadir"]);
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "esc-buzones sz-secuencia");
            // Each card is a single anchor to quien-envia/{id}, so the whole card is clickable and
            // leads to that mailbox's own page.
            foreach (ResumenBuzon buzon in _buzones)
            {
                Remitente r = buzon.Remitente;
                __builder.OpenElement(28, "a");
                __builder.AddAttribute(29, "class", "esc-buzon");
                __builder.AddAttribute(30, "href", $"quien-envia/{r.Id}");
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "esc-buzon__cabecera");
                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "esc-buzon__icono");
                __builder.OpenComponent<Galritor.UI.Componentes.Icono>(35);
                __builder.AddComponentParameter(36, "Nombre", "mail");
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(37, "\r\n                        ");
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "esc-buzon__nombre");
                __builder.OpenElement(40, "b");
                __builder.AddContent(41, r.NombreDe);
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n                            ");
                __builder.OpenElement(43, "span");
                __builder.AddContent(44, r.EmailDe);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(45, "\r\n                        ");
                __builder.OpenComponent<Galritor.UI.Componentes.Pastilla>(46);
                // The tone and label both go through Estado, so they always agree. For example, a
                // mailbox that is inactive and also has a pause reason resolves to Apagado first,
                // which gives a neutral tone.
                __builder.AddComponentParameter(47, "Tono", TonoEstado(r));
                __builder.AddAttribute(48, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) =>
                {
                    // The resource key is assembled from the state name. For example, a braked
                    // mailbox looks up Buzones.Estado.Freno.
                    __builder2.AddContent(49, T[$"Buzones.Estado.{Estado(r)}"]);
                }
                ));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(50, "\r\n                    ");
                __builder.OpenElement(51, "div");
                __builder.AddAttribute(52, "class", "esc-buzon__hoy");
                __builder.OpenElement(53, "span");
                __builder.AddAttribute(54, "class", "sz-nota");
                // The localized text receives today's count and today's quota as format arguments.
                // For example, Hoy 12 and CupoHoy 50 fill the two slots of Buzones.Hoy.
                __builder.AddContent(55, T["Buzones.Hoy", buzon.Consumo.Hoy, buzon.Consumo.CupoHoy]);
                __builder.CloseElement();
                __builder.AddMarkupContent(56, "\r\n                        ");
                __builder.OpenElement(57, "meter");
                __builder.AddAttribute(58, "min", "0");
                // The max is clamped to at least 1 so the meter keeps a non-empty range. A quota
                // of 0 yields max 1 with value 0, which renders an empty bar rather than a
                // zero-width range.
                __builder.AddAttribute(59, "max", Math.Max(1, buzon.Consumo.CupoHoy));
                __builder.AddAttribute(60, "value", buzon.Consumo.Hoy);
                // The meter carries the same text as the visible note, so a screen reader
                // announces the figures rather than a bare bar.
                __builder.AddAttribute(61, "aria-label", T["Buzones.Hoy", buzon.Consumo.Hoy, buzon.Consumo.CupoHoy]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\r\n                    ");
                __builder.OpenElement(63, "ul");
                __builder.AddAttribute(64, "class", "esc-buzon__avisos");
                // This warning appears only when DiaCalentamiento has a value, and the pattern
                // binds that day number for the text.
                if (buzon.Consumo.DiaCalentamiento is int dia)
                {
                    __builder.OpenElement(65, "li");
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(66);
                    __builder.AddComponentParameter(67, "Nombre", "sun");
                    __builder.CloseComponent();
                    __builder.AddContent(68, T["Buzones.Calentando", dia]);
                    __builder.CloseElement();
                }
                // Only SeguridadConexion.Ninguna triggers the unencrypted warning; any other
                // security setting shows nothing here.
                if (r.Seguridad == SeguridadConexion.Ninguna)
                {
                    __builder.OpenElement(69, "li");
                    __builder.AddAttribute(70, "class", "esc-cuidado");
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(71);
                    __builder.AddComponentParameter(72, "Nombre", "triangle-alert");
                    __builder.CloseComponent();
                    __builder.AddContent(73, T["Buzones.SinCifrar"]);
                    __builder.CloseElement();
                }
                // The bounce warning needs both conditions. A mailbox without a configured inbox
                // is flagged unless it authenticates with Microsoft365, which is exempt from this
                // warning.
                if (!r.TieneBuzonConfigurado && r.Autenticacion != AutenticacionBuzon.Microsoft365)
                {
                    __builder.OpenElement(74, "li");
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(75);
                    __builder.AddComponentParameter(76, "Nombre", "inbox");
                    __builder.CloseComponent();
                    __builder.AddContent(77, T["Buzones.SinRebotes"]);
                    __builder.CloseElement();
                }
                // When there is no report, the else branch shows a "not checked" line instead, so
                // every card always carries exactly one check item.
                if (buzon.Comprobaciones is { } informe)
                {
                    __builder.OpenElement(78, "li");
                    // Critico maps to esc-peligro and Aviso maps to esc-cuidado. Any other result
                    // yields null, and Blazor omits an attribute whose value is null, so the item
                    // gets no class.
                    __builder.AddAttribute(79, "class", informe.General == ResultadoComprobacion.Critico ? "esc-peligro" : informe.General == ResultadoComprobacion.Aviso ? "esc-cuidado" : null);
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(80);
                    __builder.AddComponentParameter(81, "Nombre", "shield-check");
                    __builder.CloseComponent();
                    // The key uses the enum member's name. For example, a critical report reads
                    // Buzones.Comprobado.Critico.
                    __builder.AddContent(82, T[$"Buzones.Comprobado.{informe.General}"]);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(83, "li");
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(84);
                    __builder.AddComponentParameter(85, "Nombre", "shield-check");
                    __builder.CloseComponent();
                    __builder.AddContent(86, T["Buzones.SinComprobar"]);
                    __builder.CloseElement();
                }
                // The campaign line appears only when at least one campaign uses the mailbox. Its
                // count-dependent text comes from Plurales.Plural with the Buzones.Campanas key.
                if (buzon.Campanas > 0)
                {
                    __builder.OpenElement(87, "li");
                    __builder.OpenComponent<Galritor.UI.Componentes.Icono>(88);
                    __builder.AddComponentParameter(89, "Nombre", "send");
                    __builder.CloseComponent();
                    __builder.AddContent(90, Plurales.Plural(T, "Buzones.Campanas", buzon.Campanas));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // This counts active mailboxes, not all of them. For example, two mailboxes with only
            // one active still show the notice, while two switched-off mailboxes do not. Pro
            // licences never see it.
            if (!Licencia.EsPro && _buzones.Count(b => b.Remitente.Activo) >= 1)
            {
                __builder.OpenComponent<Galritor.Programa.Componentes.AvisoPro>(91);
                __builder.AddComponentParameter(92, "Titulo", T["Buzones.Limite.Titulo"].Value);
                __builder.AddAttribute(93, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) =>
                {
                    __builder2.AddContent(94, T["Buzones.Limite.Texto"]);
                }
                ));
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// El estado de un buzón, por orden: apagado, en pausa por la sesión de Microsoft,
    /// frenado, y si no, activo.
    /// </summary>
    private static string Estado(Remitente r)
        => !r.Activo ? "Apagado"
            : r.MotivoPausa == "sesion-microsoft" ? "Sesion"
            : r.PausadoPorFreno is not null ? "Freno" : "Activo";

    /// <summary>La pastilla del estado: éxito si está activo, neutro si está apagado y aviso en los demás casos.</summary>
    private static Tono TonoEstado(Remitente r) => Estado(r) switch
    {
        "Activo" => Tono.Bien,
        "Apagado" => Tono.Neutro,
        _ => Tono.Cuidado,
    };
}
