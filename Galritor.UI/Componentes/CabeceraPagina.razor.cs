using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Page header with two blocks: the title and optional subtitle, then the help link followed by the
/// page's own actions.
/// </summary>
public class CabeceraPagina : ComponentBase
{
    /// <summary>Debajo del título, lo que contesta la pregunta — «Tu semana, por día». Se escribe entero.</summary>
    [Parameter] public string? Subtitulo { get; set; }

    /// <summary>El artículo de la Academia para <b>AyudaAcademy</b>. Sin valor, no se dibuja la ayuda. Es la dirección hecha — quien pone la cabecera sabe qué artículo le toca.</summary>
    [Parameter] public string? AyudaUrl { get; set; }

    /// <summary>A la derecha — los botones de la página, o nada.</summary>
    [Parameter] public RenderFragment? Acciones { get; set; }

    /// <summary>El título de la página.</summary>
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "sz-cabecera-pagina");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddAttribute(4, "class", "sz-cabecera-pagina__titulo");
        builder.AddContent(5, Titulo);
        builder.CloseElement();
        if (Subtitulo != null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "sz-cabecera-pagina__subtitulo");
            builder.AddContent(8, Subtitulo);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        // This block is always rendered, even with no AyudaUrl and no Acciones.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sz-cabecera-pagina__acciones");
        // The help link goes before Acciones, so it always sits first in this block.
        if (AyudaUrl != null)
        {
            builder.OpenComponent<AyudaAcademy>(12);
            builder.AddComponentParameter(13, "Url", AyudaUrl);
            builder.CloseComponent();
        }
        builder.AddContent(14, Acciones);
        builder.CloseElement();

        builder.CloseElement();
    }
}
