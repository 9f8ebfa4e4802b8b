/*
 * Answers DNS lookups for MX, NS and address records through public resolvers without caching, and
 * reduces each outcome to a RespuestaDns value. The constructor builds one LookupClient per given
 * server, or two default ones. ConsultarAsync picks a client by index, runs the query and passes
 * the response to Interpretar. DNS errors, socket errors and query timeouts come back as
 * SinRespuesta instead of exceptions, but a cancellation requested by the caller still propagates.
 */
using System.Net;
using System.Net.Sockets;
using DnsClient;
using DnsClient.Protocol;

namespace Galritor.Core.Correo;

/// <summary>
/// Resolutor que consulta a servidores DNS publicos, uno principal y otro de reserva,
/// sin memoria caché. <paramref name="servidores"/> pone otros en su lugar (el primero, principal).
/// </summary>
public sealed class ResolutorDnsPublico(IReadOnlyList<IPEndPoint>? servidores = null) : IResolutorDns
{
    private readonly LookupClient[] _clientes = servidores is { Count: > 0 } ? [.. servidores.Select(Cliente)]
        : [Cliente(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53)), Cliente(new IPEndPoint(IPAddress.Parse("1.1.1.1"), 53))];

    private static LookupClient Cliente(IPEndPoint servidor) => new(new LookupClientOptions(servidor)
    {
        Timeout = TimeSpan.FromSeconds(4),
        Retries = 1,
        UseCache = false,
        ThrowDnsErrors = false,
        ContinueOnDnsError = false,
        ContinueOnEmptyResponse = false,
    });

    public async Task<RespuestaDns> ConsultarAsync(string dominio, TipoConsultaDns tipo, int resolutor, CancellationToken ct)
    {
        // Out-of-range indices are clamped rather than rejected: with two clients, resolutor 5
        // uses index 1 and -1 uses index 0.
        var cliente = _clientes[Math.Clamp(resolutor, 0, _clientes.Length - 1)];
        try
        {
            switch (tipo)
            {
                case TipoConsultaDns.Mx:
                {
                    var r = await cliente.QueryAsync(dominio, QueryType.MX, QueryClass.IN, ct);
                    var mx = r.Answers.MxRecords().ToList();
                    // Only when every MX record points to "." or an empty name does the domain
                    // count as explicitly refusing mail; a mix of real and null MX records goes
                    // through Interpretar.
                    if (mx.Count > 0 && mx.All(m => m.Exchange.Value is "." or ""))
                        return RespuestaDns.NoAceptaCorreo;
                    return Interpretar(r, mx.Count > 0);
                }
                case TipoConsultaDns.Ns:
                {
                    var r = await cliente.QueryAsync(dominio, QueryType.NS, QueryClass.IN, ct);
                    return Interpretar(r, r.Answers.NsRecords().Any());
                }
                default:
                {
                    var r = await cliente.QueryAsync(dominio, QueryType.A, QueryClass.IN, ct);
                    var correcto = Interpretar(r, r.Answers.ARecords().Any());
                    // The AAAA query runs only when the A lookup was inconclusive. An AAAA record
                    // upgrades the result to Registros; otherwise the A outcome is kept.
                    if (correcto is RespuestaDns.Registros or RespuestaDns.NoExiste)
                        return correcto;

                    var r6 = await cliente.QueryAsync(dominio, QueryType.AAAA, QueryClass.IN, ct);
                    return r6.Answers.AaaaRecords().Any() ? RespuestaDns.Registros : correcto;
                }
            }
        }
        catch (DnsResponseException) { return RespuestaDns.SinRespuesta; }
        catch (SocketException) { return RespuestaDns.SinRespuesta; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return RespuestaDns.SinRespuesta; }
    }

    /// <summary>
    /// NXDOMAIN and SERVFAIL are checked before HasError so they keep their own outcomes. Other
    /// errors become SinRespuesta, and a successful answer without records becomes SinRegistros.
    /// </summary>
    private static RespuestaDns Interpretar(IDnsQueryResponse r, bool hayRegistros) => r.Header.ResponseCode switch
    {
        DnsHeaderResponseCode.NotExistentDomain => RespuestaDns.NoExiste,
        DnsHeaderResponseCode.ServerFailure => RespuestaDns.FalloServidor,
        _ when r.HasError => RespuestaDns.SinRespuesta,
        _ => hayRegistros ? RespuestaDns.Registros : RespuestaDns.SinRegistros,
    };
}
