using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Marco;

/// <summary>
/// El marco del programa: barra lateral + contenido, con el layout y el juego de atajos
/// (el script del programa convierte las teclas en la llamada a <see cref="Atajo"/>).
/// </summary>
public partial class MarcoPrograma : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navegacion { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private ServicioLicencia Licencia { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = null!;

    private BuscadorRapido? _buscador;
    private DotNetObjectReference<MarcoPrograma>? _referencia;
    private string _idioma = "";

    protected override void OnInitialized()
    {
        // Cambio fires for any preference, so the language is kept to tell a language change from
        // the rest.
        _idioma = Preferencias.Idioma;

        Preferencias.Cambio += AlCambiarPreferencias;
        Licencia.Cambio += Repintar;

        // La primera vez que se abre el programa, las pantallas del arranque, no el
        // escritorio.
        if (!Preferencias.PrimerArranqueHecho)
            Navegacion.NavigateTo("bienvenida", replace: true);
    }

    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        if (!primeraVez) return;

        _referencia = DotNetObjectReference.Create(this);

        try
        {
            await JS.InvokeVoidAsync("galritor.ponerTema", Preferencias.TemaHtml);
            await JS.InvokeVoidAsync("galritor.ponerIdioma", Preferencias.Idioma);
            await JS.InvokeVoidAsync("galritorPrograma.iniciar", _referencia);
        }
        catch (JSDisconnectedException)
        {
            // Ventana ya cerrada: nada de qué limpiar.
        }
    }

    /// <summary>Lo llama el script del programa con cada atajo de teclado.</summary>
    [JSInvokable]
    public async Task Atajo(string tecla)
    {
        if (tecla == "buscar") { await AbrirBuscador(); return; }
        if (tecla == "ayuda") { Navegacion.NavigateTo(Secciones.Ayuda.Ruta); return; }

        // 1..9: la sección que corresponda.
        if (int.TryParse(tecla, out var n) && n >= 1 && Secciones.Todas.ElementAtOrDefault(n - 1) is { } seccion)
            Navegacion.NavigateTo(seccion.Ruta);
    }

    /// <summary>
    /// Before the first render _buscador is null and the shortcut is ignored.
    /// </summary>
    private Task AbrirBuscador() => _buscador?.AbrirAsync() ?? Task.CompletedTask;

    private void AlCambiarPreferencias()
    {
        if (Preferencias.Idioma != _idioma)
        {
            // Un cambio de idioma recarga la página entera.
            _idioma = Preferencias.Idioma;
            // InvokeAsync because Cambio may be raised off the renderer's thread. The full reload
            // runs the first render again, which reapplies the theme, so there is no need to set
            // it here.
            InvokeAsync(() => Navegacion.Refresh(true));
            return;
        }

        // Cualquier otro cambio: se vuelve a poner el tema y se repinta.
        InvokeAsync(async () =>
        {
            try { await JS.InvokeVoidAsync("galritor.ponerTema", Preferencias.TemaHtml); }
            catch (JSDisconnectedException) { }
            // The repaint still happens when the theme call fails.
            StateHasChanged();
        });
    }

    private void Repintar() => InvokeAsync(StateHasChanged);

    public async ValueTask DisposeAsync()
    {
        Preferencias.Cambio -= AlCambiarPreferencias;
        Licencia.Cambio -= Repintar;

        // Si la ventana ya se ha cerrado, el circuito está muerto y esta llamada no tiene
        // dónde ir: no es un fallo.
        try { await JS.InvokeVoidAsync("galritorPrograma.terminar"); }
        catch (Exception ex) when (ex is JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        { }

        // Released after "terminar", so the script stops using the reference before it goes away.
        _referencia?.Dispose();
    }
}
