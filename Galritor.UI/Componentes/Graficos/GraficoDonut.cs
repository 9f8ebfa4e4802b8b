using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes.Graficos;

/// <summary>
/// <strong>Una tarta con hueco</strong>: cada segmento ocupa su parte del total, con un texto
/// en el centro y la leyenda con el valor de cada uno.
/// </summary>
public class GraficoDonut : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<SegmentoDonut> Segmentos { get; set; } = [];
    /// <summary>Lo que cuenta el gráfico, para el lector de pantalla.</summary>
    [Parameter, EditorRequired] public string TextoAlternativo { get; set; } = "";
    /// <summary>El texto del hueco: el total, por ejemplo.</summary>
    [Parameter] public string? Centro { get; set; }

    // Con este radio la circunferencia mide 100: cada segmento es su porcentaje en trazo.
    private const double Radio = 15.915;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var total = Segmentos.Sum(s => s.Valor);
        var hecho = 0.0;

        __builder.OpenElement(0, "figure");
        __builder.AddAttribute(1, "class", "sz-grafico sz-grafico--donut");
        __builder.OpenElement(2, "svg");
        __builder.AddAttribute(3, "viewBox", "0 0 42 42");
        __builder.AddAttribute(4, "role", "img");
        __builder.AddAttribute(5, "aria-label", TextoAlternativo);
        foreach (var s in Segmentos)
        {
            var parte = total > 0 ? s.Valor / total * 100 : 0;
            __builder.OpenElement(6, "circle");
            __builder.AddAttribute(7, "class", "sz-grafico__segmento sz-serie-" + s.Serie);
            __builder.AddAttribute(8, "cx", "21");
            __builder.AddAttribute(9, "cy", "21");
            __builder.AddAttribute(10, "r", Escala.N(Radio));
            __builder.AddAttribute(11, "stroke-dasharray", $"{Escala.N(parte)} {Escala.N(100 - parte)}");
            // Empieza arriba (a las doce) y sigue en el sentido de las agujas del reloj.
            __builder.AddAttribute(12, "stroke-dashoffset", Escala.N(25 - hecho));
            __builder.CloseElement();
            hecho += parte;
        }

        if (Centro is not null)
        {
            __builder.OpenElement(13, "text");
            __builder.AddAttribute(14, "class", "sz-grafico__centro");
            __builder.AddAttribute(15, "x", "21");
            __builder.AddAttribute(16, "y", "21");
            __builder.AddAttribute(17, "text-anchor", "middle");
            __builder.AddAttribute(18, "dominant-baseline", "central");
            __builder.AddContent(19, Centro);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        GraficoBarras.Leyenda(__builder, Segmentos.Select(s => ($"{s.Nombre} · {Escala.Texto(s.Valor)}", s.Serie)));
        __builder.CloseElement();
    }
}
