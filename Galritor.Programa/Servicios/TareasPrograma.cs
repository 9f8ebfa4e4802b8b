using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Galritor.Core;
using Galritor.Core.Rebotes;
using Galritor.Core.Reputacion;
using Galritor.Core.Respuestas;
using Galritor.Core.Seguridad;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

/// <summary>
/// El trabajo de fondo del programa abierto. Al arrancar empieza a enviar si así está ajustado; después, cada
/// minuto, hace lo que toque: comprobar la licencia, sincronizar, revisar rebotes y respuestas (Pro), pasar la
/// limpieza de inactivos, la copia del día, buscar versión nueva y dar los avisos del escritorio.
/// </summary>
/// <remarks>
/// Cada tarea con ajuste <c>Tarea.*</c> apunta ahí cuándo se intentó por última vez, acabe bien o mal: así un
/// fallo de la red no la repite cada minuto, y cerrar el programa no la adelanta. Un fallo de una no para las demás.
/// </remarks>
public sealed class TareasPrograma(
    IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan,
    ServicioLicencia licencia, ServicioSincronizacion sincronizacion, ServicioEnvio envio, RevisionEnvio revision,
    ServicioCopias copias, ServicioActualizaciones actualizaciones, AvisosEscritorio avisos,
    ProcesadorRebotes rebotes, DetectorRespuestas respuestas, ILogger<TareasPrograma> log) : BackgroundService
{
    public static readonly TimeSpan Paso = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan CadaRebotes = TimeSpan.FromHours(1);
    public static readonly TimeSpan CadaInactivos = TimeSpan.FromDays(1);

    /// <summary>Los avisos del escritorio van al arrancar y cada pocas horas.</summary>
    public static readonly TimeSpan CadaAvisos = TimeSpan.FromHours(3);

    private DateTime? _avisos;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await HacerAsync("empezar al abrir", async () =>
        {
            if (await SiNoAsync(ClavesAjustes.EmpezarAlAbrir, ct) && !envio.Enviando
                && RevisionEnvio.PuedeEnviar(await revision.RevisarAsync(ct)))
                await envio.EmpezarAsync(ct);
        });

        using var temporizador = new PeriodicTimer(Paso, reloj);
        do
        {
            await PasadaAsync(ct);
        }
        while (await temporizador.WaitForNextTickAsync(ct));
    }

    private async Task PasadaAsync(CancellationToken ct)
    {
        if (licencia.Registrada && licencia.TocaComprobar && await TocaAsync(ClavesAjustes.TareaLicencia, ServicioLicencia.Intervalo, ct))
            await HacerAsync("licencia", () => licencia.ComprobarAsync(ct));

        if (licencia.Registrada && sincronizacion.Toca)
            await HacerAsync("sincronización", () => sincronizacion.SincronizarAsync(ct));

        if (plan.EsPro && await TocaAsync(ClavesAjustes.TareaRebotes, CadaRebotes, ct))
            await HacerAsync("rebotes", () => rebotes.ProcesarTodosAsync(soloSimulacion: false, ct));

        if (plan.EsPro && await TocaAsync(ClavesAjustes.TareaRespuestas,
                TimeSpan.FromMinutes(await EnteroAsync(ClavesAjustes.RespuestasMinutos, ct)), ct))
            await HacerAsync("respuestas", () => respuestas.RevisarAsync(ct));

        if (await TocaAsync(ClavesAjustes.TareaInactivos, CadaInactivos, ct))
            await HacerAsync("inactivos", async () =>
            {
                await using var bd = await fabrica.CreateDbContextAsync(ct);
                await new LimpiezaInactivos(bd, reloj, new Ajustes(bd)).AplicarAsync(ct);
            });

        if (await copias.TocaAsync(ct))
            await HacerAsync("copia", () => copias.HacerAsync(ct));

        if (actualizaciones.TocaComprobar)
            await HacerAsync("actualizaciones", () => actualizaciones.ComprobarAsync(ct));

        var ahora = reloj.GetUtcNow().UtcDateTime;
        if (_avisos is not { } ultimos || ahora - ultimos >= CadaAvisos)
        {
            _avisos = ahora;
            await HacerAsync("avisos", () => avisos.RevisarAsync(ct));
        }
    }

    /// <summary>Si ha pasado el intervalo desde la última vez; si ha pasado, apunta que es ahora.</summary>
    private async Task<bool> TocaAsync(string clave, TimeSpan cada, CancellationToken ct)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        var ahora = reloj.GetUtcNow().UtcDateTime;
        if (DateTime.TryParse(await ajustes.TextoAsync(clave, ct), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ultima) && ahora - ultima < cada)
            return false;
        await ajustes.GuardarAsync(clave, ahora.ToString("O", CultureInfo.InvariantCulture), ct);
        return true;
    }

    private async Task<bool> SiNoAsync(string clave, CancellationToken ct)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await new Ajustes(bd).SiNoAsync(clave, ct);
    }

    private async Task<int> EnteroAsync(string clave, CancellationToken ct)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await new Ajustes(bd).EnteroAsync(clave, ct);
    }

    private async Task HacerAsync(string tarea, Func<Task> trabajo)
    {
        try
        {
            await trabajo();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "La tarea de fondo «{Tarea}» ha fallado", tarea);
        }
    }
}
