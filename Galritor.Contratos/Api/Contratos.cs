/*
 * Immutable positional records that carry the data of registration, licence-status and activation
 * exchanges, with licence type and state taken from the Licencias namespace.
 */
using Galritor.Contratos.Licencias;

namespace Galritor.Contratos.Api;

/// <summary>
/// Record equality compares all seven values, secrets included.
/// </summary>
public sealed record RespuestaRegistro(
    Guid Instalacion,
    string Secreto,
    string PrefijoTokens,
    string ClaveFirma,
    string UrlSeguimiento,
    string TokenLicencia,
    string CodigoLicencia);

public sealed record PeticionEstadoLicencia(
    string Version,
    string Windows,
    string HuellaPc);

/// <param name="CodigoLicencia"><see langword="null"/> cuando no hay código que enseñar.</param>
public sealed record RespuestaEstadoLicencia(
    string TokenLicencia,
    TipoLicencia Tipo,
    EstadoLicencia Estado,
    string? CodigoLicencia,
    DateTime? ProximoCobro,
    string VersionMinima,
    string UltimaVersion,
    int Avisos);

/// <summary>
/// Traspasar defaults to false unless a caller passes it.
/// </summary>
public sealed record PeticionActivar(string Codigo, bool Traspasar = false);
