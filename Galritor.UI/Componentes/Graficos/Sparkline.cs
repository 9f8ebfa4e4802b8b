using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes.Graficos;

/// <summary>
/// <strong>Una línea pequeña</strong> con la tendencia de unos valores, del menor abajo al mayor
/// arriba. Es adorno junto a un dato que ya se lee: el lector de pantalla la salta.
/// </summary>
public class Sparkline : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<double> Valores { get; set; } = [];

    private const double Ancho = 100, Alto = 24;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var min = Valores.DefaultIfEmpty(0).Min();
        var rango = Valores.DefaultIfEmpty(0).Max() - min;
        var puntos = Valores.Select((v, i) =>
            Escala.N(Valores.Count > 1 ? i * Ancho / (Valores.Count - 1) : 0) + "," +
            Escala.N(rango > 0 ? Alto - 2 - (v - min) / rango * (Alto - 4) : Alto / 2));

        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", "sz-sparkline");
        __builder.AddAttribute(2, "viewBox", $"0 0 {Escala.N(Ancho)} {Escala.N(Alto)}");
        __builder.AddAttribute(3, "preserveAspectRatio", "none");
        __builder.AddAttribute(4, "aria-hidden", "true");
        __builder.OpenElement(5, "polyline");
        __builder.AddAttribute(6, "points", string.Join(' ', puntos));
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
