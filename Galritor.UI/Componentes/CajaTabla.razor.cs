using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>La caja que envuelve una tabla: se desplaza con el teclado (<c>tabindex="0"</c>) y el lector de pantalla la anuncia como región con su <b>Etiqueta</b>.</summary>
public class CajaTabla : ComponentBase
{
    /// <summary>Lo que lleva dentro, normalmente una <b>&lt;table&gt;</b>.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Cuenta a quien maneja el teclado y el lector de pantalla qué tiene aquí.</summary>
    [Parameter, EditorRequired] public string Etiqueta { get; set; } = "";

    /// <summary>Va aparte de la suya (`sz-tabla-caja`), no en lugar de ella — un margen, por ejemplo.</summary>
    [Parameter] public string? Clase { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Clase is added next to sz-tabla-caja. A null or blank Clase adds nothing, because Une
        // drops it.
        builder.AddAttribute(1, "class", Clases.Une("sz-tabla-caja", Clase));
        // tabindex 0 lets the box take keyboard focus, so a wide table can be scrolled without a
        // mouse.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "role", "region");
        builder.AddAttribute(4, "aria-label", Etiqueta);
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}
