namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// Las bases legales de un contacto, con el valor con que quedan escritas.
/// </summary>
public static class BasesLegales
{
    /// <summary>Las bases sabidas, en el orden en que se ofrecen.</summary>
    public static readonly IReadOnlyList<string> Todas =
    [
        "consentimiento",
        "cliente",
        "interes-legitimo"
    ];
}
