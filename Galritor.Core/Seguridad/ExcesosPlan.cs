using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.Core.Contactos;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Seguridad;

/// <summary>Lo que la base de datos supera respecto a los límites del plan, tras una bajada a Free que deja esos datos intactos (los límites
/// topan al añadir, nunca borran).</summary>
public sealed record ExcesosPlan(int Contactos, int Buzones, int CampanasActivas, IReadOnlyList<int> SecuenciasLargas)
{
    /// <summary>Sin excesos: lo que devuelve todo cuando no hay nada que pausar.</summary>
    public static readonly ExcesosPlan Ninguno = new(0, 0, 0, Array.Empty<int>());

    /// <summary>¿Hay algo que exija parar el envío (contactos, buzones o campañas por encima del plan)? Las secuencias largas no lo exigen.</summary>
    public bool PausaElEnvio => Contactos > 0 || Buzones > 0 || CampanasActivas > 0;

    /// <summary>
    /// Hay also counts long sequences, so it can be true while PausaElEnvio is false.
    /// </summary>
    public bool Hay => PausaElEnvio || SecuenciasLargas.Count > 0;
}

/// <summary>Topes del plan en vigor: comprueba, antes de añadir o activar, que lo guardado no supere los límites del plan.</summary>
public sealed class LimitesDelPlan
{
    private readonly ContextoLocal _bd;
    private readonly IPlanActual _plan;

    public LimitesDelPlan(ContextoLocal bd, IPlanActual plan)
    {
        _bd = bd;
        _plan = plan;
    }

    private LimitesPlan Limites => _plan.Limites;

    /// <summary>Lanza si guardar el buzón dejaría más buzones activos de lo que el plan permite. <paramref name="idRemitente"/> es el que se está
    /// guardando (<c>null</c> si es nuevo): uno nuevo que entra activo y uno existente que se reactiva cuentan lo mismo.</summary>
    public async Task ComprobarBuzonActivoAsync(int? idRemitente = null, CancellationToken ct = default)
    {
        if (Limites.Buzones is not { } maximo)
            return;
        // The mailbox being saved is left out of the count, so re-saving an active one does not
        // count it twice. A new one (null) is compared against id 0. Example: with a cap of 3 and
        // 3 other active mailboxes, 3 + 1 > 3 throws.
        var activos = await _bd.Remitentes.CountAsync(r => r.Activo && r.Id != (idRemitente ?? 0), ct);
        if (activos + 1 > maximo)
            throw new LimiteDelPlanException("Buzones", maximo);
    }

    /// <summary>Lanza si marcar una campaña como activa dejaría más campañas activas de lo que el plan permite. <paramref name="idCampana"/>
    /// es la que se está guardando (0 si es nueva).</summary>
    public async Task ComprobarCampanaActivaAsync(int idCampana, CancellationToken ct = default)
    {
        if (Limites.CampanasActivas is not { } maximo)
            return;
        // The campaign being saved is excluded for the same reason. A new one arrives with id 0.
        var activas = await _bd.Campanas.CountAsync(c => c.Activa && c.Id != idCampana, ct);
        if (activas + 1 > maximo)
            throw new LimiteDelPlanException("CampanasActivas", maximo);
    }

    /// <summary>Lanza si la campaña ya tiene el máximo de correos de la secuencia y se pide añadir uno más
    /// (<c>CorreosPorSecuencia</c> + 1 haría más de los permitidos).</summary>
    public async Task ComprobarCorreoNuevoAsync(int idCampana, CancellationToken ct = default)
    {
        if (Limites.CorreosPorSecuencia is not { } maximo)
            return;
        var total = await _bd.Mensajes.CountAsync(m => m.IdCampana == idCampana, ct);
        if (total + 1 > maximo)
            throw new LimiteDelPlanException("CorreosPorSecuencia", maximo);
    }

    /// <summary>Cuánto supera lo guardado los límites del plan actual — para pausar los envíos con la BBDD intacta al bajar a Free.</summary>
    public async Task<ExcesosPlan> ExcesosAsync(CancellationToken ct = default)
    {
        // A Pro plan returns Ninguno without querying the database.
        if (_plan.EsPro)
            return ExcesosPlan.Ninguno;

        // The limits are read once, so all four measurements use the same plan.
        var l = Limites;
        // The first argument is the count and the second is the cap. 250 active contacts with a
        // cap of 200 give 50, and a count under the cap gives 0, never a negative number.
        int Exceso(int limite, int?tasope) => tasope.HasValue ? Math.Max(0, limite - tasope.Value) : 0;
        var contactos = l.Contactos is { } topeC ? Exceso(await _bd.Contactos.CountAsync(x => x.Estado == EstadoContacto.Activo, ct), topeC) : 0;
        var buzones = l.Buzones is { } topeB ? Exceso(await _bd.Remitentes.CountAsync(r => r.Activo, ct), topeB) : 0;
        var campanas = l.CampanasActivas is { } topeA ? Exceso(await _bd.Campanas.CountAsync(x => x.Activa, ct), topeA) : 0;

        // Only active messages count here. The result lists the campaign ids whose active messages
        // exceed the cap, and it is empty when there is no cap.
        List<int> largas = l.CorreosPorSecuencia is { } topeS
            ? await _bd.Mensajes.Where(x => x.Activo).GroupBy(x => x.IdCampana)
                .Where(g => g.Count() > topeS).Select(g => g.Key).ToListAsync(ct)
            : [];
        return new ExcesosPlan(contactos, buzones, campanas, largas);
    }

    /// <summary>Deja activas solo las campañas de <paramref name="siguen"/> (como mucho, las que permite
    /// <see cref="LimitesPlan.CampanasActivas"/>) y cierra las demás. Devuelve cuántas se han cerrado.</summary>
    public async Task<int> MantenerActivasAsync(IReadOnlyCollection<int> siguen, CancellationToken ct = default)
    {
        // Checked before any update, so a list that is too long changes nothing.
        if (Limites.CampanasActivas is { } maximo && siguen.Count > maximo)
            throw new LimiteDelPlanException("CampanasActivas", maximo);

        // ExecuteUpdateAsync writes straight to the database, bypassing the change tracker, so
        // Campana entities already loaded in _bd still show Activa as true. Ids in siguen are
        // never activated, and an empty siguen closes every active campaign.
        return await _bd.Campanas
            .Where(c => c.Activa && !siguen.Contains(c.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Activa, false), ct);
    }
}
