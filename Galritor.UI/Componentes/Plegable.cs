using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// <strong>Una sección que se pliega</strong>: un <c>details</c> con su título y, si la lleva, una
/// etiqueta al lado («PRO»). Se abre y se cierra sin ir al servidor.
/// </summary>
public class Plegable : ComponentBase
{
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";
    /// <summary>La pastilla junto al título, si la hay.</summary>
    [Parameter] public string? Etiqueta { get; set; }
    /// <summary>Si empieza abierta.</summary>
    [Parameter] public bool Abierto { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "details");
        __builder.AddAttribute(1, "class", "sz-plegable");
        __builder.AddAttribute(2, "open", Abierto);
        __builder.OpenElement(3, "summary");
        __builder.AddContent(4, Titulo);
        if (Etiqueta is not null)
        {
            __builder.OpenComponent<Pastilla>(5);
            __builder.AddComponentParameter(6, "Tono", Tono.Acento);
            __builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b => b.AddContent(8, Etiqueta)));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "sz-plegable__cuerpo");
        __builder.AddContent(11, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
