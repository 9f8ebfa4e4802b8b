namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// De los campos propios, los que son una respuesta de Sí o No: qué valores cuentan como «sí».
/// </summary>
public static class CamposPropios
{
    /// <summary>Si el valor es una respuesta de Sí; el valor nulo no lo es.</summary>
    public static bool EsSi(string? valor) => valor is not null && Si.Contains(valor.Trim());

    /// <summary>
    /// Matched ignoring case, after EsSi trims the value, so " YES " and "Sí" both count as yes.
    /// </summary>
    private static readonly HashSet<string> Si = new(StringComparer.OrdinalIgnoreCase)
    {
        "1", "x", "true", "sí", "si", "yes", "y", "oui", "sì", "ja"
    };
}
