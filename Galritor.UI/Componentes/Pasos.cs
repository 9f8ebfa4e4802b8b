using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Galritor.Textos;

namespace Galritor.UI.Componentes;

/// <summary>
/// Los <strong>pasos</strong> de un proceso, en orden: los anteriores al actual salen como
/// hechos y el actual, marcado.
/// <para>
/// El número de cada paso se muestra tal cual; la etiqueta accesible de la lista lleva el
/// paso actual y el total («Pasos.Paso»).
/// </para>
/// </summary>
public class Pasos : ComponentBase
{
    /// <summary>Los pasos, en orden.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<string> Etiquetas { get; set; } = [];

    /// <summary>El paso actual, indexado en cero.</summary>
    [Parameter] public int Actual { get; set; }

    [Inject] private IStringLocalizer<Comun> T { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "ol");
        __builder.AddAttribute(1, "class", "sz-pasos");
        __builder.AddAttribute(2, "aria-label", T["Pasos.Paso", Actual + 1, Etiquetas.Count]);
        for (int i = 0; i < Etiquetas.Count; i++)
        {
            __builder.OpenElement(3, "li");
            __builder.AddAttribute(4, "class", i < Actual ? "hecho" : i == Actual ? "actual" : null);
            __builder.AddAttribute(5, "aria-current", i == Actual ? "step" : null);
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "sz-pasos__n");
            __builder.AddContent(8, i + 1);
            __builder.CloseElement();
            __builder.AddContent(9, Etiquetas[i]);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
