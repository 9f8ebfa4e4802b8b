// Sustituto solo para compilar del paquete Microsoft.AspNetCore.Components.WebView.Wpf, que el registro de paquetes
// de aquí no sirve. Declara únicamente los tipos y miembros que usa Galritor.Escritorio, con los nombres y tipos
// del paquete real y sin ningún comportamiento: no monta ningún componente ni abre ningún WebView2.
// La ventanita solo funciona en Windows, compilada con el paquete real en lugar de este proyecto.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    /// <summary>El control de WPF que aloja los componentes Blazor en un WebView2.</summary>
    public sealed class BlazorWebView : Control
    {
        public string HostPage { get; set; } = null!;
        public RootComponentsCollection RootComponents { get; } = [];
        public IServiceProvider Services { get; set; } = null!;
        public WebView2Control WebView { get; } = null!;
        public EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing { get; set; }
        public EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized { get; set; }
    }

    /// <summary>Un componente raíz y el elemento de la página anfitriona en que se monta.</summary>
    public sealed class RootComponent
    {
        public string Selector { get; set; } = null!;
        public Type ComponentType { get; set; } = null!;
    }

    public sealed class RootComponentsCollection : ObservableCollection<RootComponent>;
}

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>Lo que se ajusta antes de crear el WebView2.</summary>
    public sealed class BlazorWebViewInitializingEventArgs : EventArgs
    {
        public string UserDataFolder { get; set; } = null!;
    }

    /// <summary>El WebView2 ya creado.</summary>
    public sealed class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public WebView2Control WebView { get; internal set; } = null!;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>El paquete real registra aquí los servicios del control; el sustituto no registra nada.</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
