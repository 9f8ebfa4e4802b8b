using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Galritor.UI.Componentes;

public class Aviso : ComponentBase
{
    [Inject] private IStringLocalizer<Textos.Comun> T { get; set; } = default!;

    /// <summary>El título en negrita sobre el mensaje. Opcional.</summary>
    [Parameter] public string? Titulo { get; set; }

    /// <summary>Cambia el icono por defecto del tono. Por si uno lleva otro icono sin inventarse un tono.</summary>
    [Parameter] public string? IconoPropio { get; set; }

    /// <summary>Lo que dice. Cabe un párrafo entero o más de uno.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Da la cruz para cerrarlo — el `x` a la derecha del aviso. Ausente, no se dibuja.</summary>
    /// <example><![CDATA[<Aviso OnCerrar="() => MostrarAviso = false">…</Aviso>]]></example>
    [Parameter] public EventCallback OnCerrar { get; set; }

    /// <summary>El tono del aviso. Por defecto un mensaje neutro.</summary>
    [Parameter] public Tono Tono { get; set; } = Tono.Info;

    /// <summary>Va a la derecha aparte de las del aviso, no en lugar de ellas.</summary>
    [Parameter] public string? Clase { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Clases.Une("sz-aviso", "sz-aviso--" + Clases.Sufijo(Tono), Clase));
        builder.AddAttribute(2, "role", Tono == Tono.Peligro ? "alert" : "status");

        builder.OpenComponent<Icono>(3);
        builder.AddComponentParameter(4, "Nombre", IconoPropio ?? Clases.IconoDe(Tono));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        if (Titulo != null)
        {
            builder.OpenElement(7, "b");
            builder.AddAttribute(8, "class", "sz-aviso__titulo");
            builder.AddContent(9, Titulo);
            builder.CloseElement();
        }
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sz-aviso__cuerpo");
        builder.AddContent(12, ChildContent);
        builder.CloseElement();
        builder.CloseElement();

        if (OnCerrar.HasDelegate)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "sz-aviso__cerrar");
            builder.AddAttribute(16, "aria-label", T["Accion.CerrarAviso"]);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCerrar));
            builder.OpenComponent<Icono>(18);
            builder.AddComponentParameter(19, "Nombre", "x");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
