using System.Globalization;

namespace Galritor.Textos.Paises;

/// <summary>Los países por su código ISO 3166 de dos letras (<c>ES</c>, <c>DE</c>), y su nombre dicho en el idioma de
/// la interfaz.</summary>
/// <remarks>Códigos y nombres salen de los datos de culturas del runtime (ICU), no de una tabla propia.</remarks>
public static class NombresPaises
{
    /// <summary>Los códigos de los países de las culturas que conoce el sistema, en orden alfabético. Se quedan
    /// fuera los reservados que no son países (<c>EA</c> Ceuta y Melilla, <c>IC</c> Canarias, <c>DG</c> Diego
    /// García).</summary>
    public static readonly IReadOnlyList<string> Codigos = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(c => new RegionInfo(c.Name).TwoLetterISORegionName)
        .Where(c => c.Length == 2 && c.All(char.IsAsciiLetterUpper) && c is not ("EA" or "IC" or "DG"))
        .Distinct()
        .Order(StringComparer.Ordinal)
        .ToList();

    /// <summary>El nombre del país en el idioma de <see cref="CultureInfo.CurrentUICulture"/>: <c>Alemania</c>,
    /// <c>Germany</c>, <c>Allemagne</c>.</summary>
    /// <remarks><see cref="RegionInfo.DisplayName"/> lo da en el idioma del sistema, no en el de la interfaz; el
    /// nombre de una cultura sí sigue a la interfaz (<c>español (Alemania)</c>), y de ahí se saca el del país.</remarks>
    public static string Nombre(string codigo)
    {
        var lengua = Idiomas.Normalizar(CultureInfo.CurrentUICulture.Name) ?? Idiomas.Castellano;
        var nombre = CultureInfo.GetCultureInfo(lengua + "-" + codigo).DisplayName;
        var delante = CultureInfo.GetCultureInfo(lengua).DisplayName + " (";

        return nombre.StartsWith(delante, StringComparison.Ordinal) && nombre.EndsWith(')')
            ? nombre[delante.Length..^1]
            : new RegionInfo(codigo).DisplayName;
    }
}
