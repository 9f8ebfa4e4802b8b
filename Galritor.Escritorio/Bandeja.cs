/*
 * Puts the program's icon in the Windows notification area with a context menu. Every action is a
 * callback passed in by App, so the class holds no program state beyond the icon and its menu. The
 * start/stop item's label is worked out again from enviando each time the menu opens.
 */
using Microsoft.Extensions.Localization;
using Galritor.Programa;
using Galritor.Textos;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Galritor.Escritorio;

/// <summary>El icono de la ventanita en la bandeja de Windows, con el menú de siempre.</summary>
public sealed class Bandeja : IDisposable
{
    private const string Marca = "Galritor";
    private readonly NotifyIcon _icono;

    public Bandeja(
        IStringLocalizer<TextosPrograma> t,
        IStringLocalizer<Comun> c,
        Action abrir,
        Func<bool> enviando,
        Func<Task> alternarEnvio,
        Action salir)
    {
        using Stream icono = System.Windows.Application
            .GetResourceStream(new Uri("pack://application:,,,/galritor.ico"))!.Stream;
        _icono = new NotifyIcon
        {
            Icon = new Icon(icono),
            Text = Marca,
            Visible = true,
        };
        _icono.DoubleClick += (_, _) => abrir();
        // Lo mismo al pulsar el globito.
        _icono.BalloonTipClicked += (_, _) => abrir();

        var menu = new ContextMenuStrip();
        menu.Items.Add(t["Bandeja.Abrir"], null, (_, _) => abrir());
        // Kept in a variable so the Opening handler can relabel it; the starting label assumes
        // nothing is being sent.
        ToolStripItem envio = menu.Items.Add(c["Accion.EmpezarAEnviar"], null,
            async (_, _) => await alternarEnvio());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(t["Bandeja.Salir"], null, (_, _) => salir());
        menu.Opening += (_, _) =>
            envio.Text = enviando() ? c["Accion.DetenerEnvio"] : c["Accion.EmpezarAEnviar"];
        _icono.ContextMenuStrip = menu;
    }

    /// <summary>El globito de Windows, para que el envío acabado avise con la ventana cerrada.</summary>
    public void Notificar(string titulo, string texto) =>
        _icono.ShowBalloonTip(6000, titulo, texto, ToolTipIcon.None);

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the tray right away, and the menu is
        // disposed on its own.
        _icono.Visible = false;
        _icono.ContextMenuStrip?.Dispose();
        _icono.Dispose();
    }
}
