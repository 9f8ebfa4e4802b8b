/*
 * Renders a label that wraps the title, an optional description and a checkbox in the switch role,
 * plus an empty span styled as the slider. When the checkbox changes, Cambiar reads the new state
 * from the event, stores it in Valor and reports it through ValorChanged, the pair that two-way
 * binding on Valor uses.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Interruptor con rail y saliente: una casilla con papel de
/// interruptor dentro de su etiqueta, con título y descripción opcional.
/// </summary>
public class Interruptor : ComponentBase
{
    [Parameter, EditorRequired] public string Id { get; set; } = "";
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";
    [Parameter] public string? Descripcion { get; set; }
    [Parameter] public string? Nombre { get; set; }

    [Parameter] public bool Valor { get; set; }
    [Parameter] public EventCallback<bool> ValorChanged { get; set; }
    [Parameter] public bool Deshabilitado { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "sz-interruptor");
        // The for attribute here and the input's id both use Id, so it must be unique on the page.
        builder.AddAttribute(2, "for", Id);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "sz-interruptor__texto");
        builder.OpenElement(5, "b");
        builder.AddContent(6, Titulo);
        builder.CloseElement();
        if (Descripcion != null)
        {
            builder.OpenElement(7, "span");
            builder.AddContent(8, Descripcion);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "sz-sw");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "checkbox");
        builder.AddAttribute(13, "role", "switch");
        builder.AddAttribute(14, "id", Id);
        builder.AddAttribute(15, "name", Nombre);
        builder.AddAttribute(16, "value", "true");
        // Blazor renders checked and disabled only when the value is true and leaves them out when
        // it is false.
        builder.AddAttribute(17, "checked", Valor);
        builder.AddAttribute(18, "disabled", Deshabilitado);
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Cambiar));
        builder.CloseElement();
        builder.AddMarkupContent(20, "<span></span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private Task Cambiar(ChangeEventArgs e)
    {
        // The value may arrive as a bool or as text: true, or "True" in any letter case, gives
        // true, while null or anything else gives false.
        Valor = (e.Value is bool b && b)
            || string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        // Valor is set before the callback runs, so the next render shows the new state even if
        // the parent does not pass it back.
        return ValorChanged.InvokeAsync(Valor);
    }
}
