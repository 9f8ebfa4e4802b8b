using Galritor.Contratos;

namespace Galritor.Core.Seguridad;

/// <summary>El plan <b>en vigor</b>.</summary>
public interface IPlanActual
{
    /// <summary>El tipo de licencia en vigor.</summary>
    TipoLicencia Tipo { get; }

    /// <summary>Los límites de ese plan.</summary>
    LimitesPlan Limites => LimitesPlan.De(Tipo);

    /// <summary>¿Sin límite en nada?</summary>
    bool EsPro => Tipo == TipoLicencia.Pro;
}

/// <summary>El plan de este proceso, con un tipo fijo que puede cambiarse.</summary>
public sealed class PlanFijo(TipoLicencia tipo = TipoLicencia.Gratis) : IPlanActual
{
    /// <inheritdoc/>
    public TipoLicencia Tipo { get; set; } = tipo;
}

/// <summary>Lo que lanza una función PRO invocada sin licencia.</summary>
public sealed class SoloProException(FuncionPro funcion) : InvalidOperationException
{
    /// <summary>La función que lo lanzó.</summary>
    public FuncionPro Funcion { get; } = funcion;
}

/// <summary>Los ganchos de las funciones PRO.</summary>
public static class ExtensionesPlan
{
    /// <summary>Exigir PRO para entrar: lanza <see cref="SoloProException"/> si no hay licencia PRO.</summary>
    public static void ExigirPro(this IPlanActual plan, FuncionPro funcion)
    {
        if (!plan.EsPro)
            throw new SoloProException(funcion);
    }
}
