using System.Globalization;

namespace Galritor.Textos;

/// <summary>Formatea números y fechas al estilo del idioma de <see cref="CultureInfo"/></summary>
/// <remarks>No son <c>ToString()</c> sueltos: algunas culturas separan los miles o el símbolo de porcentaje con
/// un espacio fino (U+202F); aquí se cambia por un espacio irrompible (U+00A0), para que ningún sitio donde se
/// muestre lo separe en dos.</remarks>
public static class Formato
{
    private const char EspacioFino = '\u202F';

    private const char EspacioIrrompible = '\u00A0';

    /// <summary>Un número entero con su separador de miles: <c>8,650</c>, <c>1.284</c>, <c>8 650</c></summary>
    public static string Numero(long valor, CultureInfo cultura)
    {
        return Arreglar(valor.ToString("N0", cultura));
    }

    /// <summary>Un número con decimales: <c>3.25</c></summary>
    public static string Numero(decimal valor, int decimales, CultureInfo cultura)
    {
        return Arreglar(valor.ToString($"N{decimales}", cultura));
    }

    /// <summary>Una proporción en porcentaje: <c>12.4%</c>, <c>12,4 %</c>; el espacio, irrompible.</summary>
    public static string Porcentaje(double proporcion, CultureInfo cultura, int decimales = 1)
    {
        // Arreglar only handles U+202F. Some cultures put an ordinary space before the sign (for
        // example "12,4 %"), so U+0020 is also made non-breaking. Every space in the result
        // therefore ends up as U+00A0.
        return Arreglar(proporcion.ToString($"P{decimales}", cultura)).Replace(' ', EspacioIrrompible);
    }

    /// <summary>Una fecha suelta, en su forma larga del idioma: <c>1 de julio de 2025</c>, <c>12 octobre 2025</c>.</summary>
    public static string FechaLarga(DateOnly fecha, CultureInfo cultura)
    {
        // In the Spanish pattern the backslashes keep "de" literal, because an unescaped "d" would
        // print the day number.
        var formato = cultura.TwoLetterISOLanguageName switch
        {
            "es" => @"d \d\e MMMM \d\e yyyy",
            "de" => "d. MMMM yyyy",
            _ => "d MMMM yyyy",
        };
        return fecha.ToString(formato, cultura);
    }

    /// <summary>Cambia el espacio fino (U+202F) que el runtime pone en ciertos formatos por un espacio
    /// irrompible (U+00A0).</summary>
    public static string Arreglar(string texto)
    {
        return texto.Replace(EspacioFino, EspacioIrrompible);
    }
}
