using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using Microsoft.Extensions.Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Galritor.Programa;
using Galritor.Programa.Servicios;

namespace Galritor.Escritorio;

/// <summary>
/// Implementación del escritorio en Windows: las ventanas y diálogos son de WPF y solo se invocan
/// desde su hilo.
/// </summary>
public sealed partial class EscritorioWindows(IStringLocalizer<TextosPrograma> t) : IEscritorio
{
    private IStringLocalizer<TextosPrograma> Texto { get; } = t;

    /// <summary>
    /// Clave del registro en la que Windows mira qué programas arrancan con la sesión.
    /// </summary>
    public const string ClaveArranque = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Nombre con el que el programa se anota en <see cref="ClaveArranque"/>.
    /// </summary>
    public const string NombreArranque = "Galritor";

    /// <summary>
    /// Argumento con el que el programa arranca cuando lo lanza el registro, de modo que pueda
    /// quedarse sin abrir la ventana.
    /// </summary>
    public const string ArgumentoOculto = "--junto-al-reloj";

    public VentanaPrincipal? Ventana { get; set; }
    public Bandeja? Bandeja { get; set; }

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.4.0+abc123" gives "1.4.0". Without the attribute,
    /// the assembly version is used with three parts, and "0.0.0" if that is missing too.
    /// </summary>
    public string Version { get; } = ((AssemblyInformationalVersionAttribute?)
            Attribute.GetCustomAttribute(typeof(EscritorioWindows).Assembly,
                typeof(AssemblyInformationalVersionAttribute)))?.InformationalVersion.Split('+')[0]
        ?? typeof(EscritorioWindows).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Nombre, versión y compilación de Windows, leídos del registro.
    /// </summary>
    public string Windows { get; } = NombreWindows();

    public string IdMaquina { get; } = LeerMachineGuid();

    public string CarpetaDatos { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NombreArranque);

    public void AbrirEnlace(string url)
    {
        // Solo se abren los esquemas de la web y el correo.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var enlace) || enlace.Scheme
            is not ("https" or "http" or "mailto"))
            return;

        System.Diagnostics.Process.Start(new ProcessStartInfo(enlace.AbsoluteUri) { UseShellExecute = true });
    }

    public Task<string?> GuardarComoAsync(string nombreSugerido, TipoFichero tipo) => EnLaVentana(() =>
    {
        var dialogo = new SaveFileDialog { FileName = nombreSugerido, Filter = Filtro(tipo),
            AddExtension = true, OverwritePrompt = true };
        // A cancelled dialog (false or null) yields null.
        return dialogo.ShowDialog(Ventana) == true ? dialogo.FileName : null;
    });

    /// <summary>
    /// Maqueta el documento en un controlador de WebView2 invisible, del mismo entorno que la
    /// ventana, y lo imprime a PDF sin cabeceras ni pies.
    /// </summary>
    public Task GuardarPdfAsync(string html, string ruta) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            var ventana = Ventana ?? throw new InvalidOperationException(nameof(Ventana));
            var entorno = ventana.Vista.WebView?.CoreWebView2?.Environment
                          ?? throw new InvalidOperationException(nameof(CoreWebView2Environment));

            // The controller needs a parent window handle, and it uses the main window's handle
            // even though it stays invisible.
            var controlador = await entorno.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(ventana).Handle);
            try
            {
                controlador.IsVisible = false;

                // Se suscribe antes de cargar: así no se escapa una carga que termine al momento.
                var cargada = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                controlador.CoreWebView2.NavigationCompleted += (_, e) => cargada.TrySetResult(e.IsSuccess);
                controlador.CoreWebView2.NavigateToString(html);
                // A failed navigation raises IOException with the target path, and no PDF is
                // attempted.
                if (!await cargada.Task) throw new IOException(ruta);

                var ajustes = entorno.CreatePrintSettings();
                ajustes.ShouldPrintHeaderAndFooter = false;
                ajustes.ShouldPrintBackgrounds = true;
                if (!await controlador.CoreWebView2.PrintToPdfAsync(ruta, ajustes))
                    throw new IOException(ruta);
            }
            finally
            {
                // The hidden controller is closed on success and on every exception, so none is
                // left attached to the window.
                controlador.Close();
            }
        }).Task.Unwrap();

    public Task<string?> ElegirFicheroAsync(TipoFichero tipo) => EnLaVentana(() =>
    {
        var dialogo = new OpenFileDialog { Filter = Filtro(tipo), CheckFileExists = true };
        return dialogo.ShowDialog(Ventana) == true ? dialogo.FileName : null;
    });

    public Task<string?> ElegirCarpetaAsync() => EnLaVentana(() =>
    {
        var dialogo = new OpenFolderDialog();
        return dialogo.ShowDialog(Ventana) == true ? dialogo.FolderName : null;
    });

    /// <summary>
    /// When there is no Application or no tray, the notification is simply dropped.
    /// </summary>
    public void Notificar(string titulo, string texto) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Bandeja?.Notificar(titulo, texto));

    public bool ArrancaConWindows
    {
        get
        {
            using var clave = Registry.CurrentUser.OpenSubKey(ClaveArranque);
            // Only a string value counts as registered, so a value of another type reads as off.
            return clave?.GetValue(NombreArranque) is string;
        }
        set
        {
            using var clave = Registry.CurrentUser.CreateSubKey(ClaveArranque);

            // La ruta propia va entre comillas, por si lleva espacios.
            if (value)
                clave.SetValue(NombreArranque, $"\"{Environment.ProcessPath}\" {ArgumentoOculto}");
            else
                clave.DeleteValue(NombreArranque, throwOnMissingValue: false);
        }
    }

    // SetThreadExecutionState vale para el hilo que lo llama, así que se llama siempre desde el de la ventana.
    public void MantenerDespierto(bool activo) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => SetThreadExecutionState(
            activo ? EsContinuo | EsSistemaNecesario : EsContinuo));

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint estado);

    /// <summary>
    /// Passing only EsContinuo drops the system-required flag that an earlier call set.
    /// </summary>
    private const uint EsContinuo = 0x80000000;
    private const uint EsSistemaNecesario = 0x00000001;

    public void AplicarTema(Tema tema) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            () => Ventana?.AplicarTema(EsOscuro(tema)));

    public Task<ImagenPreparada?> PrepararImagenAsync(byte[] original) => PreparadorImagenes.PrepararAsync(original);

    public void Reiniciar() =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The new process is started before Salir, so it is launched before this instance
            // exits.
            System.Diagnostics.Process.Start(
                new ProcessStartInfo(Environment.ProcessPath!, "--reinicio") { UseShellExecute = false });
            ((App)System.Windows.Application.Current).Salir();
        });

    /// <summary>
    /// Con el tema del sistema se lee la preferencia de Windows para las aplicaciones.
    /// </summary>
    public static bool EsOscuro(Tema tema)
    {
        // Only the default value follows the system, and any other value that is not Oscuro means
        // light.
        if (tema != default)
            return tema == Tema.Oscuro;

        using var clave = Registry.CurrentUser
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key or value, or a non-integer value, reads as light. Only 0 means dark.
        return clave?.GetValue("AppsUseLightTheme") is int claroSistema && claroSistema == 0;
    }

    /// <summary>
    /// The resource key is "Fichero.Filtro." followed by the enum member name.
    /// </summary>
    private string Filtro(TipoFichero tipo) => Texto["Fichero.Filtro." + tipo];

    /// <summary>
    /// Los diálogos de abrir y guardar son de WPF, así que se ejecutan en el hilo de la ventana.
    /// </summary>
    private static Task<string?> EnLaVentana(Func<string?> dialogo) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(dialogo).Task;

    /// <summary>
    /// Lee el identificador de la instalación de Windows, o el nombre del equipo si no está.
    /// </summary>
    private static string LeerMachineGuid()
    {
        // The 64-bit view is read explicitly so that a 32-bit process is not redirected to the
        // WOW6432Node copy.
        using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var clave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return clave?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }

    private static string NombreWindows()
    {
        try
        {
            // The 64-bit view avoids registry redirection for 32-bit processes, as in
            // LeerMachineGuid.
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var actual = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var producto = actual?.GetValue("ProductName") as string ?? "Windows";

            // Windows 11 sigue anotando "Windows 10" en ProductName, así que se corrige por la compilación.
            var version = actual?.GetValue("DisplayVersion") as string;
            var compilacion = Environment.OSVersion.Version.Build;
            if (compilacion >= 22000)
                producto = producto.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);

            // Without DisplayVersion the text would hold two spaces in a row, and this collapses
            // them, e.g. "Windows 11 Pro  (22631)" becomes "Windows 11 Pro (22631)".
            return $"{producto} {version} ({compilacion})".Replace("  ", " ", StringComparison.Ordinal);
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
