namespace Galritor.Core.Resultados;

/// <summary>
/// Contadores de actividad de un EnvioDestino (o de la suma de varios): cuántos se han
/// enviado, abierto, hecho clic, dado de baja, etc. Inmutable; las tasas se calculan bajo
/// demanda sobre «Enviados» (respuesta nula si no hay envíos).
/// </summary>
public sealed record Metricas(
    int Enviados,
    int Abiertos,
    int AbiertosPersonas,
    int ConClic,
    int Bajas,
    int Rebotes,
    int Respuestas)
{
    /// <summary>Métricas en cero (elemento neutro de la suma).</summary>
    public static readonly Metricas Cero = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary><see cref="AbiertosPersonas"/> sobre «Enviados» (solo aperturas reales, no
    /// proxies ni bots).</summary>
    public double? TasaApertura => Tasa(AbiertosPersonas);

    /// <summary><see cref="Abiertos"/> (reales + proxies, sin bots) sobre «Enviados».</summary>
    public double? TasaAperturaConAutomaticas => Tasa(Abiertos);

    /// <summary><see cref="ConClic"/> sobre «Enviados».</summary>
    public double? TasaClic => Tasa(ConClic);

    /// <summary>Bajas sobre «Enviados».</summary>
    public double? TasaBaja => Tasa(Bajas);

    /// <summary>Rebotes sobre «Enviados».</summary>
    public double? TasaRebote => Tasa(Rebotes);

    /// <summary>Respuestas (clasificadas o sin clasificar) sobre «Enviados».</summary>
    public double? TasaRespuesta => Tasa(Respuestas);

    /// <summary>
    /// Casting n to double before dividing keeps the fraction, since integer division would round
    /// 3/12 down to 0; here 3 of 12 gives 0.25, a ratio rather than a percentage. Zero Enviados
    /// yields null instead of NaN or infinity.
    /// </summary>
    private double? Tasa(int n) => Enviados == 0 ? null : (double)n / Enviados;
}
