using Galritor.Programa.Servicios;
using System.Runtime.InteropServices;
using Velopack;
using Velopack.Sources;

namespace Galritor.Escritorio;

/// <summary>La puesta al día de la ventanita, hecha con Velopack.</summary>
public sealed class ActualizadorVelopack : IActualizador
{
    private readonly OpcionesPrograma _opciones;

    /// <summary>El gestor y lo que viene, de un aviso al siguiente.</summary>
    private UpdateManager? _gestor;
    private UpdateInfo? _nueva;

    public ActualizadorVelopack(OpcionesPrograma opciones)
    {
        _opciones = opciones;
        // Con "dotnet run" no hay instalación y el botón se oculta.
        Instalado = Gestor(_opciones, "estable").IsInstalled;
    }

    /// <summary>Lo que cierra el programa una vez encargada la actualización.</summary>
    public Action? AlSalir { get; set; }

    /// <summary>
    /// La arquitectura del proceso, que es con la que se construye cada
    /// instalador (<c>win-x64</c> y <c>win-arm64</c>).
    /// </summary>
    public static string Arquitectura =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    public bool Instalado { get; }

    public async Task<string?> BuscarAsync(string canal, CancellationToken ct = default)
    {
        _gestor = Gestor(_opciones, canal);
        _nueva = await _gestor.CheckForUpdatesAsync();
        return _nueva?.TargetFullRelease.Version.ToString(); // null: esta ya es la última.
    }

    public Task DescargarAsync(IProgress<int>? progreso, CancellationToken ct = default)
    {
        // El gestor con el que se ha buscado, no uno nuevo.
        return _gestor is not null && _nueva is not null
            ? _gestor.DownloadUpdatesAsync(_nueva, p => progreso?.Report(p), ct)
            : Task.CompletedTask;
    }

    public void InstalarYReiniciar()
    {
        if (_gestor is null || _nueva is null) return;

        // Abre el Update.exe, que espera a que el programa se cierre,
        // lo cambia y vuelve a arrancar.
        _gestor.WaitExitThenApplyUpdates(_nueva.TargetFullRelease, silent: true, restart: true);

        // Y el programa se cierra para dejarle paso.
        AlSalir?.Invoke();
    }

    private static UpdateManager Gestor(OpcionesPrograma opciones, string canal) => new(
        new SimpleWebSource(opciones.Descargas(canal)),
        // El canal y la arquitectura del proceso.
        new UpdateOptions { ExplicitChannel = $"{canal}-{Arquitectura}" });
}
