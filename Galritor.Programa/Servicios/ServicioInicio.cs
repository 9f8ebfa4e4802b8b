using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Contactos;
using Galritor.Core.Envios;
using Galritor.Core.Reputacion;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Contratos.Api;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Datos del inicio: las cifras del día, el estado de los remitentes, los frenos de seguridad,
/// las respuestas recientes y los avisos publicados. Son consultas rápidas que la pantalla puede
/// releer cada poco.
/// También resuelve el aviso de freno, reanuda proveedores pausados y prepara la cola o la vacía.
/// </summary>
public sealed class ServicioInicio
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;
    private readonly IPlanActual _plan;
    private readonly RevisionEnvio _revision;
    private readonly ServicioBuzones _buzones;

    /// <summary>Ajuste interno donde se guardan los avisos operativos ya cerrados por el usuario.</summary>
    private const string AvisosCerrados = "Avisos.Cerrados";

    /// <summary>
    /// Recibe la fábrica de contextos, el reloj, el plan, la revisión de envío y el servicio de buzones.
    /// </summary>
    public ServicioInicio(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan, RevisionEnvio revision, ServicioBuzones buzones)
    {
        _fabrica = fabrica;
        _reloj = reloj;
        _plan = plan;
        _revision = revision;
        _buzones = buzones;
    }

    /// <summary>
    /// Lectura del inicio: "hoy" se cuenta desde las 00:00 del huso horario local, pasado a UTC.
    /// </summary>
    /// <returns>El resumen del inicio, con las revisiones y los avisos vigentes.</returns>
    public async Task<ResumenInicio> LeerAsync(CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        
        DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
        DateTime hoy = System.TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(_reloj.GetLocalNow().Date, DateTimeKind.Unspecified), _reloj.LocalTimeZone);

        int programados = await bd.Envios.CountAsync(e => e.Estado == EstadoEnvio.Pendiente, ct);
        int hechos = await bd.Envios.CountAsync(e => e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= hoy, ct);
        int abiertos = await bd.Aperturas.Where(a => a.Fecha >= hoy && !a.EsProxy).Select(a => a.IdEnvio).Distinct().CountAsync(ct);
        int clicados = await bd.Clics.Where(c => c.Fecha >= hoy).Select(c => c.IdEnvio).Distinct().CountAsync(ct);
        int bajas = await bd.Bajas.CountAsync(b => b.Fecha >= hoy, ct);

        // Contactos con un rebote en las últimas 24 horas, para la tarjeta «Devueltos».
        int devueltos = await bd.Contactos.CountAsync(c => c.UltimoRebote >= ahora.AddHours(-24), ct);

        CifrasHoy cifras = new(programados, hechos, abiertos, clicados, bajas, devueltos);

        // Estado de cada remitente y su consumo del día.
        List<ResumenBuzon> buzones = await _buzones.ListarAsync(ct);
        List<EstadoBuzon> estados = [.. buzones.Select(b => new EstadoBuzon(
            b.Remitente.Id,
            b.Remitente.Nombre,
            b.Remitente.EmailDe,
            !b.Remitente.Activo ? SaludBuzon.Apagado
                : b.Remitente.MotivoPausa == "sesion-microsoft" ? SaludBuzon.Sesion
                : b.Remitente.PausadoPorFreno != null ? SaludBuzon.Frenado
                : SaludBuzon.Bien,
            b.Consumo.Hoy,
            b.Consumo.CupoHoy))];

        // El aviso de freno de seguridad vigente, si lo hay: el más reciente que siga sin resolver.
        AvisoFreno? freno = await bd.AvisosFreno.AsNoTracking().Where(a => !a.Resuelto).OrderByDescending(a => a.Fecha).FirstOrDefaultAsync(ct);

        // Últimas 10 respuestas recibidas en 7 días, unidas a su contacto.
        List<RespuestaReciente> respuestas = await bd.Respuestas.AsNoTracking()
            .Where(r => r.Fecha >= ahora.AddDays(-7))
            .OrderByDescending(r => r.Fecha).Take(10)
            .Join(bd.Contactos, r => r.IdContacto, c => c.Id,
                (r, c) => new RespuestaReciente(c.Id, c.Email, Contacto.NombreYApellidos(c.Nombre, c.Apellidos), r.Asunto, r.Fecha))
            .ToListAsync(ct);

        IReadOnlyList<PuntoRevision> revisiones = await _revision.RevisarAsync(ct);

        // Los avisos publicados que valgan ahora (han arrancado y no han caducado), sin los que
        // el usuario ya haya cerrado.
        List<AvisoGalritor> avisos = await AvisosAsync(bd, ahora, ct);

        return new ResumenInicio(cifras, revisiones, estados, freno, respuestas, avisos);
    }

    /// <summary>Lo publicado en <c>Avisos.Galritor</c>, menos lo ya cerrado.</summary>
    /// <param name="bd">La base local.</param>
    /// <param name="ahora">Ahora mismo, en UTC.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Los avisos a mostrar, ya ordenados.</returns>
    private static async Task<List<AvisoGalritor>> AvisosAsync(ContextoLocal bd, DateTime ahora, CancellationToken ct)
    {
        Ajustes ajustes = new(bd);
        string texto = await ajustes.TextoAsync("Avisos.Galritor", ct);
        if (string.IsNullOrWhiteSpace(texto))
            return [];

        List<AvisoGalritor>? avisos;
        try
        {
            avisos = JsonSerializer.Deserialize<List<AvisoGalritor>>(texto, ClienteApi.Json);
        }
        catch (JsonException)
        {
            return [];
        }
        avisos ??= [];

        string ids = await ajustes.TextoAsync(AvisosCerrados, ct);
        HashSet<string> cerrados = [.. ids.Split(',', StringSplitOptions.RemoveEmptyEntries)];

        return [.. avisos
            .Where(a => a.Desde <= ahora && (a.Hasta is null || a.Hasta > ahora))
            .Where(a => !cerrados.Contains(a.Id.ToString(CultureInfo.InvariantCulture)))
            .OrderByDescending(a => a.Nivel).ThenByDescending(a => a.Desde)];
    }

    /// <summary>El usuario cierra un aviso del tablón.</summary>
    /// <param name="id">El id del aviso.</param>
    /// <param name="ct">Cancelación.</param>
    public async Task CerrarAvisoAsync(int id, CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        Ajustes ajustes = new(bd);
        List<string> ids = [.. (await ajustes.TextoAsync(AvisosCerrados, ct)).Split(',', StringSplitOptions.RemoveEmptyEntries)];
        ids.Add(id.ToString(CultureInfo.InvariantCulture));
        await ajustes.GuardarAsync(AvisosCerrados, string.Join(',', ids.TakeLast(200)), ct);
    }

    /// <summary>Da por resuelto un aviso de freno de seguridad (el usuario ya lo ha leído).</summary>
    public async Task ResolverFrenoAsync(long id, CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        await bd.AvisosFreno.Where(a => a.Id == id)
            .ExecuteUpdateAsync(a => a.SetProperty(x => x.Resuelto, true), ct);
    }

    /// <summary>Las pausas de envío por dominio de destino, de la más reciente a la más antigua.</summary>
    public async Task<List<ProveedorPausado>> ProveedoresPausadosAsync(CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        return await bd.ProveedoresPausados.AsNoTracking().OrderByDescending(p => p.Desde).ToListAsync(ct);
    }

    /// <summary>
    /// Saca a un proveedor de la pausa (el usuario lo decide desde la ficha).
    /// </summary>
    public async Task ReanudarProveedorAsync(string dominio, CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        await new FrenoSeguridad(bd, _reloj).ReanudarProveedorAsync(dominio, ct);
    }

    /// <summary>
    /// Prepara la cola de envío con el planificador.
    /// </summary>
    public async Task<int> PrepararColaAsync(CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        return await new Planificador(bd, _reloj, new Ajustes(bd), _plan).PlanificarAsync(Planificador.MaximoPorPasada, ct);
    }

    /// <summary>
    /// Vacía la cola pendiente con el planificador.
    /// </summary>
    public async Task<int> VaciarColaAsync(CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        return await new Planificador(bd, _reloj, new Ajustes(bd), _plan).VaciarPendientesAsync(ct);
    }

    /// <summary>
    /// Marca un email como incorrecto a mano, con el estado de contacto <c>Incorrecto</c>.
    /// </summary>
    public async Task MarcarIncorrectaAsync(string email, string motivo, CancellationToken ct = default)
    {
        using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        await new GestorContactos(bd, _reloj, _plan).MarcarEmailIncorrectoAsync(email, motivo, null, EstadoContacto.EmailInvalido, ct);
    }
}
