using System.Collections.Concurrent;

namespace Galritor.Core.Correo;

/// <summary>
/// Decide si un dominio puede recibir correo, a partir de sus registros DNS.
///
/// Un fallo de red o una consulta sin respuesta se devuelve como <see cref="EstadoDominio.Desconocido"/>
/// y NUNCA como "no existe": confundir las dos cosas acabaría descartando buzones válidos por un corte
/// puntual de conectividad.
///
/// La comprobación se hace por dominio y se guarda en caché, con caducidad, para no repetir la consulta
/// por cada cliente de un mismo proveedor.
/// </summary>
public sealed class ComprobadorDominio
{
    /// <summary>Dominios que se comprueban a la vez, por defecto.</summary>
    public const int ALaVez = 8;

    /// <summary>Vigencia de un resultado guardado en caché.</summary>
    public static readonly TimeSpan Caducidad = TimeSpan.FromHours(12);

    private readonly IResolutorDns _dns;
    private readonly System.TimeProvider _reloj;

    /// <summary>
    /// Resultados por dominio normalizado, con el momento en que se obtuvieron. Un proveedor de correo
    /// concentra a muchos clientes en un puñado de dominios, así que cachear por dominio reduce mucho
    /// las consultas.
    /// </summary>
    private readonly ConcurrentDictionary<string, (EstadoDominio Estado, DateTimeOffset Cuando)> _cache;

    public ComprobadorDominio(IResolutorDns dns, System.TimeProvider reloj)
    {
        _dns = dns;
        _reloj = reloj;
        _cache = new ConcurrentDictionary<string, (EstadoDominio, DateTimeOffset)>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Estado de un dominio. El dominio se normaliza antes de consultar: se pasa a minúsculas y un punto
    /// final sobrante no cuenta como dominio distinto. Lo que no parece un dominio da
    /// <see cref="EstadoDominio.Desconocido"/>.
    /// </summary>
    public async Task<EstadoDominio> ComprobarAsync(string dominio, CancellationToken ct = default)
    {
        var normalizado = Normalizar(dominio);
        if (normalizado is null) return EstadoDominio.Desconocido;

        if (_cache.TryGetValue(normalizado, out var hit)
            && _reloj.GetUtcNow() - hit.Cuando < Caducidad)
        {
            return hit.Estado;
        }

        var mx1 = _dns.ConsultarAsync(normalizado, TipoConsultaDns.Mx, 0, ct);
        var mx2 = _dns.ConsultarAsync(normalizado, TipoConsultaDns.Mx, 1, ct);
        var ns = _dns.ConsultarAsync(normalizado, TipoConsultaDns.Ns, 0, ct);
        var ip = _dns.ConsultarAsync(normalizado, TipoConsultaDns.Ip, 0, ct);

        await Task.WhenAll(mx1, mx2, ns, ip);
        var estado = Decidir(mx1.Result, mx2.Result, ns.Result, ip.Result);
        _cache[normalizado] = (estado, _reloj.GetUtcNow());
        return estado;
    }

    /// <summary>El dominio de un correo concreto. Es el dato que se guarda por cada cliente.</summary>
    public Task<EstadoDominio> ComprobarCorreoAsync(string? email, CancellationToken ct = default)
        => ComprobarAsync(ValidadorEmail.DominioDe(email), ct);

    /// <summary>
    /// Comprueba varios dominios a la vez. Devuelve el estado por dominio normalizado.
    ///
    /// <paramref name="progreso"/> avisa con el nº de dominios distintos YA atendidos (no con el nº de
    /// consultas lanzadas), de modo que el contador termina en el número de dominios distintos.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, EstadoDominio>> ComprobarVariosAsync(
        IEnumerable<string> dominios,
        IProgress<int>? progreso = null,
        int aLaVez = ALaVez,
        CancellationToken ct = default)
    {
        var distintos = dominios.Select(Normalizar).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        var resultado = new ConcurrentDictionary<string, EstadoDominio>(StringComparer.Ordinal);
        var hechos = 0;

        await Parallel.ForEachAsync(distintos,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, aLaVez), CancellationToken = ct },
            async (d, c) =>
            {
                resultado[d] = await ComprobarAsync(d, c);
                progreso?.Report(Interlocked.Increment(ref hechos));
            });

        return resultado;
    }

    /// <summary>
    /// Decisión pura a partir de las cuatro consultas. Se separa de <see cref="ComprobarAsync"/> para
    /// poder probar la regla sin red, con un resolutor falso, y para que cambiar el criterio sea tocar
    /// un solo sitio.
    ///
    /// El orden importa:
    ///  1. Un MX que responde basta para darlo por contactable.
    ///  2. Un MX nulo declara que el dominio no acepta correo.
    ///  3. Sin MX, una dirección IP que responde también permite la entrega.
    ///  4. Después se distingue entre dominio inexistente, falta de respuesta y falta de correo.
    /// </summary>
    public static EstadoDominio Decidir(RespuestaDns mx1, RespuestaDns mx2, RespuestaDns ns, RespuestaDns ip)
    {
        // Un buzón que acepta correo es concluyente.
        if (mx1 == RespuestaDns.Registros || mx2 == RespuestaDns.Registros)
            return EstadoDominio.Contactable;

        // El dominio dice de forma clara que no acepta correo (MX nulo, RFC 7505).
        if (mx1 == RespuestaDns.NoAceptaCorreo || mx2 == RespuestaDns.NoAceptaCorreo)
            return EstadoDominio.SinCorreo;

        // Sin MX, el correo puede entregarse directamente a la dirección del dominio.
        if (ip == RespuestaDns.Registros)
            return EstadoDominio.Contactable;

        var dns = new[] { mx1, mx2, ns, ip };

        // Recurso que no existe (NXDOMAIN) en cualquiera de las consultas.
        if (dns.Contains(RespuestaDns.NoExiste))
            return EstadoDominio.NoExiste;

        // La dirección no ha respondido: no se puede concluir nada.
        if (ip == RespuestaDns.SinRespuesta) return EstadoDominio.Desconocido;

        // El dominio está delegado pero no tiene ni MX ni dirección: no recibe correo.
        if (ns == RespuestaDns.Registros
            && (mx1 is not (RespuestaDns.SinRespuesta or RespuestaDns.FalloServidor)
                || mx2 is not (RespuestaDns.SinRespuesta or RespuestaDns.FalloServidor)))
            return EstadoDominio.SinCorreo;

        if (dns.Contains(RespuestaDns.SinRespuesta))
            return EstadoDominio.Desconocido;

        if (dns.Contains(RespuestaDns.FalloServidor))
            return EstadoDominio.Desconocido;

        return EstadoDominio.SinCorreo;
    }

    /// <summary>Explicación legible de cada estado, tomada de los textos de la interfaz.</summary>
    public static string Explicacion(EstadoDominio estado) => TextosCore.Interfaz("Dominio.Estado." + estado);

    /// <summary>
    /// Normaliza para usarlo como clave de caché y antes de preguntar al DNS. Devuelve null si no
    /// parece un dominio.
    /// </summary>
    private static string? Normalizar(string? dominio)
    {
        var d = (dominio ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        return d.Length < 4 || !d.Contains('.', StringComparison.Ordinal) ? null : d;
    }
}
