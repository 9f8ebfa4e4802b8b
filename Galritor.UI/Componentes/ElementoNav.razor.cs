using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Galritor.UI.Componentes;

/// <summary>
/// Una opción de la navegación lateral: icono fino, etiqueta y, opcional,
/// una insignia con el conteo. Añade la forma de una opción marcada como
/// activa. Presentacional: quien construye la navegación decide
/// qué opciones va añadiendo.
/// </summary>
public class ElementoNav : ComponentBase
{
    [Parameter, EditorRequired] public string Href { get; set; } = "";
    [Parameter, EditorRequired] public string Icono { get; set; } = "";
    [Parameter, EditorRequired] public string Texto { get; set; } = "";

    /// <summary>Conteo opcional (fallos pendientes, agenda de revisión). Solo la etiqueta de la insignia, nada de lógica.</summary>
    [Parameter] public string? Insignia { get; set; }

    /// <summary>
    /// Cómo contrasta la ruta con la actual. En los dos niveles superiores es <see cref="NavLinkMatch.Prefix"/>
    /// para que cualquier subruta siga marcándola. En el detalle de un recurso
    /// concreto es <see cref="NavLinkMatch.All"/> para que solo se marque al
    /// estar dentro de ese recurso, no en las listas hermanas.
    /// </summary>
    [Parameter] public NavLinkMatch Coincidencia { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "sz-nav");
        builder.AddComponentParameter(2, "ActiveClass", "activo");
        builder.AddComponentParameter(3, "href", Href);
        builder.AddComponentParameter(4, "Match", Coincidencia);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Icono>(6);
            contenido.AddComponentParameter(7, "Nombre", Icono);
            contenido.CloseComponent();

            contenido.OpenElement(8, "span");
            contenido.AddContent(9, Texto);
            contenido.CloseElement();

            if (Insignia != null)
            {
                contenido.OpenComponent<Pastilla>(10);
                contenido.AddComponentParameter(11, "Tono", Tono.Acento);
                contenido.AddComponentParameter(12, "ChildContent", (RenderFragment)(insignia =>
                    insignia.AddContent(13, Insignia)));
                contenido.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
