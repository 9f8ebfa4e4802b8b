/*
 * Renders the page at /no-encontrada: a div holding an EstadoVacio component with localized title
 * and text, whose Acciones slot holds a single Boton labelled from the C localizer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa;
using Galritor.Textos;

namespace Galritor.Programa.Paginas;

[Route("/no-encontrada")]
public class PaginaNoEncontrada : ComponentBase
{
    /// <summary>
    /// Both localizers are injected before the first render; C supplies the button label, T the
    /// title and text.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals the renderer uses to diff renders by position; keep them
    /// increasing when adding frames.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "esc-pagina");
        __builder.OpenComponent<Galritor.UI.Componentes.EstadoVacio>(2);
        __builder.AddComponentParameter(3, "Nivel", 1);
        __builder.AddComponentParameter(4, "Icono", "search");
        __builder.AddComponentParameter(5, "Titulo", T["NoEncontrada.Titulo"].Value);
        __builder.AddComponentParameter(6, "Texto", T["NoEncontrada.Texto"].Value);
        // Acciones is a RenderFragment, so the Boton is built only when EstadoVacio renders it.
        __builder.AddAttribute(7, "Acciones", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Galritor.UI.Componentes.Boton>(8);
            __builder2.AddComponentParameter(9, "Href", "");
            __builder2.AddComponentParameter(10, "Icono", "house");
            __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // The localized text is added as content, not markup, so it is HTML-encoded.
                __builder3.AddContent(12, C["Seccion.Inicio"]);
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
