using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Pinta <strong>las notificaciones activas del servicio</strong>, cada una como un
/// <see cref="Aviso"/> con su tono, su título y su texto.
/// <para>
/// Al cerrar un aviso se quita su notificación del servicio por su <c>Id</c>; cuando el
/// servicio cambia, la zona se vuelve a pintar.
/// </para>
/// </summary>
public class ZonaNotificaciones : ComponentBase, IDisposable
{
    [Inject] private ServicioNotificaciones Servicio { get; set; } = null!;

    /// <summary>
    /// Paired with the unsubscribe in Dispose. Without that, the service would keep calling a
    /// disposed component.
    /// </summary>
    protected override void OnInitialized() => Servicio.Cambio += Refrescar;

    /// <summary>
    /// Cambio may fire outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void Refrescar() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sz-notificaciones");
        __builder.AddAttribute(2, "aria-live", "polite");
        foreach (var n in Servicio.Activas)
        {
            __builder.OpenComponent<Aviso>(3);
            __builder.AddComponentParameter(4, "Tono", n.Tono);
            __builder.AddComponentParameter(5, "Titulo", n.Titulo);
            __builder.AddComponentParameter(6, "Clase", "sz-notificacion");
            // Each iteration captures its own n, so closing an Aviso removes that notification's
            // Id only.
            __builder.AddComponentParameter(7, "OnCerrar", EventCallback.Factory.Create(this, () => Servicio.Quitar(n.Id)));
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(9, n.Texto);
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    public void Dispose() => Servicio.Cambio -= Refrescar;
}
