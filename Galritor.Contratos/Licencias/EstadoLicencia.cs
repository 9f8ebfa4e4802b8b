namespace Galritor.Contratos.Licencias;

/// <summary>Estado de una licencia Pro. Viaja por su nombre en el token de licencia.</summary>
public enum EstadoLicencia
{
    Activa = 0,
    /// <summary>Pago pendiente: sigue siendo Pro unos días mientras se resuelve.</summary>
    EnGracia = 1,
    Caducada = 2
}
