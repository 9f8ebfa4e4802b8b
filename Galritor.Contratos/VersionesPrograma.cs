namespace Galritor.Contratos;

/// <summary>
/// Comparación de versiones del programa.
/// </summary>
/// <remarks>
/// Las versiones son <c>MAYOR.MENOR.PARCHE</c>, con un sufijo preliminar
/// opcional tras un guion.
/// </remarks>
public static class VersionesPrograma
{
    /// <summary>Compara de la más antigua a la más nueva.</summary>
    public static readonly IComparer<string?> Comparador = Comparer<string?>.Create(Comparar);

    /// <summary>Primero el número; a igual número, la preliminar va antes que la publicada.</summary>
    public static int Comparar(string? a, string? b)
    {
        (Version mayorMenorParche, string? preliminar) = Analizar(a);
        (Version mayorMenorParche2, string? preliminar2) = Analizar(b);

        int porNumero = mayorMenorParche.CompareTo(mayorMenorParche2);

        if (porNumero != 0)
            return porNumero;

        // 1.1.0-beta va antes que 1.1.0.
        if (preliminar is null || preliminar2 is null)
            return preliminar is null ? preliminar2 is null ? 0 : 1 : -1;

        return string.CompareOrdinal(preliminar, preliminar2);
    }

    /// <summary>
    /// <c>desde ≤ versión ≤ hasta</c>, con la mitad que falte abierta.
    /// </summary>
    public static bool Entre(string? version, string? desde, string? hasta)
        => (string.IsNullOrWhiteSpace(desde) || Comparar(version, desde) >= 0)
           && (string.IsNullOrWhiteSpace(hasta) || Comparar(version, hasta) <= 0);

    /// <summary>
    /// Al menos <c>MAYOR.MENOR.PARCHE</c>; si lleva guion, el sufijo no puede ir vacío.
    /// </summary>
    public static bool EsValida(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return false;

        int i = version.IndexOf('-', StringComparison.Ordinal);

        return Version.TryParse(i < 0 ? version : version[..i], out Version? numero)
               && numero.Build >= 0 && (i < 0 || i < version.Length - 1);
    }

    internal static (Version Numero, string? Preliminar) Analizar(string? v)
    {
        int i = (v ?? "").IndexOf('-', StringComparison.Ordinal);

        string numero = i < 0 ? v ?? "" : v![..i];

        return (Version.TryParse(numero, out Version? version) ? version : new Version(0, 0),
                i < 0 ? null : v![(i + 1)..]);
    }
}
