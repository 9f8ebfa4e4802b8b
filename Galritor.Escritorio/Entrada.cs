using Galritor.Programa;
using Serilog;
using Velopack;
using Velopack.Locators;

namespace Galritor.Escritorio;

/// <summary>Lo primero que corre la ventanita: el paso de instalador, y después la aplicación.</summary>
public static class Entrada
{
    [STAThread]
    public static void Main()
    {
        // Must run first: installer hook launches run the callbacks and end here, before App
        // exists.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Desinstalacion.Limpiar())
            .Run();

        var aplicacion = new App();
        aplicacion.InitializeComponent();
        aplicacion.Run();
    }
}
