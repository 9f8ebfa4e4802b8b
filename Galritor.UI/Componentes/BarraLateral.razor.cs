using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Galritor.UI.Componentes;

public class BarraLateral : ComponentBase
{
    [Inject] private IStringLocalizer<Textos.Comun> T { get; set; } = default!;

    /// <summary>Las opciones del final de la lista — Ayuda, Configuración.
    /// Van ancladas abajo con <c>.sz-lateral__abajo</c>; sin contenido, ni se dibuja ese `div`
    /// vacío.</summary>
    [Parameter] public RenderFragment? Abajo { get; set; }

    /// <summary>La lista de navegación — los enlaces principales, uno tras otro. La escribe quien
    /// pone la <b>BarraLateral</b> porque son opciones, y las opciones las tiene la app.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "sz-lateral");
        builder.AddAttribute(2, "aria-label", T["Navegacion.Principal"]);

        builder.OpenComponent<Logo>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n    ");

        builder.OpenComponent<Logo>(5);
        builder.AddComponentParameter(6, "Variante", VarianteLogo.Simbolo);
        builder.AddComponentParameter(7, "Clase", "sz-lateral__simbolo");
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n    ");

        builder.AddContent(9, ChildContent);
        if (Abajo != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sz-lateral__abajo");
            builder.AddContent(12, Abajo);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
