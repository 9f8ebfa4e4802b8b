using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Reputacion;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

// Administra los buzones —los remitentes— desde la página de buzones:
// listarlos con lo que contabiliza cada uno hoy y el informe de su última
// comprobación guardada, leer uno para el editor, guardarlo, borrarlo,
// pararlo a mano y levantarle el freno.
public sealed class ServicioBuzones
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly IProtectorSecretos _secretos;
    private readonly IPlanActual _plan;
    private readonly TimeProvider _reloj;

    /// <summary>Crea el servicio sobre sus dependencias.</summary>
    public ServicioBuzones(
        IDbContextFactory<ContextoLocal> fabrica,
        IProtectorSecretos secretos,
        IPlanActual plan,
        TimeProvider reloj)
    {
        _fabrica = fabrica;
        _secretos = secretos;
        _plan = plan;
        _reloj = reloj;
    }

    /// <summary>Los buzones con su consumo de hoy y su última comprobación.</summary>
    public async Task<List<ResumenBuzon>> ListarAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Active boxes come first, then all boxes are ordered by name.
        var remitentes = await bd.Remitentes.AsNoTracking()
            .OrderByDescending(r => r.Activo)
            .ThenBy(r => r.Nombre)
            .ToListAsync(ct);
        var consumo = await ConsumoAsync(bd, ct);
        // Boxes with no campaigns are not in the dictionary and read as 0 further down.
        var campanas = await bd.Campanas
            .Where(c => c.IdRemitente != null)
            .GroupBy(c => c.IdRemitente!.Value)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        var ajustes = new Ajustes(bd);
        var lista = new List<ResumenBuzon>();
        foreach (var r in remitentes)
        {
            // This does one settings read per box, using the same key that
            // GuardarComprobacionAsync writes.
            var json = await ajustes.TextoAsync(InformeRemitente.Clave(r.Id), ct);
            lista.Add(new ResumenBuzon(
                r,
                Consumo(r, consumo),
                campanas.GetValueOrDefault(r.Id),
                InformeRemitente.DesdeJson(json)));
        }
        return lista;
    }

    // Lo que lleva hoy cada buzón y lo que lleva en la última hora. El día
    // empieza a medianoche en la zona horaria del reloj.
    private async Task<Dictionary<int, (int Hoy, int Hora)>> ConsumoAsync(
        ContextoLocal bd, CancellationToken ct)
    {
        // The Kind must be Unspecified because ConvertTimeToUtc rejects a Local value when the
        // source zone is not the machine's. The result is local midnight as UTC, so "today"
        // follows the clock's zone, not the server's.
        var inicioHoy = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(_reloj.GetLocalNow().DateTime.Date, DateTimeKind.Unspecified),
            _reloj.LocalTimeZone);
        var haceUnaHora = _reloj.GetUtcNow().UtcDateTime.AddHours(-1);
        // One query covers both windows by starting at the earlier bound. At 00:30 local the last
        // hour began before midnight, so it starts there. At 15:00 it starts at midnight.
        var desde = inicioHoy < haceUnaHora ? inicioHoy : haceUnaHora;

        var filas = await bd.Envios.AsNoTracking()
            .Where(e => e.Estado == EstadoEnvio.Enviado
                     && e.IdRemitente != null
                     && e.FechaEnvio >= desde)
            .GroupBy(e => e.IdRemitente!.Value)
            .Select(g => new
            {
                Id = g.Key,
                Hoy = g.Count(e => e.FechaEnvio >= inicioHoy),
                Hora = g.Count(e => e.FechaEnvio >= haceUnaHora),
            })
            .ToListAsync(ct);
        return filas.ToDictionary(f => f.Id, f => (f.Hoy, f.Hora));
    }

    private ConsumoBuzon Consumo(Remitente r, Dictionary<int, (int Hoy, int Hora)> consumo)
    {
        // The local date is used so the limit and warm-up day match the same day that inicioHoy
        // counts from.
        var hoy = DateOnly.FromDateTime(_reloj.GetLocalNow().DateTime);
        // A box with no sends in either window is absent from the dictionary and gets (0, 0).
        var (usadoHoy, usadoHoraAtras) = consumo.GetValueOrDefault(r.Id);
        return new ConsumoBuzon(
            usadoHoy,
            usadoHoraAtras,
            r.LimiteDeHoy(hoy),
            r.LimiteHorario,
            r.DiaDeCalentamiento(hoy));
    }

    /// <summary>El buzón que se abre en el editor, o <see langword="null"/> si
    /// ya no existe.</summary>
    public async Task<ResumenBuzon?> LeerAsync(int id, CancellationToken ct = default)
        => (await ListarAsync(ct))
            .FirstOrDefault(b => b.Remitente.Id == id);

    /// <summary>
    /// Guarda un buzón. El nombre y la dirección se recortan; la contraseña
    /// solo viaja cuando se ha escrito una nueva —cadena vacía la borra, y
    /// <see langword="null"/> conserva la que ya hay, que es como se edita sin
    /// tocarla. Aquí se comprueba que el nombre no se repita y que un buzón de
    /// más no se active por encima del plan. La contraseña de IMAP sigue la
    /// misma regla.
    /// </summary>
    public async Task<int> GuardarAsync(
        Remitente datos, string? contrasena, string? contrasenaImap, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // The name is trimmed before the uniqueness check, so " A" and "A" count as the same name.
        datos.Nombre = datos.Nombre.Trim();

        var repetido = await bd.Remitentes.AnyAsync(
                r => r.Nombre == datos.Nombre && r.Id != datos.Id, ct);
        if (repetido)
            throw new NombreBuzonRepetidoException();

        Remitente? fila = datos.Id == 0
            ? null
            : await bd.Remitentes.FirstOrDefaultAsync(x => x.Id == datos.Id, ct);

        // The plan is checked only when a box turns active, either as a new box or one that was
        // stopped. Editing a box that is already active does not count it again. A new box passes
        // null because it has no id yet.
        if (datos.Activo && (fila is null || !fila.Activo))
            await new LimitesDelPlan(bd, _plan).ComprobarBuzonActivoAsync(fila?.Id, ct);

        if (fila is null)
        {
            fila = new Remitente { FechaCreacion = _reloj.GetUtcNow().UtcDateTime };
            bd.Remitentes.Add(fila);
        }

        // Copiar los datos del formulario pisaría las contraseñas cifradas y la
        // fecha de creación; se guardan antes para restaurarlas después.
        var cifrada = fila.ContrasenaCifrada;
        var imapCifrada = fila.ImapContrasenaCifrada;
        var creacion = fila.FechaCreacion;

        // SetValues copies every property from the form, including FechaCreacion and the encrypted
        // passwords. That is why they are restored right after.
        bd.Entry(fila).CurrentValues.SetValues(datos);
        fila.FechaCreacion = creacion;
        // null keeps the stored value, an empty string clears it, and anything else is encrypted.
        fila.ContrasenaCifrada = contrasena is null
            ? cifrada
            : contrasena.Length == 0 ? null : _secretos.Proteger(contrasena);
        fila.ImapContrasenaCifrada = contrasenaImap is null
            ? imapCifrada
            : contrasenaImap.Length == 0 ? null : _secretos.Proteger(contrasenaImap);
        // This runs after SetValues, which copied the untrimmed address from the form.
        fila.EmailDe = fila.EmailDe.Trim();

        await bd.SaveChangesAsync(ct);
        return fila.Id;
    }

    /// <summary>Cuántas campañas usan el buzón.</summary>
    public async Task<int> CampanasQueLoUsanAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await bd.Campanas.CountAsync(c => c.IdRemitente == id, ct);
    }

    /// <summary>
    /// Borra un buzón y el informe de su última comprobación. No se borra si lo
    /// usa alguna campaña: en una campaña activa perdería a su remitente, y en
    /// una archivada dejaría de saberse con qué se mandó.
    /// </summary>
    public async Task EliminarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var campanas = await bd.Campanas.CountAsync(c => c.IdRemitente == id, ct);
        if (campanas > 0)
            throw new BuzonEnUsoException(campanas);

        // This runs at once, without SaveChanges. An id that no longer exists deletes nothing and
        // raises no error.
        await bd.Remitentes.Where(r => r.Id == id).ExecuteDeleteAsync(ct);
        // The report is stored in the settings table under a key derived from the id. Deleting the
        // box does not remove it, so it is deleted here.
        await bd.Configuracion
            .Where(c => c.Clave == InformeRemitente.Clave(id))
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>Arranca o para un buzón a mano, sin tocar el resto de sus límites.</summary>
    public async Task ActivarAsync(int id, bool activo, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Only switching a box on is checked against the plan. Switching it off is always allowed.
        if (activo)
            await new LimitesDelPlan(bd, _plan).ComprobarBuzonActivoAsync(id, ct);

        await bd.Remitentes
            .Where(r => r.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Activo, activo), ct);
    }

    /// <summary>Le levanta el freno a un buzón y borra la fecha y el motivo
    /// de su pausa automática.</summary>
    public async Task ReanudarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await new FrenoSeguridad(bd, _reloj).ReanudarBuzonAsync(id, ct);
        // Only the pause fields are cleared. Activo is left as it was.
        await bd.Remitentes
            .Where(r => r.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.PausadoPorFreno, (DateTime?)null)
                .SetProperty(r => r.MotivoPausa, (string?)null), ct);
    }

    /// <summary>Guarda en los ajustes el último informe de comprobación de un
    /// buzón, para que verlo de nuevo no obligue a repetirla.</summary>
    public async Task GuardarComprobacionAsync(
        InformeRemitente informe, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await new Ajustes(bd)
            .GuardarAsync(InformeRemitente.Clave(informe.IdRemitente), informe.ComoJson(), ct);
    }

    /// <summary>La clave de ajustes del selector de comprobación para el
    /// identificador dado.</summary>
    public static string ClaveSelector(int id) => $"Comprobacion.Selector.{id}";

}
