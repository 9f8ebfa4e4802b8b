using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Galritor.Core.Seguridad;
using Galritor.Programa.Servicios;
using Galritor.Tests.Motor;

namespace Galritor.Tests.Programa;

/// <summary>
/// Los servicios del programa como los registra <see cref="RegistroServicios.AddGalritorPrograma"/>, con el escritorio, el
/// protector y el reloj de la prueba (los del programa son del anfitrión), ya preparados sobre una carpeta temporal.
/// </summary>
public abstract class BasePrograma : IDisposable
{
    protected readonly string Carpeta = Directory.CreateTempSubdirectory("galritor-programa-").FullName;

    /// <summary>La hora de verdad, para que el sustituto de la API acepte las firmas.</summary>
    protected readonly BaseMotor.RelojFijo Reloj = new() { Ahora = DateTimeOffset.UtcNow };

    protected async Task<ServiceProvider> AbrirAsync(string carpeta = "datos", string urlApi = "http://127.0.0.1:9")
    {
        var sp = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IEscritorio>(new Escritorio(Path.Combine(Carpeta, carpeta)))
            .AddSingleton<IProtectorSecretos, Protector>()
            .AddSingleton<TimeProvider>(Reloj)
            .AddGalritorPrograma(o => o.UrlApi = urlApi)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        await sp.PrepararProgramaAsync();
        return sp;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Carpeta, true);
    }

    private sealed class Protector : IProtectorSecretos
    {
        public string Proteger(string textoPlano) => "p:" + textoPlano;
        public string Desproteger(string almacenado) => almacenado.StartsWith("p:") ? almacenado[2..] : "";
    }

    private sealed class Escritorio(string carpetaDatos) : IEscritorio
    {
        public string Version => "1.0.0";
        public string Windows => "Linux";
        public string IdMaquina => "maquina-de-pruebas";
        public string CarpetaDatos => carpetaDatos;
        public bool ArrancaConWindows { get; set; }
        public void AbrirEnlace(string url) { }
        public Task<string?> GuardarComoAsync(string nombreSugerido, TipoFichero tipo) => Task.FromResult<string?>(null);
        public Task GuardarPdfAsync(string html, string ruta) => Task.CompletedTask;
        public Task<string?> ElegirFicheroAsync(TipoFichero tipo) => Task.FromResult<string?>(null);
        public Task<string?> ElegirCarpetaAsync() => Task.FromResult<string?>(null);
        public void Notificar(string titulo, string texto) { }
        public void MantenerDespierto(bool activo) { }
        public void AplicarTema(Tema tema) { }
        public Task<ImagenPreparada?> PrepararImagenAsync(byte[] original) => Task.FromResult<ImagenPreparada?>(null);
        public void Reiniciar() { }
    }
}
