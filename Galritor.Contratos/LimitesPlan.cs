namespace Galritor.Contratos;

/// <summary>
/// Límites de una instalación según su plan. <c>null</c> es ilimitado.
/// </summary>
public sealed record LimitesPlan(int? Buzones, int? Contactos, int? CampanasActivas, int? CorreosPorSecuencia)
{
    /// <summary>Sin licencia de pago: el plan mínimo.</summary>
    public static readonly LimitesPlan Gratis = new(Buzones: 1, Contactos: 500, CampanasActivas: 2, CorreosPorSecuencia: 7);

    /// <summary>Ilimitado en todo.</summary>
    public static readonly LimitesPlan Pro = new(
        Buzones: null, Contactos: null, CampanasActivas: null, CorreosPorSecuencia: null);

    /// <summary>Todo lo que no es Pro se queda en Gratis.</summary>
    public static LimitesPlan De(TipoLicencia tipo) => tipo == TipoLicencia.Pro ? Pro : Gratis;
}
