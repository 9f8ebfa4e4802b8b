using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Marco;

/// <summary>
/// Layout del asistente de arranque: una hoja centrada, sin barra lateral ni búsqueda
/// ni atajos, así que solo carga el tema y el idioma.
/// </summary>
public partial class MarcoAsistente : LayoutComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private Preferencias Preferencias { get; set; } = null!;

    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        // JS interop only works after rendering, so theme and language are set once, on this
        // layout's first render.
        if (!primeraVez) return;

        try
        {
            await JS.InvokeVoidAsync("galritor.ponerTema", Preferencias.TemaHtml);
            await JS.InvokeVoidAsync("galritor.ponerIdioma", Preferencias.Idioma);
        }
        catch (JSDisconnectedException)
        {
            // Ventana ya cerrada: nada de qué limpiar.
        }
    }
}
