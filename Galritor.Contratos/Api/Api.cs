/*
 * Plain data records for the API: a blacklist check request by IP and domain with per-list
 * results, a send-test handle with expiry and its report covering DKIM, SPF, DMARC, encryption and
 * spam score, and a registration challenge.
 */
using System.Collections.Generic;

namespace Galritor.Contratos.Api;

public sealed record PeticionListasNegras(string Ip, string Dominio);

public sealed record ResultadoLista(string Lista, string Consultado, bool Listado, string Detalle);

public sealed record RespuestaListasNegras(IReadOnlyList<ResultadoLista> Resultados, System.DateTime Comprobado);

public sealed record RespuestaPruebaEnvio(System.Guid Id, string Direccion, string Asunto, System.DateTime Caduca);

public sealed record InformePruebaEnvio(
    EstadoPruebaEnvio Estado,
    ResultadoComprobacion Dkim, string? SelectorDkim, int? BitsClaveDkim,
    ResultadoComprobacion Spf, string? IpSalida,
    ResultadoComprobacion Dmarc,
    bool Cifrado,
    decimal? PuntuacionSpam,
    IReadOnlyList<string> Detalles);

/// <summary>
/// Reto and Dificultad are the inputs PruebaTrabajo hashes against and the leading zero bits it
/// requires.
/// </summary>
public sealed record RetoRegistro(string Reto, int Dificultad);
