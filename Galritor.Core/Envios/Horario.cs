using Microsoft.EntityFrameworkCore;

using Galritor.Core.Buzones;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Envios;

/// <summary>El horario <i>general</i> de envío, en horas del día: desde <c>Inicio</c>
/// hasta antes de <c>Fin</c>. Se usa cuando el horario de una campaña no fija sus horas.</summary>
public sealed record HorarioGeneral(int Inicio, int Fin);

/// <summary>
/// Decide si ahora se puede enviar: que el día no esté marcado como sin envío y que
/// alguna campaña activa envíe a esta hora, y cuánto queda hasta el cierre.
/// </summary>
public sealed class Horario
{
    private readonly ContextoLocal bd;
    private readonly Ajustes ajustes;

    public Horario(ContextoLocal bd, Ajustes ajustes)
    {
        this.bd = bd;
        this.ajustes = ajustes;
    }

    public async Task<HorarioGeneral> GeneralAsync(CancellationToken ct = default)
    {
        var inicio = await ajustes.EnteroAsync("HoraInicioEnvios", ct);
        var fin = await ajustes.EnteroAsync("HoraFinEnvios", ct);
        return new(inicio, fin);
    }

    /// <summary>El día sin envío de esa fecha, o <c>null</c> si no lo es.</summary>
    public Task<DiaSinEnvio?> DiaSinEnvioAsync(DateOnly fecha, CancellationToken ct = default)
        => bd.DiasSinEnvio.AsNoTracking().FirstOrDefaultAsync(d => d.Fecha == fecha, ct);

    /// <summary>Si la hora <i>local</i> cae en la ventana de envío: el día no está marcado
    /// como sin envío y alguna campaña activa y no pausada envía ese día a esa hora. Las
    /// horas que un horario de campaña no fija se toman del horario general.</summary>
    public async Task<(bool EnVentana, MotivoEspera Espera, string? Motivo)> EnVentanaAsync
        (DateTime local, CancellationToken ct = default)
    {
        // A day marked as non-sending wins over any campaign schedule, and its description is
        // returned as the reason.
        var dia = await DiaSinEnvioAsync(DateOnly.FromDateTime(local), ct);
        if (dia is not null) return (false, MotivoEspera.DiaNoValido, dia.Descripcion);

        var general = await GeneralAsync(ct);
        // Only whole hours are compared, so 19:59 counts as hour 19.
        var numero = HorarioCampana.Numero(local.DayOfWeek);
        var hora = local.Hour;

        // Each window is half-open. With a start of 9 and an end of 20, hour 19 sends and hour 20
        // does not. Missing hours fall back to the general schedule.
        var en = await bd.HorariosCampana
            .Where(h => h.DiaSemana == numero && h.Envia)
            .Join(bd.Campanas.Where(c => c.Activa && c.PausadaPorFreno == null),
                h => h.IdCampana, c => c.Id, (h, _) => h)
            .AnyAsync(h => hora >= (h.HoraInicio ?? general.Inicio)
                           && hora < (h.HoraFin ?? general.Fin), ct);

        // Being outside every window is reported separately from the non-sending day case, and
        // carries no reason text.
        return en ? (true, MotivoEspera.Ninguno, null) : (false, MotivoEspera.FueraDeHorario, null);
    }

    /// <summary>Los segundos que quedan hasta la hora de cierre de hoy: la más tardía de
    /// las campañas activas que envían este día, o la del horario general. Cero si ya ha pasado.
    /// </summary>
    public async Task<int> SegundosHastaElCierreAsync(DateTime local, CancellationToken ct = default)
    {
        var general = await GeneralAsync(ct);
        var dia = HorarioCampana.Numero(local.DayOfWeek);

        var fines = await bd.HorariosCampana.Where(h => h.DiaSemana == dia && h.Envia)
            .Join(bd.Campanas.Where(c => c.Activa), h => h.IdCampana, c => c.Id,
                (h, _) => h.HoraFin ?? general.Fin)
            .ToListAsync(ct);

        // Manda la campaña que cierra más tarde.
        var fin = fines.Count > 0 ? fines.Max() : general.Fin;
        // An end outside 1–24 cannot be a closing hour of the day, so the general end is used
        // instead.
        if (fin is <= 0 or > 24) fin = general.Fin;

        // Example: local is 18:30 and fin is 20, so cierre is 20:00 and the result is 5400
        // seconds.
        var cierre = local.Date.AddHours(fin);
        return cierre <= local ? 0 : (int)(cierre - local).TotalSeconds;
    }
}
