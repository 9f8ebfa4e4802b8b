using System;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Bloque reutilizable del estado vacío: icono dentro de un
/// círculo claro, título y texto. Acepta una sección de acciones opcional.
/// </summary>
public class EstadoVacio : ComponentBase
{
    [Parameter] public string Icono { get; set; } = "inbox";
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";
    [Parameter] public string? Texto { get; set; }

    /// <summary>
    /// Nivel del título dentro del estado vacío. Por defecto <c>3</c>:
    /// la sección carga &lt;h2&gt; y los estados vacíos cuelgan un nivel por debajo.
    /// </summary>
    [Parameter] public int Nivel { get; set; } = 3;

    [Parameter] public RenderFragment? Acciones { get; set; }

    /// <summary>
    /// Renderiza el título como &lt;h3&gt; o el nivel pedido para evitar saltos
    /// en la jerarquía (la sección carga
    /// &lt;h2&gt; y los estados vacíos cuelgan un nivel por debajo).
    /// </summary>
    private RenderFragment TituloVacio => b =>
    {
        b.OpenElement(0, "h" + Math.Clamp(Nivel, 1, 6).ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.AddAttribute(1, "class", "sz-vacio__titulo");
        b.AddContent(2, Titulo);
        b.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-vacio");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "sz-vacio__circulo");
        builder.OpenComponent<Icono>(4);
        builder.AddComponentParameter(5, "Nombre", Icono);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddContent(6, TituloVacio);

        if (Texto != null)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "sz-vacio__texto");
            builder.AddContent(9, Texto);
            builder.CloseElement();
        }

        if (Acciones != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sz-fila sz-vacio__acciones");
            builder.AddContent(12, Acciones);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
