namespace Galritor.Core.Resultados;

/// <summary>Referencias del mercado para valorar los indicadores de correo que Galritor muestra en la hoja.</summary>
public static class ReferenciasMercado
{
    /// <summary>Mínimo de envíos bajo el cual NO se valora el indicador (muestra insuficiente).</summary>
    public const int MinimoEnvios = 20;

    /// <summary>Los dos umbrales del indicador, el malo y el bueno, en fracción (0-1) del total de <b>enviados</b>.</summary>
    public static (double PorDebajoDe, double PorEncimaDe) Umbrales(Indicador indicador) => indicador switch
    {
        Indicador.Apertura => (0.15, 0.35),
        Indicador.Clic => (0.01, 0.05),
        Indicador.Baja => (0.005, 0.001),
        _ => (0.02, 0.005), // rebote y error
    };

    /// <summary>¿Sube el número lo que lo hace bueno? — lo que distingue la lectura.</summary>
    public static bool MasEsMejor(Indicador indicador) => indicador is Indicador.Apertura or Indicador.Clic;

    /// <summary>La lectura del indicador en su propia muestra, o <c>null</c> si la muestra es <b>insuficiente</b> (menos de
    /// <see cref="MinimoEnvios"/> envíos, o la tasa sin calcular: una tasa sin denominador no es un cero, es un «no sé»).</summary>
    public static Valoracion? Valorar(Indicador indicador, Metricas m)
    {
        // This is checked before the rate. With fewer than 20 sends the result is null even when a
        // rate exists.
        if (m.Enviados < MinimoEnvios)
            return null;
        var tasa = indicador switch
        {
            Indicador.Apertura => m.TasaAperturaConAutomaticas,
            Indicador.Clic => m.TasaClic,
            Indicador.Baja => m.TasaBaja,
            _ => m.TasaRebote,
        };
        // A missing rate also gives null, never Mal, Normal or Bien.
        return tasa is null ? null : Valorar(indicador, tasa.Value);
    }

    /// <summary>La lectura de una <paramref name="tasa"/> en fracción (0-1): peor que el umbral malo es <see cref="Valoracion.Mal"/>,
    /// entre los dos es <see cref="Valoracion.Normal"/> y mejor que el bueno, <see cref="Valoracion.Bien"/>.</summary>
    public static Valoracion Valorar(Indicador indicador, double tasa)
    {
        // When less is better, malo is the larger threshold. For Baja, 0.006 is Mal, 0.003 is
        // Normal and 0.0005 is Bien.
        var (malo, bueno) = Umbrales(indicador);
        // Values exactly on a threshold are Normal. An opening rate of exactly 0.15 or 0.35 reads
        // as Normal.
        if (MasEsMejor(indicador))
            return tasa < malo ? Valoracion.Mal : tasa > bueno ? Valoracion.Bien : Valoracion.Normal;
        return tasa > malo ? Valoracion.Mal : tasa < bueno ? Valoracion.Bien : Valoracion.Normal;
    }
}
