using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Reputacion;

/// <summary>
/// Mira si está ardiendo la reputación del remitente o de un proveedor y, si es
/// así, frena el envío antes de quemar más.
///
/// Tres chequeos, uno por nivel de daño. El de la campaña: la muestra mínima y
/// los umbrales; mira los últimos 200 de la campaña. Por debajo de 100 enviados la
/// muestra no basta y sale sin evaluar — en una campaña chica pocos
/// rebotes son ruido, no tendencia. El del proveedor: si hay al menos 50 envíos
/// medidos de los últimos 7 días, con 48 h para abrirse, y en todo ese
/// tiempo no abrió, hizo clic ni respondió nadie — y solo entonces pausa el dominio.
/// El de la cuenta: a la tercera devolución de "política" del
/// mismo buzón, o de una vez si la respuesta nombra una lista negra.
///
/// No manda un solo mail. Cada pausa deja un aviso, y la pausa —campaña,
/// proveedor o buzón— es reversible: el usuario revisa el aviso y reanuda.
///
/// El reloj es inyectado: la evaluación del proveedor mira 7 días y 48 horas
/// atrás, y en una prueba no se puede esperar.
/// </summary>
public sealed class FrenoSeguridad
{
    /// <summary>
    /// Más de 3 de cada 100 rebotados en la campaña, o más de 1 de cada 100 dados
    /// de baja, pausan la campaña.
    /// </summary>
    public const decimal TopeRebotes = 0.03m;

    public const decimal TopeBajas = 0.01m;

    public const int VentanaCampana = 200;
    public const int MinimoCampana = 100;
    public const int EnviosProveedor = 50;
    public const int DiasProveedor = 7;
    public const int HorasParaAbrirse = 48;
    public const int RechazosBuzon = 3;

    public const string OrigenRechazo = "RechazoPolitica";

    private readonly ContextoLocal _bd;
    private readonly TimeProvider _reloj;

    public FrenoSeguridad(ContextoLocal bd, TimeProvider reloj)
    {
        _bd = bd;
        _reloj = reloj;
    }

    /// <summary>
    /// Evalúa los últimos 200 envíos de la campaña y pausa si se pasaron los
    /// topes. <para>
    /// Devuelve null si la campaña no existe, no está activa o ya estaba pausada
    /// (no insiste), si no alcanza la muestra de 100 o si los números están dentro
    /// de lo tolerable.
    /// </para></summary>
    public async Task<AvisoFreno?> EvaluarCampanaAsync(int idCampana, CancellationToken ct = default)
    {
        Campana? campana = await _bd.Campanas.FirstOrDefaultAsync(c => c.Id == idCampana, ct);
        if (campana is null || !campana.Activa || campana.PausadaPorFreno is not null)
            return null;

        var ventana = await _bd.Envios
            .AsNoTracking()
            .Where(e => e.IdCampana == idCampana && (e.Estado == EstadoEnvio.Enviado || e.Rebotado))
            .OrderByDescending(e => e.FechaEnvio)
            .ThenByDescending(e => e.Id)
            .Take(VentanaCampana)
            .Select(e => new { e.Rebotado, Baja = e.FechaBaja != null })
            .ToListAsync(ct);

        if (ventana.Count < MinimoCampana)
            return null;

        int rebotes = ventana.Count(e => e.Rebotado);
        int bajas = ventana.Count(e => e.Baja);

        if (rebotes > ventana.Count * TopeRebotes)
            return await PausarCampanaAsync(campana, TipoFreno.RebotesCampana, rebotes, ventana.Count, ct);

        if (bajas > ventana.Count * TopeBajas)
            return await PausarCampanaAsync(campana, TipoFreno.BajasCampana, bajas, ventana.Count, ct);

        return null;
    }

    /// <summary>
    /// Evalúa los envíos a este dominio de los últimos 7 días, salvo las últimas
    /// 48 horas, de las campañas que miden aperturas o clics. Si son al menos 50 y
    /// nadie abrió, hizo clic ni respondió, pausa el dominio. Devuelve null si el
    /// dominio está vacío o ya estaba pausado.
    /// </summary>
    public async Task<AvisoFreno?> EvaluarProveedorAsync(string dominio, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(dominio)
            || await _bd.ProveedoresPausados.AnyAsync(p => p.Dominio == dominio, ct))
        {
            return null;
        }

        DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
        DateTime desde = ahora.AddDays(-DiasProveedor);
        DateTime hasta = ahora.AddHours(-HorasParaAbrirse);

        var medidos = _bd.Envios
            .AsNoTracking()
            .Where(e => e.Dominio == dominio
                        && e.Estado == EstadoEnvio.Enviado
                        && e.FechaEnvio >= desde
                        && e.FechaEnvio <= hasta)
            .Join(_bd.Campanas.Where(c => c.TrackearAperturas || c.TrackearClics),
                e => e.IdCampana, c => c.Id, (e, c) => e);

        int enviados = await medidos.CountAsync(ct);
        if (enviados < EnviosProveedor)
            return null;

        bool alguien = await medidos.AnyAsync(e => e.NumAperturas > 0 || e.NumClics > 0 || e.FechaRespuesta != null, ct);
        if (alguien)
            return null;

        string detalle = Detalle(enviados, DiasProveedor);

        _bd.ProveedoresPausados.Add(new ProveedorPausado { Dominio = dominio, Desde = ahora, Motivo = detalle });
        var aviso = new AvisoFreno { Fecha = ahora, Tipo = TipoFreno.ProveedorSinRespuesta, Dominio = dominio, Detalle = detalle };
        _bd.AvisosFreno.Add(aviso);

        await _bd.SaveChangesAsync(ct);
        return aviso;
    }

    /// <summary>
    /// Pausa el buzón y deja un aviso si la respuesta del rechazo nombra una lista
    /// negra o de bloqueo, o si en las últimas 24 horas el registro ya tiene tres
    /// rechazos de política de este remitente. <para>
    /// Devuelve null si el remitente no existe, ya estaba pausado o no se llegó a
    /// ninguna de las dos condiciones.
    /// </para>
    /// </summary>
    public async Task<AvisoFreno?> EvaluarRechazoAlBuzonAsync(int idRemitente, string respuesta, CancellationToken ct = default)
    {
        Remitente? remitente = await _bd.Remitentes.FirstOrDefaultAsync(r => r.Id == idRemitente, ct);
        if (remitente is null || remitente.PausadoPorFreno is not null)
            return null;

        string t = respuesta.ToLowerInvariant();
        if (!new[] { "blacklist", "black list", "blocklist", "spamhaus", "blocked", "reputation", "rbl", "dnsbl" }
                .Any(p => t.Contains(p, StringComparison.Ordinal)))
        {
            DateTime desde = _reloj.GetUtcNow().UtcDateTime.AddHours(-24);
            if (await _bd.Registro.CountAsync(r => r.Origen == OrigenRechazo
                                                   && r.Fecha >= desde
                                                   && r.Texto.StartsWith(idRemitente.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"), ct) < RechazosBuzon)
            {
                return null;
            }
        }

        DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
        remitente.PausadoPorFreno = ahora;
        remitente.MotivoPausa = Recortar(respuesta, 300);

        var aviso = new AvisoFreno
        {
            Fecha = ahora,
            Tipo = TipoFreno.RechazoAlBuzon,
            IdRemitente = idRemitente,
            Detalle = Recortar(respuesta, 300),
        };
        _bd.AvisosFreno.Add(aviso);

        await _bd.SaveChangesAsync(ct);
        return aviso;
    }

    public async Task ReanudarCampanaAsync(int idCampana, CancellationToken ct = default)
    {
        await _bd.Campanas
            .Where(c => c.Id == idCampana)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.PausadaPorFreno, (DateTime?)null)
                .SetProperty(c => c.MotivoPausa, (string?)null), ct);

        await _bd.AvisosFreno
            .Where(a => a.IdCampana == idCampana && !a.Resuelto)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.Resuelto, true), ct);
    }

    public async Task ReanudarBuzonAsync(int idRemitente, CancellationToken ct = default)
    {
        await _bd.Remitentes
            .Where(r => r.Id == idRemitente)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.PausadoPorFreno, (DateTime?)null)
                .SetProperty(r => r.MotivoPausa, (string?)null), ct);

        await _bd.AvisosFreno
            .Where(a => a.IdRemitente == idRemitente && !a.Resuelto)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.Resuelto, true), ct);
    }

    public async Task ReanudarProveedorAsync(string dominio, CancellationToken ct = default)
    {
        await _bd.ProveedoresPausados
            .Where(p => p.Dominio == dominio)
            .ExecuteDeleteAsync(ct);

        await _bd.AvisosFreno
            .Where(a => a.Dominio == dominio && !a.Resuelto)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.Resuelto, true), ct);
    }

    private async Task<AvisoFreno> PausarCampanaAsync(
        Campana campana,
        TipoFreno tipo,
        int cuantos,
        int de,
        CancellationToken ct)
    {
        DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
        string detalle = Detalle(cuantos, de);

        campana.PausadaPorFreno = ahora;
        campana.MotivoPausa = tipo.ToString();

        var aviso = new AvisoFreno
        {
            Fecha = ahora,
            Tipo = tipo,
            IdCampana = campana.Id,
            Detalle = detalle,
        };
        _bd.AvisosFreno.Add(aviso);

        await _bd.SaveChangesAsync(ct);
        return aviso;
    }

    private static string Detalle(int cuantos, int de)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{cuantos}/{de}");

    private static string Recortar(string s, int n)
        => s.Length <= n ? s : s[..n];
}
