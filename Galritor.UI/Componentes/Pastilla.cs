using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// La unidad mínima: <strong>una etiqueta</strong>. Un estado, un tipo de archivo
/// (<c>.xlsx</c>, <c>.xml</c>), un acento.
/// <para>
/// <b>No es un botón</b> ni un enlace: se lee, no se acciona.
/// </para>
/// </summary>
public class Pastilla : ComponentBase
{
    /// <summary>Tono de la pastilla.</summary>
    [Parameter] public Tono Tono { get; set; } = Tono.Neutro;
    /// <summary>
    /// The text shown inside the pill.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        // Every tone, Neutro included, adds a modifier class, unlike Marcador, where the default
        // adds none.
        __builder.AddAttribute(1, "class", Clases.Une("sz-pastilla", "sz-pastilla--" + Clases.Sufijo(Tono)));
        __builder.AddContent(2, ChildContent);
        __builder.CloseElement();
    }
}
