// Sustituto de la ventanita de Windows (Galritor.Escritorio: Entrada.Main -> App -> Arranque.OnStartup) para arrancar el programa aquí:
// hace, paso a paso, la parte del anfitrión de Arranque.OnStartup, con un navegador en lugar de la ventana de WPF.
// Arranque: dotnet run --project stubs/Galritor.Anfitrion -- --urls http://127.0.0.1:5000
using Galritor.Anfitrion;
using Galritor.Core.Seguridad;
using Galritor.Programa;
using Galritor.Programa.Servicios;
using Microsoft.Extensions.Localization;
using Serilog;

var anfitrion = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
var configuracion = anfitrion.Configuration.GetSection("Galritor");
string datos = configuracion["CarpetaDatos"] is { Length: > 0 } carpeta
    ? Path.GetFullPath(carpeta)
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galritor");
string intercambio = configuracion["CarpetaIntercambio"] is { Length: > 0 } otra
    ? Path.GetFullPath(otra)
    : Path.Combine(datos, "intercambio");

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

// Las hojas y los scripts de Galritor.UI y Galritor.Programa (_content/...), también fuera de Development.
anfitrion.WebHost.UseStaticWebAssets();
anfitrion.Services.AddSerilog();
anfitrion.Services.AddSingleton(sp => new EscritorioLinux(datos, intercambio,
    sp.GetRequiredService<IStringLocalizer<TextosPrograma>>(), sp.GetRequiredService<ILogger<EscritorioLinux>>(),
    sp.GetRequiredService<IHostApplicationLifetime>()));
anfitrion.Services.AddSingleton<IEscritorio>(sp => sp.GetRequiredService<EscritorioLinux>());
anfitrion.Services.AddSingleton<IProtectorSecretos>(new ProtectorLinux(datos));
anfitrion.Services.AddRazorComponents().AddInteractiveServerComponents();

// Sin Velopack aquí: queda el IActualizador por omisión del programa (SinActualizador).
anfitrion.Services.AddGalritorPrograma(o =>
{
    o.UrlApi = configuracion["UrlApi"] ?? o.UrlApi;
    o.ServidoresDns = [.. (configuracion.GetSection("ServidoresDns").Get<string[]>() ?? []).Select(System.Net.IPEndPoint.Parse)];
});

var app = anfitrion.Build();

try
{
    await app.Services.PrepararProgramaAsync();
}
catch (Exception error)
{
    Log.Fatal(error, "No se ha podido preparar la base de datos");
    Console.Error.WriteLine(app.Services.GetRequiredService<IStringLocalizer<TextosPrograma>>()["Arranque.NoSePudo", error.Message]);
    await Log.CloseAndFlushAsync();
    return 1;
}

// Como Salir: el envío se detiene antes de parar el resto.
app.Lifetime.ApplicationStopping.Register(() =>
    app.Services.GetRequiredService<ServicioEnvio>().DetenerAsync().Wait(TimeSpan.FromSeconds(10)));

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Routes).Assembly, typeof(Galritor.UI.Componentes.ServicioNotificaciones).Assembly);

// Arranca también las tareas del programa (TareasPrograma), como _host.StartAsync() en Windows.
await app.RunAsync();
await Log.CloseAndFlushAsync();
return 0;
