using Galritor.Core.Sincronizacion;

namespace Galritor.Programa.Servicios;

/// <summary>
/// La sincronización con Galritor vista desde la interfaz: si está en marcha, cuándo fue la última y qué trajo,
/// para la barra de estado y los ajustes.
/// </summary>
public sealed class ServicioSincronizacion(SincronizadorGalritor sincronizador, TimeProvider reloj)
{
    public bool Sincronizando { get; private set; }

    /// <summary>La última sincronización hecha desde que se abrió el programa, en UTC.</summary>
    public DateTime? Ultima { get; private set; }

    public InformeSincronizacion? UltimoInforme { get; private set; }

    /// <summary>Si alguna parte de la última sincronización falló por la red.</summary>
    public bool ConProblemas => UltimoInforme is { Errores.Count: > 0 };

    /// <summary>Si ha pasado el intervalo de los envíos desde la última.</summary>
    public bool Toca => Ultima is not { } u || reloj.GetUtcNow().UtcDateTime - u >= SincronizadorGalritor.IntervaloEnviando;

    public event Action? Cambio;

    /// <summary>Sincroniza ahora; si ya hay una en marcha, no empieza otra.</summary>
    public async Task SincronizarAsync(CancellationToken ct = default)
    {
        if (Sincronizando) return;
        Sincronizando = true;
        Cambio?.Invoke();
        try
        {
            UltimoInforme = await sincronizador.SincronizarAsync(ct);
            Ultima = reloj.GetUtcNow().UtcDateTime;
        }
        finally
        {
            Sincronizando = false;
            Cambio?.Invoke();
        }
    }
}
