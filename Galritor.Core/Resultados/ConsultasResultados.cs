/*
 * Reads delivery results from the local database as per-group counts of sends, opens, human opens,
 * clicks, unsubscribes, bounces and replies. Most readers start from the shared filtered query of
 * sent envíos, group it, count inside the database and then attach names and sort in memory. The
 * daily view uses raw SQL grouped by UTC hour and folds those hours into local days with the
 * clock's time zone. The provider, opens, clicks and call-list readers call the Pro plan check
 * before touching the database.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Resultados;

/// <summary>
/// Lecturas de resultados sobre la base local. Solo cuentan los envíos ya emitidos
/// (<c>Estado == Enviado</c>).
/// </summary>
public sealed class ConsultasResultados(ContextoLocal bd, TimeProvider reloj, Seguridad.IPlanActual plan)
{
    /// <summary>Por debajo de este número de envíos un proveedor no es comparable (varianza de muestra baja)
    /// y queda fuera de la tabla.</summary>
    public const int MinimoPorProveedor = 20;

    /// <summary>Envíos efectivos del filtro (estado Enviado + rango + campaña). Las lecturas añaden su
    /// propia proyección encima.</summary>
    private IQueryable<Envio> Enviados(FiltroResultados f)
    {
        // No tracking because these queries only read, so materialised rows are not attached to
        // the context.
        var q = bd.Envios.AsNoTracking().Where(e => e.Estado == EstadoEnvio.Enviado);
        // The range is half-open, from Desde inclusive to Hasta exclusive, and a null bound leaves
        // that side unrestricted.
        if (f.Desde is { } desde) q = q.Where(e => e.FechaEnvio >= desde);
        if (f.Hasta is { } hasta) q = q.Where(e => e.FechaEnvio < hasta);
        if (f.IdCampana is { } campana) q = q.Where(e => e.IdCampana == campana);
        return q;
    }

    public async Task<Metricas> TotalAsync(FiltroResultados f, CancellationToken ct = default)
    {
        // Grouping on a constant folds every filtered row into one group, so all seven counts come
        // from a single query; an empty set yields no group at all.
        var filas = await Enviados(f).GroupBy(_ => 1).Select(g => new
        {
            N = g.Count(),
            A = g.Count(e => e.NumAperturas > 0),
            H = g.Count(e => e.NumAperturasHumanas > 0),
            C = g.Count(e => e.NumClics > 0),
            B = g.Count(e => e.FechaBaja != null),
            R = g.Count(e => e.Rebotado),
            Re = g.Count(e => e.FechaRespuesta != null),
        }).ToListAsync(ct);

        // The list pattern matches only a result of exactly one row, so an empty filter result
        // falls through to Metricas.Cero.
        return filas is [{ } m] ? new(m.N, m.A, m.H, m.C, m.B, m.R, m.Re) : Metricas.Cero;
    }

    public async Task<List<FilaCampana>> PorCampanaAsync(FiltroResultados f, CancellationToken ct = default)
    {
        var grupos = await Enviados(f).GroupBy(e => e.IdCampana).Select(g => new
        {
            g.Key,
            N = g.Count(),
            A = g.Count(e => e.NumAperturas > 0),
            H = g.Count(e => e.NumAperturasHumanas > 0),
            C = g.Count(e => e.NumClics > 0),
            B = g.Count(e => e.FechaBaja != null),
            R = g.Count(e => e.Rebotado),
            Re = g.Count(e => e.FechaRespuesta != null),
        }).ToListAsync(ct);

        // The whole campaign table is loaded as an Id to name map; a campaign id with no row gets
        // an empty name instead of being dropped.
        var nombres = await bd.Campanas.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Nombre, ct);
        return grupos.Select(x => new FilaCampana(x.Key, nombres.GetValueOrDefault(x.Key, ""),
                new Metricas(x.N, x.A, x.H, x.C, x.B, x.R, x.Re)))
            .OrderByDescending(x => x.Metricas.Enviados).ToList();
    }

    public async Task<List<FilaMensaje>> PorMensajeAsync(FiltroResultados f, CancellationToken ct = default)
    {
        var grupos = await Enviados(f).GroupBy(e => e.IdMensaje).Select(g => new
        {
            g.Key,
            N = g.Count(),
            A = g.Count(e => e.NumAperturas > 0),
            H = g.Count(e => e.NumAperturasHumanas > 0),
            C = g.Count(e => e.NumClics > 0),
            B = g.Count(e => e.FechaBaja != null),
            R = g.Count(e => e.Rebotado),
            Re = g.Count(e => e.FechaRespuesta != null),
        }).ToListAsync(ct);

        // Solo los mensajes que han recibido algún envío en el periodo, ordenados por campaña, orden y variante.
        var ids = grupos.Select(x => x.Key).ToList();
        // The ids list is sent as a parameter to the IN filter, so only messages that appear in
        // the grouped sends are read; Asunto is taken from the version with the lowest Id.
        var mensajes = await bd.Mensajes.AsNoTracking().Where(m => ids.Contains(m.Id))
            .Select(m => new
            {
                m.Id,
                m.IdCampana,
                m.Orden,
                m.Variante,
                Asunto = m.Versiones.OrderBy(v => v.Id).Select(v => v.Asunto).FirstOrDefault(),
            })
            .ToDictionaryAsync(m => m.Id, ct);

        // Groups whose message id has no row in Mensajes are left out of the result.
        return grupos.Where(x => mensajes.ContainsKey(x.Key))
            .Select(x =>
            {
                var m = mensajes[x.Key];
                return new FilaMensaje(m.Id, m.IdCampana, m.Orden, m.Variante, m.Asunto ?? "",
                    new(x.N, x.A, x.H, x.C, x.B, x.R, x.Re));
            })
            .OrderBy(x => x.IdCampana).ThenBy(x => x.Orden).ThenBy(x => x.Variante).ToList();
    }

    /// <summary>
    /// SqlQuery maps columns by name, so these property names must match the SQL aliases below.
    /// </summary>
    private sealed record FilaHora(long Hora, int Enviados, int Aperturas, int AperturasHumanas, int Clics,
        int Bajas, int Rebotes, int Respuestas);

    /// <summary>Métricas por día local: la base agrupa por hora UTC y el proceso reparte cada hora en el día
    /// correspondiente de la zona local del reloj.</summary>
    public async Task<List<FilaDia>> PorDiaAsync(FiltroResultados f, CancellationToken ct = default)
    {
        // SQL parametrizada vía FormattableString: los valores del filtro viajan como parámetros.
        var desde = f.Desde?.Ticks ?? 0;
        // The defaults make an absent bound always pass: 0 as the lower limit and long.MaxValue as
        // the upper one.
        var hasta = f.Hasta?.Ticks ?? long.MaxValue;
        // A campaign of 0 disables the campaign condition through the "{campana} = 0 OR" clause in
        // the SQL.
        var campana = f.IdCampana ?? 0;

        // FechaEnvio is compared with Ticks, and integer division by TicksPerHour turns each send
        // into the index of its UTC hour, so a send at 10:59 and one at 10:01 share a bucket.
        var filas = await bd.Database.SqlQuery<FilaHora>($"""
            SELECT FechaEnvio / {TimeSpan.TicksPerHour} AS Hora, COUNT(*) AS Enviados,
                   SUM(NumAperturas > 0) AS Aperturas, SUM(NumAperturasHumanas > 0) AS AperturasHumanas, SUM(NumClics > 0) AS Clics,
                   SUM(FechaBaja IS NOT NULL) AS Bajas, SUM(Rebotado) AS Rebotes, SUM(FechaRespuesta IS NOT NULL) AS Respuestas
              FROM Envios
             WHERE Estado = 1 AND FechaEnvio >= {desde} AND FechaEnvio < {hasta} AND ({campana} = 0 OR IdCampana = {campana})
             GROUP BY FechaEnvio / {TimeSpan.TicksPerHour}
            """).ToListAsync(ct);

        // Each hour bucket is placed by its starting instant: with a zone at UTC+2, the bucket
        // beginning at 23:00 UTC lands on the following local day at 01:00.
        var zona = reloj.LocalTimeZone;
        return filas.GroupBy(x => DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTimeFromUtc(new DateTime(x.Hora * TimeSpan.TicksPerHour, DateTimeKind.Utc), zona)))
            .Select(g => new FilaDia(g.Key, new(
                g.Sum(x => x.Enviados), g.Sum(x => x.Aperturas), g.Sum(x => x.AperturasHumanas), g.Sum(x => x.Clics),
                g.Sum(x => x.Bajas), g.Sum(x => x.Rebotes), g.Sum(x => x.Respuestas))))
            .OrderBy(x => x.Dia).ToList();
    }

    public async Task<List<FilaProveedor>> PorProveedorAsync(FiltroResultados f, CancellationToken ct = default)
    {
        // The plan check runs before any query is built.
        plan.ExigirPro(Seguridad.FuncionPro.ResultadosAvanzados);
        // The Where after the grouping filters groups, so a domain with 19 sends is excluded and
        // one with 20 is kept.
        var filas = await Enviados(f).GroupBy(e => e.Dominio).Select(g => new
        {
            Dominio = g.Key,
            N = g.Count(),
            A = g.Count(e => e.NumAperturas > 0),
            H = g.Count(e => e.NumAperturasHumanas > 0),
            C = g.Count(e => e.NumClics > 0),
            B = g.Count(e => e.FechaBaja != null),
            R = g.Count(e => e.Rebotado),
            Re = g.Count(e => e.FechaRespuesta != null),
        }).Where(x => x.N >= MinimoPorProveedor).ToListAsync(ct);

        return filas.Select(x => new FilaProveedor(x.Dominio, new(x.N, x.A, x.H, x.C, x.B, x.R, x.Re)))
            .OrderByDescending(x => x.Metricas.Enviados).ToList();
    }

    public async Task<List<FilaApertura>> AperturasAsync(FiltroResultados f, int maximo = 1000, CancellationToken ct = default)
    {
        plan.ExigirPro(Seguridad.FuncionPro.ResultadosAvanzados);
        // Messages and campaigns are inner joins, so an open whose send lacks either row is
        // dropped, while the contact is a left join and leaves its name columns null when missing;
        // rows come newest first and stop at maximo.
        var filas = await (from a in bd.Aperturas
                           join e in Enviados(f) on a.IdEnvio equals e.Id
                           join m in bd.Mensajes on e.IdMensaje equals m.Id
                           join k in bd.Campanas on e.IdCampana equals k.Id
                           join c in bd.Contactos on e.IdContacto equals c.Id into cs
                           from c in cs.DefaultIfEmpty()
                           orderby a.Fecha descending
                           select new { a.Fecha, e.Email, c.Nombre, c.Apellidos, Campana = k.Nombre, m.Orden, a.EsProxy, a.Dispositivo })
            .Take(maximo).ToListAsync(ct);
        // A null combined name or device becomes an empty string.
        return filas.Select(x => new FilaApertura(x.Fecha, x.Email, Completo(x.Nombre, x.Apellidos) ?? "", x.Campana,
            x.Orden, x.EsProxy, x.Dispositivo ?? "")).ToList();
    }

    public async Task<List<FilaClic>> ClicsAsync(FiltroResultados f, int maximo = 1000, CancellationToken ct = default)
    {
        plan.ExigirPro(Seguridad.FuncionPro.ResultadosAvanzados);
        var filas = await (from x in bd.Clics
                           join e in Enviados(f) on x.IdEnvio equals e.Id
                           join m in bd.Mensajes on e.IdMensaje equals m.Id
                           join k in bd.Campanas on e.IdCampana equals k.Id
                           join c in bd.Contactos on e.IdContacto equals c.Id into cs
                           from c in cs.DefaultIfEmpty()
                           orderby x.Fecha descending
                           select new { x.Fecha, e.Email, c.Nombre, c.Apellidos, Campana = k.Nombre, m.Orden, x.Url })
            .Take(maximo).ToListAsync(ct);
        // The combined name is passed through as returned, so it may be null.
        return filas.Select(x => new FilaClic(x.Fecha, x.Email, Completo(x.Nombre, x.Apellidos), x.Campana, x.Orden, x.Url)).ToList();
    }

    /// <summary>
    /// A quién llamar primero: contactos activos que han clicado algún enlace o han respondido, ordenados por
    /// clics, aperturas humanas y último clic. Incluye el teléfono de la ficha del contacto.
    /// </summary>
    public async Task<List<FilaInteres>> AQuienLlamarAsync(int maximo = 100, CancellationToken ct = default)
    {
        // This reader takes no filter and looks at every contact regardless of date or campaign.
        plan.ExigirPro(Seguridad.FuncionPro.ResultadosAvanzados);
        // Aperturas is a correlated subquery summing human opens over every send of the contact,
        // without the Enviado state check the other readers use; ties on clicks fall back to that
        // sum and then to the most recent click.
        var filas = await bd.Contactos.AsNoTracking()
            .Where(c => c.Estado == EstadoContacto.Activo && (c.TotalClics > 0 || c.UltimaRespuesta != null))
            .Select(c => new
            {
                c.Id, c.Email, c.Nombre, c.Apellidos, c.Empresa, c.Telefono, c.TotalClics,
                c.UltimoClic, c.UltimaRespuesta,
                Aperturas = bd.Envios.Where(e => e.IdContacto == c.Id).Sum(e => e.NumAperturasHumanas),
            })
            .OrderByDescending(x => x.TotalClics).ThenByDescending(x => x.Aperturas)
            .ThenByDescending(x => x.UltimoClic).Take(maximo)
            .ToListAsync(ct);
        return filas.Select(x => new FilaInteres(x.Id, x.Email, Completo(x.Nombre, x.Apellidos), x.Empresa,
            x.Telefono, x.TotalClics, x.Aperturas, x.UltimoClic, x.UltimaRespuesta)).ToList();
    }

    /// <summary>
    /// The name and surname are joined by Contacto.NombreYApellidos so every row type formats them
    /// the same way.
    /// </summary>
    private static string? Completo(string? nombre, string? apellidos) =>
        Contacto.NombreYApellidos(nombre, apellidos);
}
