using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galritor.Contratos.Licencias;

/// <summary>
/// Lo que la licencia dice de una instalación. Viaja firmado en el token de licencia.
/// </summary>
public sealed record DatosLicencia(
    [property: JsonPropertyName("ins")] Guid Instalacion,
    [property: JsonPropertyName("tipo")] TipoLicencia Tipo,
    [property: JsonPropertyName("est")] EstadoLicencia Estado,
    [property: JsonPropertyName("pc")] string? HuellaPc,
    [property: JsonPropertyName("emi")] DateTimeOffset Emitido,
    [property: JsonPropertyName("cad")] DateTimeOffset Caduca)
{
    [JsonPropertyName("v")] public int Version { get; init; } = 1;

    /// <summary>
    /// Pro solo si la licencia es Pro, su estado lo permite y no ha pasado la
    /// fecha de caducidad; en cualquier otro caso, Gratis.
    /// </summary>
    public TipoLicencia PlanEfectivo(DateTimeOffset ahora)
        => Tipo == TipoLicencia.Pro
           && Estado is EstadoLicencia.Activa or EstadoLicencia.EnGracia
           && ahora <= Caduca
               ? TipoLicencia.Pro
               : TipoLicencia.Gratis;
}
