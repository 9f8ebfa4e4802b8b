/*
 * Renders the page for adding a sender mailbox in a narrow column: a header with localized title,
 * subtitle and a help link, followed by the creation wizard. When the wizard reports a save, the
 * id it passes is used to open that new mailbox's checks page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Componentes.Buzones;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Paginas.Buzones;

/// <summary>
/// <c>/quien-envia/nuevo</c>: alta del buzón. Es una página entera, pero reducida —una
/// columna estrecha—.
///
/// Al guardarse va a las comprobaciones del buzón nuevo.
/// </summary>
[Route("/quien-envia/nuevo")]
public class PaginaNuevoBuzon : ComponentBase
{
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = null!;
    [Inject] private NavigationManager Navegacion { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "esc-pagina esc-pagina--estrecha");
        __builder.OpenComponent<Galritor.UI.Componentes.CabeceraPagina>(2);
        __builder.AddComponentParameter(3, "Titulo", T["Buzon.Nuevo.Titulo"].Value);
        __builder.AddComponentParameter(4, "Subtitulo", T["Buzon.Nuevo.Subtitulo"].Value);
        // The help link is built from Preferencias.Idioma, so it follows the language the user has
        // chosen.
        __builder.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "buzon"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\r\n    ");
        __builder.OpenComponent<AsistenteNuevoBuzon>(7);
        __builder.AddComponentParameter(8, "OnGuardado", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, id =>
        {
            // The id comes from the wizard. For example, id 7 opens quien-envia/7/comprobaciones,
            // relative to the base URI because the path has no leading slash. The page is not
            // force-reloaded, and a history entry is added rather than replacing the current one.
            Navegacion.NavigateTo($"quien-envia/{id}/comprobaciones", false, false);
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
