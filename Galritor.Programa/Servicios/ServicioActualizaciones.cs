using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Galritor.Core;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

public sealed class ServicioActualizaciones
{
    public const string ClaveCanal = "Actualizaciones.Canal";

    /// <summary>
    /// Marca que ‹desinstalar.cmd› busca para borrar los datos al quitar el Programa.
    /// <para>Es un fichero y no un ajuste de la base de datos porque el .cmd lo tiene que poder volver a poner a
    /// «no» después de haber borrado los datos, cuando ya no queda base de datos donde escribir.</para>
    /// </summary>
    public const string MarcaBorrarAlDesinstalar = "borrar-al-desinstalar";

    /// <summary>Cada cuánto toca volver a mirar si hay versión nueva.</summary>
    public static readonly TimeSpan Cada = TimeSpan.FromHours(6);

    private readonly IActualizador _actualizador;
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly IEscritorio _escritorio;
    private readonly ServicioLicencia _licencia;
    private readonly ServicioEnvio _envio;
    private readonly System.TimeProvider _reloj;
    private readonly Microsoft.Extensions.Logging.ILogger<ServicioActualizaciones> _log;

    // No se comprueba dos veces a la vez.
    private readonly SemaphoreSlim _una = new(1, 1);

    public ServicioActualizaciones(IActualizador actualizador, IDbContextFactory<ContextoLocal> fabrica,
                                   IEscritorio escritorio, ServicioLicencia licencia, ServicioEnvio envio,
                                   System.TimeProvider reloj, Microsoft.Extensions.Logging.ILogger<ServicioActualizaciones> log)
    {
        _actualizador = actualizador;
        _fabrica = fabrica;
        _escritorio = escritorio;
        _licencia = licencia;
        _envio = envio;
        _reloj = reloj;
        _log = log;
        Estado = actualizador.Instalado ? EstadoActualizacion.AlDia : EstadoActualizacion.NoInstalado;
    }

    public EstadoActualizacion Estado { get; private set; }

    public string? Nueva { get; private set; }

    /// <summary>0-100 de la descarga. 0 cuando no se está descargando.</summary>
    public int Progreso { get; private set; }

    public DateTime? UltimaComprobacion { get; private set; }

    /// <summary>
    /// Si la versión mínima que pide la licencia es más nueva que la instalada.
    /// </summary>
    public bool Obligatoria
    {
        get
        {
            var minima = _licencia.UltimoEstado?.VersionMinima;
            return !string.IsNullOrEmpty(minima) && AvisosEscritorio.EsMasNueva(minima, _escritorio.Version);
        }
    }

    public bool TocaComprobar
        => UltimaComprobacion is not { } ultima || _reloj.GetUtcNow().UtcDateTime - ultima >= Cada;

    public event Action? Cambio;

    /// <summary>
    /// Si el ‹desinstalar.cmd› va a borrar los datos. Es una marca en la carpeta de datos y por eso está fuera del
    /// modelo: el .cmd la mira sin tener ya base de datos.
    /// </summary>
    public bool BorrarDatosAlDesinstalar
    {
        get => File.Exists(Path.Combine(_escritorio.CarpetaDatos, MarcaBorrarAlDesinstalar));
        set
        {
            var marca = Path.Combine(_escritorio.CarpetaDatos, MarcaBorrarAlDesinstalar);
            if (value)
                File.WriteAllText(marca, _reloj.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            else if (File.Exists(marca))
                File.Delete(marca);
        }
    }

    public async Task<string> CanalAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var v = await new Ajustes(bd).TextoAsync(ClaveCanal, ct);
        // Cualquier otro valor no es un canal: se queda el estable.
        return v == "beta" ? "beta" : "estable";
    }

    /// <summary>
    /// Sólo cambia de canal; no busca. Deja la última comprobación en blanco para que vuelva a tocar mirar.
    /// </summary>
    public async Task CambiarCanalAsync(string canal, CancellationToken ct = default)
    {
        await using (var bd = await _fabrica.CreateDbContextAsync(ct))
        {
            await new Ajustes(bd).GuardarAsync(ClaveCanal, canal == "beta" ? "beta" : "estable", ct);
        }
        UltimaComprobacion = null;
    }

    /// <summary>
    /// Busca, y si hay, descarga. Si la versión es obligatoria, instala y reinicia.
    /// </summary>
    /// <remarks>
    /// No lanza: los errores se registran y dejan el estado en ‹Error›.
    /// <para>‹OperationCanceledException› sí se deja salir.</para>
    /// </remarks>
    public async Task ComprobarAsync(CancellationToken ct = default)
    {
        if (!_actualizador.Instalado || Estado == EstadoActualizacion.Lista || !await _una.WaitAsync(0, ct))
            return;
        try
        {
            Cambiar(EstadoActualizacion.Buscando);
            UltimaComprobacion = _reloj.GetUtcNow().UtcDateTime;

            var canal = await CanalAsync(ct);
            Nueva = await _actualizador.BuscarAsync(canal, ct);
            if (Nueva is null)
            {
                Cambiar(EstadoActualizacion.AlDia);
                return;
            }

            Progreso = 0;
            Cambiar(EstadoActualizacion.Descargando);
            await _actualizador.DescargarAsync(new ProgresoDirecto(p => { Progreso = p; Cambio?.Invoke(); }), ct);
            Cambiar(EstadoActualizacion.Lista);

            if (Obligatoria)
                await InstalarAsync();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "No se ha podido buscar o descargar la actualización");
            Cambiar(EstadoActualizacion.Error);
        }
        finally
        {
            _una.Release();
        }
    }

    public async Task InstalarAsync()
    {
        if (Estado != EstadoActualizacion.Lista) return;

        // Si se está mandando, se detiene el envío antes de instalar.
        if (_envio.Enviando) await _envio.DetenerAsync();
        _actualizador.InstalarYReiniciar();
    }

    private void Cambiar(EstadoActualizacion estado)
    {
        Estado = estado;
        Cambio?.Invoke();
    }
}

/// <summary>
/// Avisa en el mismo hilo que informa. Es propio y no la ‹Progress› de .NET porque esa publica en el
/// ‹SynchronizationContext› y el resultado depende de quién haya capturado el contexto al crearla.
/// </summary>
internal sealed class ProgresoDirecto(Action<int> alCambiar) : IProgress<int>
{
    public void Report(int value) => alCambiar(value);
}

/// <summary>
/// Actualizador para cuando el Programa no está instalado: ‹BuscarAsync› devuelve «al día» y no descarga nada.
/// </summary>
public sealed class SinActualizador : IActualizador
{
    public bool Instalado => false;
    public Task<string?> BuscarAsync(string canal, CancellationToken ct = default) => Task.FromResult<string?>(null);
    public Task DescargarAsync(IProgress<int>? progreso, CancellationToken ct = default) => Task.CompletedTask;
    public void InstalarYReiniciar() { }
}
