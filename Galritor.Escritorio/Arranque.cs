/*
 * Checks for a single instance, sets up file logging, builds the host with the desktop services,
 * prepares the program data, then creates the window and tray icon and starts the host last. A
 * second instance shuts down before any of this exists. If preparation fails, startup goes through
 * Salir instead of showing a window.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Galritor.Core.Seguridad;
using Galritor.Programa;
using Galritor.Programa.Servicios;
using Serilog;
using System.IO;
using System.Windows;

namespace Galritor.Escritorio;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The running instance has already been asked to show itself, and _host is still null
        // here, so there is nothing else to tear down.
        if (!EsLaUnicaInstancia(e.Args))
        {
            Shutdown();
            return;
        }

        string datos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Marca);
        // Logs go to a registros folder under local app data, with one file per day, fourteen
        // kept, and each capped at 1024 * 1024 * 1024 bytes (1 GiB).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(
                Path.Combine(datos, "registros", "galritor-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 14)
            .CreateLogger();

        DispatcherUnhandledException += AlFallar;

        HostApplicationBuilder anfitrion = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        anfitrion.Services.AddSerilog();
        anfitrion.Services.AddSingleton<EscritorioWindows>();
        anfitrion.Services.AddSingleton<IEscritorio>(sp => sp.GetRequiredService<EscritorioWindows>());
        anfitrion.Services.AddSingleton<IProtectorSecretos, ProtectorDpapi>();
        anfitrion.Services.AddWpfBlazorWebView();
        // As with the desktop above, the interface resolves to the same singleton, so the AlSalir
        // set below reaches every IActualizador user.
        anfitrion.Services.AddSingleton<ActualizadorVelopack>();
        anfitrion.Services.AddSingleton<IActualizador>(sp => sp.GetRequiredService<ActualizadorVelopack>());

        RegistroServicios.AddGalritorPrograma(anfitrion.Services);

        _host = anfitrion.Build();
        Escritorio = _host.Services.GetRequiredService<EscritorioWindows>();
        // Salir is queued on the dispatcher so it runs on the UI thread whatever thread the
        // updater calls from.
        _host.Services.GetRequiredService<ActualizadorVelopack>().AlSalir = () =>
            Dispatcher.BeginInvoke(new Action(Salir));

        try
        {
            await RegistroServicios.PrepararProgramaAsync(_host.Services);
        }
        catch (Exception error)
        {
            Log.Fatal(error, "No se ha podido preparar la base de datos");
            // Textos() works here because _host is already built; Salir then stops the host with
            // no window or tray to close.
            MessageBox.Show(Textos()["Arranque.NoSePudo", error.Message], Marca,
                MessageBoxButton.OK, MessageBoxImage.Error);
            Salir();
            return;
        }

        _ventana = new VentanaPrincipal(_host.Services);
        Escritorio.Ventana = _ventana;

        var envio = _host.Services.GetRequiredService<ServicioEnvio>();
        _bandeja = new Bandeja(
            Textos(),
            _host.Services.GetRequiredService<IStringLocalizer<Galritor.Textos.Comun>>(),
            abrir: Mostrar,
            enviando: () => envio.Enviando,
            alternarEnvio: AlternarEnvioAsync,
            salir: Salir);
        Escritorio.Bandeja = _bandeja;

        // El arranque junto al reloj se queda en la bandeja, sin abrir la ventana.
        if (!e.Args.Contains("--junto-al-reloj")) _ventana.Show();

        // Started only after the window and tray have been handed to Escritorio.
        await _host.StartAsync();
    }
}
