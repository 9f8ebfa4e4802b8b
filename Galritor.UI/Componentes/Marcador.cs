using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Un <strong>número con etiqueta</strong>, para las cabeceras.
/// </summary>
public class Marcador : ComponentBase
{
    /// <summary>La etiqueta del dato.</summary>
    [Parameter, EditorRequired] public string Etiqueta { get; set; } = "";
    /// <summary>
    /// El dato, que llega ya <strong>formateado</strong> y se muestra tal cual.
    /// </summary>
    [Parameter, EditorRequired] public string Valor { get; set; } = "";
    /// <summary>Icono antes de la etiqueta, opcional.</summary>
    [Parameter] public string? Icono { get; set; }
    /// <summary>Tono del valor.</summary>
    [Parameter] public TonoMarcador Tono { get; set; }
    /// <summary>Una línea bajo el dato y su etiqueta: «al 94 %», «según el plan».</summary>
    [Parameter] public string? Pista { get; set; }

    /// <summary>Lo que añada quien lo usa, tras el valor.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The default tone adds no modifier. Any other tone adds "sz-marcador--" plus the
        // lowercased member name, so renaming a member changes the CSS class.
        __builder.AddAttribute(1, "class", Clases.Une("sz-marcador",
            Tono == default(TonoMarcador) ? null : "sz-marcador--" + Tono.ToString().ToLowerInvariant()));
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "sz-marcador__etiqueta");
        if (Icono is not null)
        {
            __builder.OpenComponent<Icono>(4);
            __builder.AddComponentParameter(5, "Nombre", Icono);
            __builder.CloseComponent();
        }

        __builder.AddContent(6, Etiqueta);
        __builder.CloseElement();
        // This whitespace text node keeps the label and value spans apart as inline text. Without
        // it they run together.
        __builder.AddMarkupContent(7, "\n    ");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "sz-marcador__valor");
        __builder.AddContent(10, Valor);
        __builder.CloseElement();
        // A null Pista omits the span entirely. An empty string still renders an empty span.
        if (Pista is not null)
        {
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "sz-marcador__pista");
            __builder.AddContent(13, Pista);
            __builder.CloseElement();
        }

        // Extra content goes after the value and the hint, inside the same div.
        __builder.AddContent(14, ChildContent);
        __builder.CloseElement();
    }
}
