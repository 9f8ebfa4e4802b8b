using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Wraps one form control: the label, the control, then at most one description element.
/// </summary>
public class Campo : ComponentBase
{
    /// <summary>ID del control del formulario. Lo casa el `for` de la etiqueta y el id de la ayuda o del error, uno por cada campo.</summary>
    [Parameter, EditorRequired] public string Id { get; set; } = "";

    /// <summary>La etiqueta del campo</summary>
    [Parameter, EditorRequired] public string Etiqueta { get; set; } = "";

    /// <summary>El texto pequeño debajo del campo. Desaparece si hay <b>Error</b>: el mensaje de error gana.</summary>
    [Parameter] public string? Ayuda { get; set; }

    /// <summary>El mensaje de error, si lo hay. Con él, el icono y la clase del error</summary>
    [Parameter] public string? Error { get; set; }

    /// <summary>Lo que hay a la derecha del mensaje de error, cuando lo hay — un botón que lo resuelve, por ejemplo.</summary>
    [Parameter] public RenderFragment? AccionError { get; set; }

    /// <summary>Va aparte de las suyas (`sz-campo`…), no en lugar de ellas.</summary>
    [Parameter] public string? Clase { get; set; }

    /// <summary>El control del formulario</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>El ID del texto de ayuda o de la alerta de error de un control, a partir del suyo.
    /// Lo que liga los dos es que los dos ponen <c>-descripcion</c> detrás del id del control.<example><![CDATA[<input id="nombre" aria-describedby="@Campo.IdDescripcion("nombre")" />]]></example></summary>
    public static string IdDescripcion(string id) => $"{id}-descripcion";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Any non-null Error adds sz-campo--error and takes the place of the help text.
        builder.AddAttribute(1, "class", Clases.Une("sz-campo", Error == null ? null : "sz-campo--error", Clase));

        builder.OpenElement(2, "label");
        // The caller must give the control this same Id, or the label points at nothing.
        builder.AddAttribute(3, "for", Id);
        builder.AddContent(4, Etiqueta);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.AddContent(6, ChildContent);
        // Error and help share one id, IdDescripcion(Id), so for Id "nombre" both are
        // "nombre-descripcion". Only one is ever rendered, so the id stays unique and the
        // control's aria-describedby needs no change when an error appears.
        if (Error != null)
        {
            // Hijos en línea sin espacio entre ellos: un espacio de más desplazaría el mensaje.
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "sz-error");
            builder.AddAttribute(9, "id", IdDescripcion(Id));
            // role alert makes screen readers announce the message as soon as it appears.
            builder.AddAttribute(10, "role", "alert");
            builder.OpenComponent<Icono>(11);
            builder.AddComponentParameter(12, "Nombre", "triangle-alert");
            builder.CloseComponent();
            builder.OpenElement(13, "span");
            builder.AddContent(14, Error);
            builder.CloseElement();
            // AccionError is only rendered inside the error, never with the help text.
            builder.AddContent(15, AccionError);
            builder.CloseElement();
        }
        else if (Ayuda != null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sz-ayuda");
            builder.AddAttribute(18, "id", IdDescripcion(Id));
            builder.AddContent(19, Ayuda);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
