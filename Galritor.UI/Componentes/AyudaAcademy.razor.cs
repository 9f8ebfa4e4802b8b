using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Galritor.UI.Componentes;

public class AyudaAcademy : ComponentBase
{
    [Inject] private IStringLocalizer<Textos.Comun> T { get; set; } = default!;

    /// <summary>La dirección a donde lleva — el artículo o la página de la Academia. Se recibe hecha: este componente de la interfaz no sabe qué artículos hay.</summary>
    [Parameter, EditorRequired] public string Url { get; set; } = "";

    /// <summary>El texto del enlace. Por defecto, el texto común de ayuda.</summary>
    [Parameter] public string? Texto { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "sz-ayuda-academy");
        builder.AddAttribute(2, "href", Url);
        builder.AddAttribute(3, "target", "_blank");
        builder.AddAttribute(4, "rel", "noopener");
        builder.OpenComponent<Icono>(5);
        builder.AddComponentParameter(6, "Nombre", "circle-help");
        builder.CloseComponent();
        builder.AddContent(7, Texto ?? T["Ayuda.ComoSeHace"].Value);
        builder.CloseElement();
    }
}
