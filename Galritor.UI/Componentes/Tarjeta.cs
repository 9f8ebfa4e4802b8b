using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace Galritor.UI.Componentes;

/// <summary>
/// <strong>La pieza de superficie</strong>: una sección con título opcional, acciones y
/// subtítulo, que encierra el contenido que lleva dentro.
/// </summary>
public class Tarjeta : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>El título, si lo hay.</summary>
    [Parameter] public string? Titulo { get; set; }
    [Parameter] public string? Subtitulo { get; set; }
    /// <summary>Nivel de título: 2 por defecto, acotado entre 2 y 6.</summary>
    [Parameter] public int Nivel { get; set; } = 2;
    [Parameter] public string? Icono { get; set; }
    /// <summary>Clase adicional para la sección.</summary>
    [Parameter] public string? Clase { get; set; }
    /// <summary>Lo que va junto al título -los botones, por ejemplo-.</summary>
    [Parameter] public RenderFragment? Acciones { get; set; }

    /// <summary>
    /// A separate fragment, so its sequence numbers start again at 0 without clashing with the
    /// section's.
    /// </summary>
    private RenderFragment TituloTarjeta => __builder =>
    {
        // Nivel 1 gives h2 and 9 gives h6. The invariant culture keeps the tag name in plain ASCII
        // digits.
        __builder.OpenElement(0, "h" + Math.Clamp(Nivel, 2, 6).ToString(CultureInfo.InvariantCulture));
        __builder.AddAttribute(1, "class", "sz-tarjeta__titulo");
        if (Icono is not null)
        {
            __builder.OpenComponent<Icono>(2);
            __builder.AddComponentParameter(3, "Nombre", Icono);
            __builder.CloseComponent();
        }

        __builder.AddContent(4, Titulo);
        __builder.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", Clases.Une("sz-tarjeta", Clase));
        if (Titulo is not null)
        {
            // The section is named only when there is a title. With actions alone it gets no
            // aria-label.
            __builder.AddAttribute(2, "aria-label", Titulo);
        }

        // The header exists if either a title or actions exist. With only actions it holds just
        // them.
        if (Titulo is not null || Acciones is not null)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "sz-tarjeta__cabecera");
            if (Titulo is not null)
            {
                __builder.AddContent(5, TituloTarjeta);
            }

            __builder.AddContent(6, Acciones);
            __builder.CloseElement();
        }

        // The subtitle sits outside the header, below it.
        if (Subtitulo is not null)
        {
            __builder.OpenElement(7, "p");
            __builder.AddAttribute(8, "class", "sz-tarjeta__subtitulo");
            __builder.AddContent(9, Subtitulo);
            __builder.CloseElement();
        }

        __builder.AddContent(10, ChildContent);
        __builder.CloseElement();
    }
}
