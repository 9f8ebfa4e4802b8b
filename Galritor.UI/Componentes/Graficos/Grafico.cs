using System.Globalization;
using Microsoft.AspNetCore.Components;
using Galritor.Textos;

namespace Galritor.UI.Componentes.Graficos;

/// <summary>
/// Una serie numérica con nombre - una columna del gráfico de barras-.
/// <para>
/// No trae el color: trae <see cref="Serie"/>, el número de serie del que sale el color.
/// </para>
/// </summary>
public sealed record SerieGrafico(string Nombre, IReadOnlyList<double> Valores, int Serie = 1);

/// <summary>Un corte de tarta.</summary>
public sealed record SegmentoDonut(string Nombre, double Valor, int Serie = 1);

public static class Escala
{
    /// <summary>
    /// Redondea por encima un número para que el eje Y salga con marcas de número cerrado:
    /// el intervalo es 1, 2, 2,5, 5 o 10 por una potencia de diez.
    /// </summary>
    /// <param name="maximoDatos">El dato mayor de la serie.</param>
    /// <param name="divisiones">Cuántas rayas se pretende.</param>
    /// <returns>
    /// <c>(</c>la altura pintada<c>, </c>el intervalo entre rayas<c>)</c>.
    /// </returns>
    /// <example>
    /// <c>Escala.Redonda(168) → (200, 50)</c>.
    /// <c>Escala.Redonda(41,3) → (50, 10)</c>.
    /// </example>
    public static (double Alto, double Intervalo) Redonda(double maximoDatos, int divisiones = 5)
    {
        // A zero, negative or NaN maximum gives a one-unit axis, and Log10 never receives zero or
        // a negative number.
        if (maximoDatos <= 0 || double.IsNaN(maximoDatos))
        {
            return (1, 1);
        }

        var bruto = maximoDatos / divisiones;
        // Worked example for 168: 168/5 = 33.6, so orden = 10 and m = 3.36, which rounds up to 5;
        // the interval is 50 and the height is ceil(168/50)·50 = 200.
        var orden = Math.Pow(10, Math.Floor(Math.Log10(bruto)));
        var m = bruto / orden;
        var intervalo = (m <= 1 ? 1.0 : m <= 2 ? 2.0 : m <= 2.5 ? 2.5 : m <= 5 ? 5.0 : 10.0) * orden;
        return (Math.Ceiling(maximoDatos / intervalo) * intervalo, intervalo);
    }

    /// <summary>Un número para el SVG: hasta dos decimales, sin ceros de sobra y con punto
    /// decimal, sea cual sea la cultura.</summary>
    public static string N(double valor) => Math.Round(valor, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Un número para leer, en la cultura de la interfaz: entero si lo es, con un decimal si no.
    /// </summary>
    public static string Texto(double valor)
    {
        // The culture comes from the two-letter UI language. A value with a fraction gets one
        // decimal, and a whole value goes through long.
        var c = Idiomas.Cultura(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        return valor != Math.Floor(valor)
            ? Formato.Numero((decimal)valor, 1, c)
            : Formato.Numero((long)valor, c);
    }
}
