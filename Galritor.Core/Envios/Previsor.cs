namespace Galritor.Core.Envios;

using Datos;
using Datos.Modelo;
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Seguridad;
using System.Runtime.CompilerServices;
using System.Text.Json;

/// <summary>
/// Simulación día a día de los envíos pendientes de una o varias campañas: cuándo cae cada
/// mensaje, cuántos destinatarios lleva cada día y qué día termina.
///
/// <para>No guarda nada: lee las campañas y sus contactos y repite, con pasos de un día y
/// de una hora, el horario de cada campaña, los cupos de cada buzón y el tope por dominio,
/// descontando en cada envío la merma medida. La previsión es una foto del estado actual
/// y puede recalcularse libremente.</para>
/// </summary>
public sealed class Previsor
{
    /// <summary>
    /// Debajo de esto un dominio no cuenta en el tope por dominio y lo atiende el reparto
    /// normal entre buzones. También es el mínimo de envíos para medir la merma.
    /// </summary>
    public const int ContactosParaSeguirDominio = 300;

    /// <summary>
    /// Proporción de envíos que se pierden (baja o rebote) en el primer correo de una campaña
    /// a un contacto y en el resto. Valen mientras los últimos 120 días no reúnan al menos
    /// <see cref="ContactosParaSeguirDominio"/> envíos de cada clase.
    /// </summary>
    public const double MermaPrimeroPorDefecto = 0.03,
        MermaRestoPorDefecto = 0.006;

    private readonly ContextoLocal _bd;
    private readonly TimeProvider _reloj;
    private readonly IPlanActual _plan;

    //Horizonte de la simulación.
    private const int DiasMaximos = 400;

    private sealed class Grupo
    {
        public int Campana;
        public double Cuantos;
        public int Hechos;
        public DateOnly? Ultimo;
        public string Dominio = "";
    }

    private sealed class Serie
    {
        public int Campana, Prioridad, Remitente;
        public List<int> Intervalos = [];
        public List<(int Id, string Orden)> Mensajes = [];

        // Horario por día de la semana de la campaña: (envía ese día,
        // hora desde o null para el general, hora hasta o null para el general).
        public Dictionary<int, (bool Envia, int? Desde, int? Hasta)> Horario = [];
    }

    /// <summary>
    /// Una fila por suscripción activa de las campañas pedidas: en qué mensaje va
    /// (<c>Hechos</c>), cuándo fue el último y el dominio del contacto si ese dominio tiene
    /// al menos <see cref="ContactosParaSeguirDominio"/> contactos; si no, el dominio sale en blanco.
    /// <c>Ultimo</c> se devuelve como ticks UTC y se convierte a fecha local en C#, con el
    /// reloj del Previsor.
    /// </summary>
    private sealed record FilaSuscripcion(int IdCampana, string Dominio, int Hechos, long? Ultimo);

    private sealed record FilaMerma(int EsElPrimero, int Enviados, int Perdidos);

    public Previsor(ContextoLocal bd, TimeProvider reloj, IPlanActual plan)
    {
        this._bd = bd;
        this._reloj = reloj;
        this._plan = plan;
    }

    /// <summary>Previsión de una sola campaña.</summary>
    public async Task<Prevision> CalcularAsync(int idCampana, CancellationToken ct = default)
        => (await CalcularAsync([idCampana], ct))[idCampana];

    /// <summary>
    /// Previsión de todas las campañas pedidas, leyendo cada tabla una sola vez y repartiendo
    /// en memoria: los cupos de los buzones se comparten entre campañas, no se calculan campaña
    /// a campaña.
    /// </summary>
    public async Task<Dictionary<int, Prevision>> CalcularAsync(IEnumerable<int> campanas, CancellationToken ct = default)
    {
        Galritor.Core.Seguridad.ExtensionesPlan.ExigirPro(_plan, Galritor.Core.Seguridad.FuncionPro.Previsor);
        var pedidas = campanas.ToHashSet();
        var previsiones = pedidas.ToDictionary(c => c, c => new Prevision { IdCampana = c });
        foreach (var id in pedidas) previsiones[id].Aviso = await PorQueNoSePuedePreverAsync(id, ct);
        // If every requested campaign is blocked there is nothing to simulate; each one keeps its
        // reason.
        if (previsiones.Values.All(p => p.Aviso != MotivoSinPrevision.Ninguno)) return previsiones;

        var series = await LeerSeriesAsync(ct);
        if (series.Count == 0) return previsiones;
        var (mermaPrimero, mermaResto) = await MedirMermaAsync(ct);
        foreach (var m in previsiones.Values)
        {
            // Stored as a percentage with two decimals; 0.03 becomes 3.00.
            m.MermaPrimero = (decimal)Math.Round(mermaPrimero * 100, 2);
            m.MermaResto = (decimal)Math.Round(mermaResto * 100, 2);
        }
        // Groups and series cover every active campaign, not only the requested ones, so mailbox
        // and domain quotas are consumed by all of them as they are in real sending.
        var grupos = await LeerGruposAsync(series.Keys, ct);
        var huecos = (await _bd.DiasSinEnvio.AsNoTracking().Select(d => d.Fecha).ToListAsync(ct)).ToHashSet();
        var ajustes = new Ajustes(_bd);
        var general = await new Horario(_bd, ajustes).GeneralAsync(ct);
        var topeDominio = await ajustes.EnteroAsync("MaxPorDominioHora", ct);
        var buzones = await _bd.Remitentes.AsNoTracking().Where(r => r.Activo && r.PausadoPorFreno == null)
            .ToDictionaryAsync(r => r.Id, ct);
        var ahoraLocal = _reloj.GetLocalNow().DateTime;
        var hoy = DateOnly.FromDateTime(ahoraLocal);
        var enviadosHoy = await EnviadosHoyAsync(ahoraLocal, ct);

        // Lo repartido por (campaña, mensaje) y día.
        var reparto = new Dictionary<(int Campana, int Paso), SortedDictionary<DateOnly, double>>();
        var dia = hoy;
        var quedan = true;
        // It stops at the horizon or when no groups remain; groups left over mean the campaign
        // does not finish (Termina false).
        for (int vuelta = 0; vuelta < DiasMaximos && quedan; vuelta++, dia = dia.AddDays(1))
        {
            ct.ThrowIfCancellationRequested();
            // A day without sending still counts toward the 400-day horizon.
            if (huecos.Contains(dia)) continue;
            var diaSemana = HorarioCampana.Numero(dia.DayOfWeek);
            // Hoy sólo cuentan las horas que aún no han pasado.
            var horas = HorasAbiertas(series.Values, diaSemana, general)
                .Where(h => dia != hoy || h >= ahoraLocal.Hour).ToList();
            if (horas.Count == 0) continue;

            // Only today discounts what has already been sent; the value is clamped at zero so
            // going over the limit does not carry into later days.
            var cupoDia = buzones.ToDictionary(x => x.Key,
                x => Math.Max(0, x.Value.LimiteDeHoy(dia) - (dia == hoy ? enviadosHoy.GetValueOrDefault(x.Key) : 0)));
            foreach (var hora in horas)
            {
                var usadoDominio = new Dictionary<string, int>(StringComparer.Ordinal);
                // The hourly quota is recomputed every hour from what remains of the day, which
                // Asignar keeps decrementing.
                var cupoHora = buzones.ToDictionary(x => x.Key, x => Math.Min(x.Value.LimiteHorario, cupoDia[x.Key]));

                // Envía a un grupo hasta `maximo` contactos; lo que no cabe queda en `resto`.
                double Asignar(Grupo g, double maximo, out Grupo? resto)
                {
                    resto = null;
                    var serie = series[g.Campana];
                    var cabe = maximo;
                    if (g.Dominio.Length > 0)
                        cabe = Math.Min(cabe, topeDominio - usadoDominio.GetValueOrDefault(g.Dominio));
                    var cuantos = Math.Min(g.Cuantos, cabe);
                    // Below half a contact the group counts as empty; the same 0.5 threshold is
                    // used throughout the simulation.
                    if (cuantos < 0.5) return 0;

                    var clave = (g.Campana, g.Hechos);
                    if (!reparto.TryGetValue(clave, out var fechas))
                        reparto[clave] = fechas = new SortedDictionary<DateOnly, double>();
                    fechas[dia] = fechas.GetValueOrDefault(dia) + cuantos;

                    var merma = g.Hechos == 0 ? mermaPrimero : mermaResto;
                    var sobra = g.Cuantos - cuantos;
                    var (hechos, ultimo) = (g.Hechos, g.Ultimo);
                    // The group moves on to its next message with only the survivors, e.g. 1000
                    // contacts at a first-message loss of 0.03 leave 970 for message two.
                    g.Cuantos = cuantos * (1 - merma);
                    g.Hechos = hechos + 1;
                    g.Ultimo = dia;
                    if (sobra >= 0.5)
                    {
                        // What did not fit keeps the previous Hechos and Ultimo, so it stays
                        // behind and is tried again in a later hour; Compactar merges it back with
                        // its peers.
                        resto = new Grupo { Campana = g.Campana, Dominio = g.Dominio, Cuantos = sobra, Hechos = hechos, Ultimo = ultimo };
                        grupos.Add(resto);
                    }

                    // Quotas are whole numbers, so the fractional amount is rounded before being
                    // subtracted; 2.4 takes 2.
                    var enteros = (int)Math.Round(cuantos);
                    cupoHora[serie.Remitente] -= enteros;
                    cupoDia[serie.Remitente] -= enteros;
                    if (g.Dominio.Length > 0)
                        usadoDominio[g.Dominio] = usadoDominio.GetValueOrDefault(g.Dominio) + enteros;
                    return cuantos;
                }

                // Once a group has been sent to, it has Ultimo set to this day, so with a zero
                // interval its next message can go out in a later hour of the same day.
                var listos = grupos.Where(g => g.Cuantos >= 0.5
                    && LeToca(g, series[g.Campana], dia)
                    && Abierta(series[g.Campana], diaSemana, hora, general)).ToList();
                // Higher priorities are served first; the same mailbox with two priorities forms
                // two separate batches.
                foreach (var porBuzon in listos
                    .GroupBy(g => (series[g.Campana].Prioridad, series[g.Campana].Remitente))
                    .OrderByDescending(x => x.Key.Prioridad))
                {
                    var remitente = porBuzon.Key.Remitente;
                    // Inactive or paused mailboxes are not in the quotas, so their campaigns never
                    // advance and the end of the loop marks them BuzonApagado.
                    if (!cupoHora.ContainsKey(remitente)) continue;

                    // Una cola por campaña, los más atrasados primero; el cupo se reparte entre colas.
                    var colas = porBuzon.GroupBy(g => g.Campana)
                        .Select(c => c.OrderBy(g => g.Ultimo ?? DateOnly.MinValue).ToList()).ToList();
                    while (colas.Count > 0 && cupoHora[remitente] >= 1)
                    {
                        // At least one per queue, so each queue still gets a turn when there are
                        // more queues than quota; 10 of quota over 3 queues gives 3.33 each.
                        var porCola = Math.Max(1d, (double)cupoHora[remitente] / colas.Count);
                        var avanza = false;
                        foreach (var cola in colas)
                        {
                            var queda = porCola;
                            while (cola.Count > 0 && queda >= 0.5 && cupoHora[remitente] >= 1)
                            {
                                var grupo = cola[0];
                                cola.RemoveAt(0);
                                var asignado = Asignar(grupo, Math.Min(queda, cupoHora[remitente]), out var resto);
                                // A group that gets nothing leaves the queue for this hour but
                                // stays in grupos for the next ones.
                                if (asignado < 0.5) continue;
                                avanza = true;
                                queda -= asignado;
                                if (resto != null) cola.Insert(0, resto);
                            }
                        }
                        colas.RemoveAll(c => c.Count == 0);
                        // A round where nothing was assigned (for instance, all blocked by the
                        // domain cap) would repeat forever.
                        if (!avanza) break;
                    }
                }
            }

            grupos = Compactar(grupos, series);
            quedan = grupos.Count > 0;
        }

        var yaEnviados = await _bd.Envios.AsNoTracking()
            .Where(e => e.Estado == EstadoEnvio.Enviado && pedidas.Contains(e.IdCampana))
            .GroupBy(e => e.IdMensaje)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        foreach (var id in pedidas)
        {
            if (!series.TryGetValue(id, out var serie)) continue;
            var p = previsiones[id];
            for (int paso = 0; paso < serie.Mensajes.Count; paso++)
            {
                var (idMensaje, orden) = serie.Mensajes[paso];
                PrevisionMensaje pm = new() { IdMensaje = idMensaje, Orden = orden, YaEnviados = yaEnviados.GetValueOrDefault(idMensaje) };
                if (reparto.TryGetValue((id, paso), out var dias) && dias.Count > 0)
                {
                    pm.Primero = dias.First().Key;
                    pm.Ultimo = dias.Last().Key;
                    // Se acumula el reparto y sólo se redondea para mostrarlo.
                    pm.Destinatarios = (int)Math.Round(dias.Values.Sum());
                    pm.Fecha = Mediana(dias);

                    // Each day is rounded separately, so the per-day figures can differ from the
                    // total; 0.4 + 0.4 gives 0 and 0 but a total of 1.
                    foreach (var (fecha, n) in dias) { pm.PorDia[fecha] = (int)Math.Round(n); p.PorDia[fecha] = p.PorDia.GetValueOrDefault(fecha) + pm.PorDia[fecha]; }
                }
                p.Mensajes.Add(pm);
            }

            p.CorreosPendientes = p.Mensajes.Sum(m => m.Destinatarios);
            // The same people go through every message, only reduced by loss, so the largest
            // message is the number of people.
            p.PersonasPendientes = p.Mensajes.Count == 0 ? 0 : p.Mensajes.Max(m => m.Destinatarios);
            var hayGrupo = grupos.Any(g => g.Campana == id);
            p.Termina = !hayGrupo;
            // The last day of any message that received a share; null if none did.
            p.Fin = hayGrupo ? null : p.Mensajes.Where(m => m.Primero is not null).Select(m => m.Ultimo).Max();

            //El buzón de la campaña está inactivo o frenado: sin él no hay reparto.
            if (!buzones.ContainsKey(serie.Remitente)) p.Aviso = MotivoSinPrevision.BuzonApagado;
        }
        return previsiones;
    }

    /// <summary>Lo primero que le falta a una campaña para poder prever sus envíos, o nada.</summary>
    private async Task<MotivoSinPrevision> PorQueNoSePuedePreverAsync(int idCampana, CancellationToken ct)
    {
        var c = await _bd.Campanas.AsNoTracking()
            .Where(x => x.Id == idCampana)
            .Select(x => new
            {
                x.Activa,
                x.IdRemitente,
                x.PausadaPorFreno,
                Correos = _bd.Mensajes.Count(m => m.IdCampana == x.Id && m.Activo),
                Gente = _bd.Suscripciones.Count(s => s.IdCampana == x.Id && s.Activa
                    && _bd.Contactos.Any(k => k.Id == s.IdContacto && k.Estado == EstadoContacto.Activo)),
                Dias = _bd.HorariosCampana.Count(h => h.IdCampana == x.Id && h.Envia),
            })
            .FirstOrDefaultAsync(ct);
        if (c == null) return MotivoSinPrevision.NoExiste;
        if (!c.Activa) return MotivoSinPrevision.Parada;
        if (c.PausadaPorFreno.HasValue) return MotivoSinPrevision.PausadaPorFreno;
        if (!c.IdRemitente.HasValue) return MotivoSinPrevision.SinBuzon;
        if (c.Correos == 0) return MotivoSinPrevision.SinCorreos;
        if (c.Gente == 0) return MotivoSinPrevision.SinGente;
        if (c.Dias == 0) return MotivoSinPrevision.SinDias;
        return MotivoSinPrevision.Ninguno;
    }

    private static bool LeToca(Grupo g, Serie s, DateOnly dia)
    {
        // Every active message has already been sent.
        if (g.Hechos >= s.Intervalos.Count) return false;
        // Never sent: the first message is ready straight away.
        if (g.Ultimo is not { } ultimo) return true;
        // The wait is the interval of the message already sent, e.g. Hechos 2 with Intervalos [0,
        // 3, 7] waits 3 days after Ultimo.
        var espera = g.Hechos > 0 ? s.Intervalos[g.Hechos - 1] : 0;
        return ultimo.AddDays(espera) <= dia;
    }

    private static bool Abierta(Serie s, int diaSemana, int hora, HorarioGeneral general)
        => s.Horario.TryGetValue(diaSemana, out var h) && h.Envia
           && (h.Desde ?? general.Inicio) <= hora
           && hora < (h.Hasta ?? general.Fin);

    private static List<int> HorasAbiertas(IEnumerable<Serie> series, int diaSemana, HorarioGeneral general)
    {
        var horas = new SortedSet<int>();
        foreach (var s in series)
            for (int h = 0; h < 24; h++)
                if (Abierta(s, diaSemana, h, general)) horas.Add(h);
        return horas.ToList();
    }

    // Junta los grupos que han quedado iguales y quita los vacíos o terminados.
    private static List<Grupo> Compactar(List<Grupo> grupos, Dictionary<int, Serie> series)
        => grupos.Where(g => g.Cuantos >= 0.5 && g.Hechos < series[g.Campana].Intervalos.Count)
            .GroupBy(g => (g.Campana, g.Dominio, g.Hechos, g.Ultimo))
            .Select(x => new Grupo
            {
                Campana = x.Key.Campana,
                Dominio = x.Key.Dominio,
                Hechos = x.Key.Hechos,
                Ultimo = x.Key.Ultimo,
                Cuantos = x.Sum(g => g.Cuantos),
            })
            .ToList();

    // El día en que se alcanza la mitad de lo repartido.
    private static DateOnly Mediana(SortedDictionary<DateOnly, double> dias)
    {
        var total = dias.Values.Sum();
        var acumulado = 0d;
        foreach (var (fecha, n) in dias)
        {
            acumulado += n;
            // Days with 10, 30 and 60 give a total of 100: only on the third day does the running
            // sum (100) reach half.
            if (acumulado >= total / 2) return fecha;
        }
        // Only reached if floating-point rounding stops the running sum from reaching half.
        return dias.Keys.Last();
    }

    private async Task<Dictionary<int, Serie>> LeerSeriesAsync(CancellationToken ct)
    {
        var campanas = await _bd.Campanas.AsNoTracking()
            .Where(c => c.Activa && c.PausadaPorFreno == null && c.IdRemitente != null)
            .Select(c => new { c.Id, c.Prioridad, IdRemitente = c.IdRemitente.Value })
            .ToListAsync(ct);
        var series = campanas.ToDictionary(c => c.Id,
            c => new Serie { Campana = c.Id, Prioridad = c.Prioridad, Remitente = c.IdRemitente });
        if (series.Count == 0) return series;

        var ids = series.Keys.ToList();
        // The position in Mensajes is the step compared against Hechos, so this ordering must
        // match the order of sending.
        var mensajes = await _bd.Mensajes.AsNoTracking()
            .Where(m => ids.Contains(m.IdCampana) && m.Activo)
            .OrderBy(m => m.IdCampana).ThenBy(m => m.Orden).ThenBy(m => m.Id)
            .Select(m => new { m.IdCampana, m.Id, m.Orden, m.DiasDeIntervalo })
            .ToListAsync(ct);
        foreach (var m in mensajes)
        {
            series[m.IdCampana].Mensajes.Add((m.Id, m.Orden.Trim()));
            series[m.IdCampana].Intervalos.Add(m.DiasDeIntervalo);
        }

        var horarios = await _bd.HorariosCampana.AsNoTracking()
            .Where(h => ids.Contains(h.IdCampana))
            .ToListAsync(ct);
        foreach (var h in horarios)
            series[h.IdCampana].Horario[h.DiaSemana] = (h.Envia, h.HoraInicio, h.HoraFin);

        // A campaign without active messages has nothing to simulate.
        return series.Where(x => x.Value.Mensajes.Count > 0).ToDictionary(x => x.Key, x => x.Value);
    }

    private async Task<List<Grupo>> LeerGruposAsync(IEnumerable<int> campanas, CancellationToken ct)
    {
        // The ids travel as a single JSON array that json_each expands in SQL.
        var ids = JsonSerializer.Serialize(campanas);
        var filas = await _bd.Database.SqlQuery<FilaSuscripcion>($"""
            WITH Gr AS (SELECT Dominio, COUNT(*) AS N FROM Contactos WHERE Estado = 0 GROUP BY Dominio),
                 Hist AS (SELECT IdContacto, IdCampana, COUNT(*) AS Hechos, MAX(FechaEnvio) AS Ultimo
                            FROM Envios WHERE Estado = 1 GROUP BY IdContacto, IdCampana)
            SELECT S.IdCampana AS IdCampana,
                   CASE WHEN Gr.N >= {ContactosParaSeguirDominio} THEN Co.Dominio ELSE '' END AS Dominio,
                   IFNULL(H.Hechos, 0) AS Hechos, H.Ultimo AS Ultimo
              FROM Suscripciones S
              JOIN Contactos Co ON Co.Id = S.IdContacto AND Co.Estado = 0
              LEFT JOIN Gr ON Gr.Dominio = Co.Dominio
              LEFT JOIN Hist H ON H.IdContacto = S.IdContacto AND H.IdCampana = S.IdCampana
             WHERE S.Activa = 1 AND S.IdCampana IN (SELECT value FROM json_each({ids}))
               AND NOT EXISTS (SELECT 1 FROM Supresiones Su WHERE Su.EmailNorm = Co.EmailNorm)
            """).ToListAsync(ct);
        var zona = _reloj.LocalTimeZone;
        // Several timestamps fall on the same local day, so grouping happens after conversion to
        // local time.
        return filas
            .GroupBy(f => (f.IdCampana, f.Dominio, f.Hechos,
                Ultimo: f.Ultimo is { } ticks
                    ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(ticks, DateTimeKind.Utc), zona))
                    : (DateOnly?)null))
            .Select(g => new Grupo
            {
                Campana = g.Key.IdCampana,
                Dominio = g.Key.Dominio,
                Hechos = g.Key.Hechos,
                Ultimo = g.Key.Ultimo,
                Cuantos = g.Count(),
            })
            .ToList();
    }

    // Los enviados de hoy por remitente.
    private async Task<Dictionary<int, int>> EnviadosHoyAsync(DateTime ahoraLocal, CancellationToken ct)
    {
        // Kind is set to Unspecified so the conversion uses the clock's zone; a Local kind with
        // another zone would throw.
        var inicio = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(ahoraLocal.Date, DateTimeKind.Unspecified), _reloj.LocalTimeZone);
        return await _bd.Envios.AsNoTracking()
            .Where(e => e.Estado == EstadoEnvio.Enviado && e.IdRemitente != null && e.FechaEnvio >= inicio)
            .GroupBy(e => e.IdRemitente!.Value)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);
    }

    // Merma de los últimos 120 días, por primer envío y resto; con pocos datos, los valores por defecto.
    private async Task<(double Primero, double Resto)> MedirMermaAsync(CancellationToken ct)
    {
        var desde = _reloj.GetUtcNow().UtcDateTime.AddDays(-120).Ticks;
        // The row number is taken over the whole history before the 120-day filter, so "first"
        // means the first ever send to that contact in that campaign, not the first inside the
        // window.
        var filas = await _bd.Database.SqlQuery<FilaMerma>($"""
            WITH E AS (
                SELECT ROW_NUMBER() OVER (PARTITION BY IdContacto, IdCampana ORDER BY FechaEnvio, Id) AS N,
                       FechaEnvio, Rebotado, FechaBaja
                  FROM Envios WHERE Estado = 1)
            SELECT CASE WHEN N = 1 THEN 1 ELSE 0 END AS EsElPrimero, COUNT(*) AS Enviados,
                   SUM(CASE WHEN FechaBaja IS NOT NULL OR Rebotado = 1 THEN 1 ELSE 0 END) AS Perdidos
              FROM E WHERE FechaEnvio >= {desde}
             GROUP BY CASE WHEN N = 1 THEN 1 ELSE 0 END
            """).ToListAsync(ct);
        double primero = MermaPrimeroPorDefecto, resto = MermaRestoPorDefecto;
        foreach (var f in filas)
        {
            // With fewer than 300 sends the default value is kept.
            if (f.Enviados < ContactosParaSeguirDominio) continue;
            // The rate is capped at 25%, e.g. 90 lost out of 300 is 0.30 and is left at 0.25.
            var tasa = Math.Clamp((double)f.Perdidos / f.Enviados, 0, 0.25);
            if (f.EsElPrimero == 1) primero = tasa;
            else resto = tasa;
        }
        return (primero, resto);
    }
}
