using System.Collections.Concurrent;
using System.Globalization;

using Galritor.Textos.Paises;

namespace Galritor.Programa.Servicios;

/// <summary>Un país para el selector: su <b>código</b> ISO de dos letras y su nombre dicho en el idioma de la interfaz.</summary>
/// <remarks>El código se guarda; el nombre cambia con el idioma.</remarks>
public sealed record Pais(string Codigo, string Nombre);

/// <summary>
/// El catálogo de países dicho en el idioma de la <b>interfaz</b>, para los selectores de país.
/// </summary>
/// <remarks>
/// <para>
/// Los códigos y sus nombres vienen de <see cref="NombresPaises"/>.
/// </para>
/// <para>
/// Se ordena por el nombre en su idioma, con la colación de ese mismo idioma: «Österreich» va con la O,
/// no al final. La lista se guarda una vez por idioma.
/// </para>
/// </remarks>
public static class Paises
{
    /// <summary>
    /// Keyed by the UI culture name, so each language builds and sorts its list once and never
    /// reuses another language's order.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<Pais>> PorIdioma = new();

    /// <summary>Todos los países, ordenados por su nombre en el idioma de la interfaz.</summary>
    public static IReadOnlyList<Pais> Todos() => PorIdioma.GetOrAdd(CultureInfo.CurrentUICulture.Name, _ =>
        NombresPaises.Codigos.Select(c => new Pais(c, NombresPaises.Nombre(c)))
                     .OrderBy(p => p.Nombre, StringComparer.Create(CultureInfo.CurrentUICulture, CompareOptions.IgnoreNonSpace))
                     .ToList());

    /// <summary>
    /// El país de la región de Windows, si está en el catálogo; si no, nada.
    /// </summary>
    public static string? DeWindows()
    {
        try
        {
            string codigo = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            return Todos().Any(p => p.Codigo == codigo) ? codigo : null;
        }
        catch (ArgumentException)
        {
            // Una región rara que el runtime no reconoce: mejor no decir nada.
            return null;
        }
    }
}
