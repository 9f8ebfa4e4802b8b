using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Serilog;
using Galritor.Programa;
using Galritor.Programa.Servicios;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Galritor.Escritorio;

/// <summary>
/// La ventanita: una sola instancia por usuario, el icono en la bandeja y un cierre ordenado
/// del envío y del programa.
/// </summary>
public partial class App : Application
{
    /// <remarks>
    /// Con él, la instancia nueva espera un rato a que la anterior se cierre en lugar de
    /// limitarse a avisarla.
    /// </remarks>
    public const string ArgumentoReinicio = "--reinicio";

    private const string Marca = "Galritor";

    /// <summary>El usuario de Windows, resumido: cada cuenta tiene su propia instancia.</summary>
    private static readonly string Usuario = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0, 12);

    private static readonly string NombreMutex = @"Local\Galritor.Instancia." + Usuario;
    private static readonly string NombreAviso = @"Local\Galritor.Mostrar." + Usuario;

    private Mutex? _instancia;
    private EventWaitHandle? _aviso;
    private IHost? _host;
    private VentanaPrincipal? _ventana;
    private Bandeja? _bandeja;

    public bool Saliendo { get; private set; }

    /// <summary>El escritorio del programa, con su ventana y su bandeja.</summary>
    public EscritorioWindows? Escritorio { get; private set; }

    private IStringLocalizer<TextosPrograma> Textos() =>
        _host!.Services.GetRequiredService<IStringLocalizer<TextosPrograma>>();

    private bool EsLaUnicaInstancia(string[] argumentos)
    {
        // Created already owned; primera is false when another process holds the name, and then
        // this one doesn't own it.
        _instancia = new Mutex(true, NombreMutex, out bool primera);
        if (!primera && argumentos.Contains(ArgumentoReinicio))
        {
            // La anterior se está cerrando para actualizarse: se le da un rato.
            try
            {
                // Ownership comes only if the old instance lets go within 20 seconds.
                primera = _instancia.WaitOne(TimeSpan.FromSeconds(20));
            }
            catch (AbandonedMutexException)
            {
                // The old instance ended without releasing; the wait still grants ownership.
                primera = true;
            }
        }

        if (!primera)
        {
            // Ya hay una: se le pide que se muestre.
            try
            {
                // With no event yet, this instance just exits.
                EventWaitHandle.OpenExisting(NombreAviso).Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            return false;
        }

        _aviso = new EventWaitHandle(false, EventResetMode.AutoReset, NombreAviso);
        new Thread(() =>
        {
            while (_aviso.WaitOne())
            {
                // OnExit sets the event to wake this thread; while leaving, it ends instead of
                // reopening the window.
                if (Saliendo) return;
                // This is not the UI thread, so the window is touched through the dispatcher.
                Dispatcher.BeginInvoke(new Action(Mostrar));
            }
        })
        {
            IsBackground = true,
            Name = "Galritor.Instancia",
        }.Start();
        return true;
    }

    public void Mostrar()
    {
        if (_ventana is null) return;
        _ventana.Show();
        if (_ventana.WindowState == WindowState.Minimized)
            _ventana.WindowState = WindowState.Normal;
        _ventana.Activate();
    }

    private async Task AlternarEnvioAsync()
    {
        var envio = _host!.Services.GetRequiredService<ServicioEnvio>();
        if (envio.Enviando)
        {
            await envio.DetenerAsync();
            return;
        }

        var revision = await _host.Services.GetRequiredService<RevisionEnvio>().RevisarAsync(CancellationToken.None);
        if (!RevisionEnvio.PuedeEnviar(revision))
        {
            // Falta algo: la ventana lo enseña.
            Mostrar();
            return;
        }

        await envio.EmpezarAsync(CancellationToken.None);
    }

    /// <summary>
    /// Repeat calls from the menu, the updater or a failed start do nothing.
    /// </summary>
    public async void Salir()
    {
        if (Saliendo) return;
        Saliendo = true;
        try
        {
            if (_host is not null)
            {
                // Sending stops first; the host then gets at most 10 seconds.
                await _host.Services.GetRequiredService<ServicioEnvio>().DetenerAsync();
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _host.StopAsync(limite.Token);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "El programa no se ha cerrado del todo limpio");
        }
        finally
        {
            // The tray icon goes and the app ends even when stopping failed.
            _bandeja?.Dispose();
            _ventana?.Close();
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _aviso?.Set();
        _aviso?.Dispose();
        try
        {
            // Throws if this thread does not hold the mutex.
            _instancia?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // No era nuestro.
        }
        _instancia?.Dispose();
        _host?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private void AlFallar(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Error inesperado en la ventana");
        // Textos needs the host; before it exists the error is only logged.
        if (_host is not null)
        {
            MessageBox.Show(Textos()["Arranque.ErrorInesperado"], Marca,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        e.Handled = true;
    }
}
