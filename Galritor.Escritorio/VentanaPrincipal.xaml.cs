using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Datos;
using Galritor.Programa;
using Galritor.Programa.Servicios;

namespace Galritor.Escritorio;

/// <summary>
/// Ventana principal de la aplicación de escritorio: aloja la interfaz Blazor del proyecto web.
/// </summary>
public partial class VentanaPrincipal : System.Windows.Window
{
    private static readonly System.Windows.Media.Color FondoClaro = System.Windows.Media.Color.FromRgb(246, 246, 250);
    private static readonly System.Windows.Media.Color FondoOscuro = System.Windows.Media.Color.FromRgb(14, 16, 36);

    private readonly IServiceProvider _servicios;
    private readonly string _carpetaDatos;
    private bool _avisadoJuntoAlReloj;
    private bool _oscuro;

    public VentanaPrincipal(IServiceProvider servicios)
    {
        _servicios = servicios;
        _carpetaDatos = servicios.GetRequiredService<IEscritorio>().CarpetaDatos;
        InitializeComponent();
        // Son propiedades del control, no eventos: no se pueden enlazar desde el XAML.
        Vista.BlazorWebViewInitializing += AlPrepararWebView;
        Vista.BlazorWebViewInitialized += AlTenerWebView;
        Vista.Services = servicios;
        AplicarTema(EscritorioWindows.EsOscuro(servicios.GetRequiredService<Preferencias>().Tema));
    }

    /// <summary>
    /// Fondo acorde al tema elegido, para que no haya un destello de otro color mientras carga la hoja.
    /// </summary>
    public void AplicarTema(bool oscuro)
    {
        _oscuro = oscuro;
        var color = oscuro ? FondoOscuro : FondoClaro;
        Background = new System.Windows.Media.SolidColorBrush(color);
        if (Vista.WebView?.CoreWebView2 is not null)
        {
            Vista.WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
        }
    }

    private void AlPrepararWebView(object? sender, BlazorWebViewInitializingEventArgs e) =>
        e.UserDataFolder = System.IO.Path.Combine(_carpetaDatos, "webview2");

    private void AlTenerWebView(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        AplicarTema(_oscuro);

        // Sin el menú ni los atajos del navegador no se llega a las herramientas de desarrollo.
        e.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        e.WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var app = (App)System.Windows.Application.Current;
        if (app.Saliendo)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        var texto = _servicios.GetRequiredService<IStringLocalizer<TextosPrograma>>();

        if (MinimizarAlCerrar())
        {
            Hide();
            if (!_avisadoJuntoAlReloj)
            {
                _avisadoJuntoAlReloj = true;
                app.Escritorio.Notificar(texto["Cerrar.JuntoAlReloj.Titulo"], texto["Cerrar.JuntoAlReloj.Texto"]);
            }
        }
        else if (!_servicios.GetRequiredService<ServicioEnvio>().Enviando || System.Windows.MessageBox.Show(
                     this, texto["Cerrar.Enviando.Texto"], texto["Cerrar.Enviando.Titulo"],
                     System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                     System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
        {
            app.Salir();
        }
    }

    /// <summary>
    /// Lee el ajuste de la base local, con el valor por omisión de <see cref="ClavesAjustes.PorDefecto"/> de respaldo.
    /// </summary>
    private bool MinimizarAlCerrar()
    {
        using var contexto = _servicios.GetRequiredService<IDbContextFactory<ContextoLocal>>().CreateDbContext();
        var valor = contexto.Configuracion.AsNoTracking()
            .Where(c => c.Clave == "Interfaz.MinimizarAlCerrar")
            .Select(c => c.Valor)
            .FirstOrDefault() ?? ClavesAjustes.PorDefecto.GetValueOrDefault("Interfaz.MinimizarAlCerrar", "0");
        return valor == "1";
    }
}
