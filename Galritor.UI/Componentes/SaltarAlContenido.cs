using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Textos;

namespace Galritor.UI.Componentes;

/// <summary>
/// <strong>El enlace de «saltar al contenido»</strong>: un
/// <c>&lt;a class="sz-saltar"&gt;</c> que apunta al ancla del contenido.
/// <para>
/// Al pulsarlo no se navega (<c>preventDefault</c>): se pone el foco en el destino por
/// JavaScript, sin desplazamiento animado, para que se pueda seguir tabulando desde ahí.
/// </para>
/// </summary>
public class SaltarAlContenido : ComponentBase
{
    /// <summary>El <c>id</c> del destino.</summary>
    [Parameter] public string Id { get; set; } = "contenido";

    /// <summary>
    /// La ruta del enlace. Sin dar, la ruta actual con su consulta.
    /// </summary>
    [Parameter] public string? Ruta { get; set; }

    private string Destino => (Ruta ?? new Uri(Navegacion.Uri).PathAndQuery) + "#" + Id;

    private async Task SaltarAsync() => await JS.InvokeVoidAsync("galritor.enfocar", Id);

    [Inject] private IStringLocalizer<Comun> T { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navegacion { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "a");
        __builder.AddAttribute(1, "class", "sz-saltar");
        __builder.AddAttribute(2, "href", Destino);
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaltarAsync));
        __builder.AddEventPreventDefaultAttribute(4, "onclick", true);
        __builder.AddContent(5, T["Navegacion.SaltarAlContenido"]);
        __builder.CloseElement();
    }
}
