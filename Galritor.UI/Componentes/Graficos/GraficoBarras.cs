using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes.Graficos;

/// <summary>
/// <strong>Barras agrupadas</strong>: en cada categoría, una barra por serie, sobre un eje Y de
/// números redondos (<see cref="Escala.Redonda"/>), con la leyenda de las series debajo.
/// </summary>
public class GraficoBarras : ComponentBase
{
    /// <summary>Las etiquetas del eje X; cada serie trae un valor por categoría.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<string> Categorias { get; set; } = [];
    [Parameter, EditorRequired] public IReadOnlyList<SerieGrafico> Series { get; set; } = [];
    /// <summary>Lo que cuenta el gráfico, para el lector de pantalla.</summary>
    [Parameter, EditorRequired] public string TextoAlternativo { get; set; } = "";
    [Parameter] public double Ancho { get; set; } = 640;
    [Parameter] public double Alto { get; set; } = 200;
    /// <summary>Se rotula una categoría de cada tantas, para que las etiquetas no se pisen.</summary>
    [Parameter] public int EtiquetaCada { get; set; } = 1;

    // A la izquierda van los números del eje; abajo, las categorías.
    private const double Izquierda = 40, Abajo = 20, Arriba = 8;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var (tope, intervalo) = Escala.Redonda(Series.SelectMany(s => s.Valores).DefaultIfEmpty(0).Max());
        var alto = Alto - Abajo - Arriba;
        var hueco = (Ancho - Izquierda) / Math.Max(1, Categorias.Count);
        var barra = hueco * 0.8 / Math.Max(1, Series.Count);
        double Y(double v) => Arriba + alto - v / tope * alto;

        __builder.OpenElement(0, "figure");
        __builder.AddAttribute(1, "class", "sz-grafico");
        __builder.OpenElement(2, "svg");
        __builder.AddAttribute(3, "viewBox", $"0 0 {Escala.N(Ancho)} {Escala.N(Alto)}");
        __builder.AddAttribute(4, "role", "img");
        __builder.AddAttribute(5, "aria-label", TextoAlternativo);
        for (int k = 0; k <= (int)Math.Round(tope / intervalo); k++)
        {
            var y = Escala.N(Y(k * intervalo));
            __builder.OpenElement(6, "line");
            __builder.AddAttribute(7, "class", "sz-grafico__rejilla");
            __builder.AddAttribute(8, "x1", Escala.N(Izquierda));
            __builder.AddAttribute(9, "x2", Escala.N(Ancho));
            __builder.AddAttribute(10, "y1", y);
            __builder.AddAttribute(11, "y2", y);
            __builder.CloseElement();
            __builder.OpenElement(12, "text");
            __builder.AddAttribute(13, "class", "sz-grafico__eje");
            __builder.AddAttribute(14, "x", Escala.N(Izquierda - 4));
            __builder.AddAttribute(15, "y", y);
            __builder.AddAttribute(16, "text-anchor", "end");
            __builder.AddContent(17, Escala.Texto(k * intervalo));
            __builder.CloseElement();
        }

        for (int i = 0; i < Categorias.Count; i++)
        {
            for (int s = 0; s < Series.Count; s++)
            {
                var valor = i < Series[s].Valores.Count ? Series[s].Valores[i] : 0;
                __builder.OpenElement(18, "rect");
                __builder.AddAttribute(19, "class", "sz-grafico__barra sz-serie-" + Series[s].Serie);
                __builder.AddAttribute(20, "x", Escala.N(Izquierda + i * hueco + hueco * 0.1 + s * barra));
                __builder.AddAttribute(21, "y", Escala.N(Y(valor)));
                __builder.AddAttribute(22, "width", Escala.N(barra));
                __builder.AddAttribute(23, "height", Escala.N(valor / tope * alto));
                __builder.OpenElement(24, "title");
                __builder.AddContent(25, $"{Categorias[i]} · {Series[s].Nombre}: {Escala.Texto(valor)}");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            if (i % Math.Max(1, EtiquetaCada) == 0)
            {
                __builder.OpenElement(26, "text");
                __builder.AddAttribute(27, "class", "sz-grafico__eje");
                __builder.AddAttribute(28, "x", Escala.N(Izquierda + (i + 0.5) * hueco));
                __builder.AddAttribute(29, "y", Escala.N(Alto - 4));
                __builder.AddAttribute(30, "text-anchor", "middle");
                __builder.AddContent(31, Categorias[i]);
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
        Leyenda(__builder, Series.Select(s => (s.Nombre, s.Serie)));
        __builder.CloseElement();
    }

    /// <summary>La leyenda bajo un gráfico: el nombre de cada serie junto a su color.</summary>
    internal static void Leyenda(RenderTreeBuilder __builder, IEnumerable<(string Nombre, int Serie)> series)
    {
        __builder.OpenElement(40, "figcaption");
        __builder.AddAttribute(41, "class", "sz-grafico__leyenda");
        foreach (var (nombre, serie) in series)
        {
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "sz-serie-" + serie);
            __builder.AddContent(44, nombre);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
