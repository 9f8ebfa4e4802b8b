namespace Galritor.Core.Comprobaciones;

/// <summary>Cada prueba del remitente; en minúsculas, el prefijo de las claves de sus hallazgos.</summary>
public enum TipoComprobacion
{
    Cifrado,
    Spf,
    Dkim,
    Dmarc,
    Mx,
    Ptr,
    MtaSts,
    Bimi,
    ReputacionIp,
    ReputacionDominio,
}
