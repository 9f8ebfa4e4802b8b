namespace Galritor.Textos.Paises;

/// <summary>Una región con festivos propios: su código ISO 3166-2 (<c>ES-MD</c>), que es el que se pide a la API de
/// festivos, y su nombre.</summary>
public sealed record RegionFestivos(string Codigo, string Nombre);

/// <summary>Los países de los que se pueden traer los festivos, y de cada uno sus regiones con festivos propios.</summary>
/// <remarks>Los de los países de los idiomas de la interfaz. Los nombres de las regiones van como se escriben en
/// su país.</remarks>
public static class RegionesFestivos
{
    private static readonly Dictionary<string, RegionFestivos[]> PorPais = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] =
        [
            new("ES-AN", "Andalucía"), new("ES-AR", "Aragón"), new("ES-AS", "Asturias"), new("ES-IB", "Illes Balears"),
            new("ES-CN", "Canarias"), new("ES-CB", "Cantabria"), new("ES-CL", "Castilla y León"),
            new("ES-CM", "Castilla-La Mancha"), new("ES-CT", "Cataluña"), new("ES-VC", "Comunitat Valenciana"),
            new("ES-EX", "Extremadura"), new("ES-GA", "Galicia"), new("ES-MD", "Comunidad de Madrid"),
            new("ES-MC", "Región de Murcia"), new("ES-NC", "Navarra"), new("ES-PV", "País Vasco"),
            new("ES-RI", "La Rioja"), new("ES-CE", "Ceuta"), new("ES-ML", "Melilla"),
        ],
        ["DE"] =
        [
            new("DE-BW", "Baden-Württemberg"), new("DE-BY", "Bayern"), new("DE-BE", "Berlin"), new("DE-BB", "Brandenburg"),
            new("DE-HB", "Bremen"), new("DE-HH", "Hamburg"), new("DE-HE", "Hessen"), new("DE-MV", "Mecklenburg-Vorpommern"),
            new("DE-NI", "Niedersachsen"), new("DE-NW", "Nordrhein-Westfalen"), new("DE-RP", "Rheinland-Pfalz"),
            new("DE-SL", "Saarland"), new("DE-SN", "Sachsen"), new("DE-ST", "Sachsen-Anhalt"),
            new("DE-SH", "Schleswig-Holstein"), new("DE-TH", "Thüringen"),
        ],
        ["GB"] = [new("GB-ENG", "England"), new("GB-SCT", "Scotland"), new("GB-WLS", "Wales"), new("GB-NIR", "Northern Ireland")],
        ["FR"] = [],
        ["IT"] = [],
    };

    /// <summary>Los códigos ISO 3166 de los países con festivos.</summary>
    public static IEnumerable<string> Paises => PorPais.Keys;

    /// <summary>Las regiones con festivos propios de un país; ninguna si solo tiene los nacionales, y <c>null</c>
    /// si el país no es de los que tienen festivos.</summary>
    public static IReadOnlyList<RegionFestivos>? Regiones(string? pais) =>
        pais is not null && PorPais.TryGetValue(pais, out var regiones) ? regiones : null;
}
