// Sustituto de EscritorioWindows (Galritor.Escritorio, el escritorio de Windows) para arrancar el programa aquí, en un navegador.
// Sin diálogos nativos: guardar, abrir y elegir carpeta se resuelven en la carpeta de intercambio; el PDF sale de
// Chromium sin ventana; enlaces y notificaciones van al registro; arranque con la sesión, mantener despierto y tema
// son solo estado; reiniciar termina el proceso, y el siguiente arranque aplica la restauración pendiente.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Localization;
using Galritor.Programa;
using Galritor.Programa.Servicios;

namespace Galritor.Anfitrion;

/// <summary>
/// El escritorio del programa cuando corre en un navegador, en Linux.
/// </summary>
public sealed class EscritorioLinux(string carpetaDatos, string carpetaIntercambio, IStringLocalizer<TextosPrograma> t,
    ILogger<EscritorioLinux> registro, IHostApplicationLifetime vida) : IEscritorio
{
    public string Version { get; } = typeof(EscritorioLinux).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(EscritorioLinux).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string Windows { get; } = RuntimeInformation.OSDescription;

    public string IdMaquina { get; } = File.Exists("/etc/machine-id")
        ? File.ReadAllText("/etc/machine-id").Trim()
        : Environment.MachineName;

    public string CarpetaDatos { get; } = carpetaDatos;

    /// <summary>La carpeta en la que se guarda, de la que se abre y que se elige.</summary>
    public string CarpetaIntercambio { get; } = carpetaIntercambio;

    public bool ArrancaConWindows { get; set; }

    public bool Despierto { get; private set; }

    public Tema Tema { get; private set; }

    public void AbrirEnlace(string url)
    {
        // Solo se abren los esquemas de la web y el correo.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var enlace) || enlace.Scheme
            is not ("https" or "http" or "mailto"))
            return;

        registro.LogInformation("Enlace para abrir: {Enlace}", enlace.AbsoluteUri);
    }

    public Task<string?> GuardarComoAsync(string nombreSugerido, TipoFichero tipo)
    {
        Directory.CreateDirectory(CarpetaIntercambio);
        return Task.FromResult<string?>(Path.Combine(CarpetaIntercambio, Path.GetFileName(nombreSugerido)));
    }

    /// <summary>
    /// Maqueta el documento en Chromium sin ventana y lo imprime a PDF sin cabeceras ni pies.
    /// </summary>
    public async Task GuardarPdfAsync(string html, string ruta)
    {
        var temporal = Directory.CreateTempSubdirectory("galritor-pdf-");
        try
        {
            var documento = Path.Combine(temporal.FullName, "documento.html");
            await File.WriteAllTextAsync(documento, html);
            var inicio = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argumento in new[]
                     {
                         "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                         "--disable-component-update", "--disable-sync", "--no-pdf-header-footer",
                         "--user-data-dir=" + Path.Combine(temporal.FullName, "perfil"),
                         "--print-to-pdf=" + Path.GetFullPath(ruta), new Uri(documento).AbsoluteUri,
                     })
                inicio.ArgumentList.Add(argumento);

            using var chromium = Process.Start(inicio)!;
            var salida = chromium.StandardOutput.ReadToEndAsync();
            var errores = chromium.StandardError.ReadToEndAsync();
            await chromium.WaitForExitAsync();
            if (chromium.ExitCode != 0 || !File.Exists(ruta))
                throw new IOException($"{ruta}: {await salida}{await errores}");
        }
        finally
        {
            temporal.Delete(recursive: true);
        }
    }

    /// <summary>
    /// El fichero más reciente de la carpeta de intercambio con una de las extensiones del filtro del tipo.
    /// </summary>
    public Task<string?> ElegirFicheroAsync(TipoFichero tipo)
    {
        var patrones = t["Fichero.Filtro." + tipo].Value.Split('|') is { Length: > 1 } filtro
            ? filtro[1].Split(';')
            : [];
        var fichero = Directory.Exists(CarpetaIntercambio)
            ? patrones.SelectMany(p => new DirectoryInfo(CarpetaIntercambio).EnumerateFiles(p))
                .MaxBy(f => f.LastWriteTimeUtc)?.FullName
            : null;
        return Task.FromResult(fichero);
    }

    public Task<string?> ElegirCarpetaAsync()
    {
        Directory.CreateDirectory(CarpetaIntercambio);
        return Task.FromResult<string?>(CarpetaIntercambio);
    }

    public void Notificar(string titulo, string texto) =>
        registro.LogInformation("Notificación: {Titulo} {Texto}", titulo, texto);

    public void MantenerDespierto(bool activo) => Despierto = activo;

    public void AplicarTema(Tema tema) => Tema = tema;

    public Task<ImagenPreparada?> PrepararImagenAsync(byte[] original) =>
        Task.Run(() => PreparadorImagenes.Preparar(original));

    public void Reiniciar()
    {
        registro.LogInformation("Reinicio pedido: el programa se cierra; al arrancarlo de nuevo aplica lo pendiente");
        vida.StopApplication();
    }
}
