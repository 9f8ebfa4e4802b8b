using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Galritor.UI.Componentes;

/// <summary>
/// Renders a &lt;button&gt; when Href is null and an &lt;a&gt; otherwise. Both carry the same
/// classes, aria-label, extra attributes, icon and text.
/// </summary>
public class Boton : ComponentBase
{
    /// <summary>El color del botón. Por defecto, el principal.</summary>
    [Parameter] public VarianteBoton Variante { get; set; }

    /// <summary>Lo hace menor.</summary>
    [Parameter] public bool Pequeno { get; set; }

    /// <summary>El icono que lleva delante. El nombre es el del icono de <b>Icono</b>.</summary>
    [Parameter] public string? Icono { get; set; }

    /// <summary>Solo lleva icono, ninguna palabra. Pide <b>EtiquetaAccesible</b>: sin palabra no hay nada que leer.</summary>
    [Parameter] public bool SoloIcono { get; set; }

    /// <summary>La etiqueta que oye el lector de pantalla — necesaria cuando el botón no trae
    /// palabras.</summary>
    [Parameter] public string? EtiquetaAccesible { get; set; }

    /// <summary>Lo apaga.</summary>
    [Parameter] public bool Deshabilitado { get; set; }

    /// <summary>Lo hace enlace en lugar de botón — lleva a una ruta, no dispara nada.</summary>
    [Parameter] public string? Href { get; set; }

    /// <summary>Lo que pasa al pulsarlo. Ignorado si lleva <b>Href</b> — un enlace no pulsa.</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>Su texto. No se dibuja con <b>SoloIcono</b>.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Los atributos que sobran y no los nombra: el `title` de un
    /// botón de icono, la `role` que haga falta. Van tal cual al botón o al enlace.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? Otros { get; set; }

    /// <summary>Qué hace un botón sin <b>Href</b> al pulsarlo. `button` por defecto: «Volver»,
    /// «Cancelar», hacen su parte aparte y no envían nada; `submit`, un envío de formulario.</summary>
    [Parameter] public string TipoHtml { get; set; } = "button";

    /// <summary>Las clases del botón: la de su variante, <c>.sz-boton--…</c>, y las de tamaño y de solo icono.</summary>
    private string ClaseFinal => Clases.Une(
        "sz-boton", "sz-boton--" + Variante switch
        {
            VarianteBoton.Accion => "accion",
            VarianteBoton.Normal => "normal",
            VarianteBoton.Peligro => "peligro",
            VarianteBoton.Fantasma => "fantasma",
            _ => "principal",
        },
        Pequeno ? "sz-boton--pequeno" : null,
        SoloIcono ? "sz-boton--solo-icono" : null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Any non-null Href switches to the link branch, where OnClick and TipoHtml are not used.
        if (Href == null)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", TipoHtml);
            builder.AddAttribute(2, "class", ClaseFinal);
            // Blazor leaves out a boolean attribute whose value is false, and a null aria-label is
            // left out too.
            builder.AddAttribute(3, "disabled", Deshabilitado);
            builder.AddAttribute(4, "aria-label", EtiquetaAccesible);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            // These are added after the named attributes, so a key in Otros such as class or type
            // replaces the one set above, because the last value wins.
            builder.AddMultipleAttributes(6, Otros);
            if (Icono != null)
            {
                builder.OpenComponent<Icono>(7);
                builder.AddComponentParameter(8, "Nombre", Icono);
                builder.CloseComponent();
            }
            // With SoloIcono the text is not rendered, so EtiquetaAccesible becomes the only
            // accessible name.
            if (!SoloIcono)
            {
                builder.AddContent(9, ChildContent);
            }
            builder.CloseElement();
        }
        else
        {
            // These sequence numbers never reuse the button branch's, so changing Href swaps the
            // element instead of patching it. A link has no disabled attribute, so Deshabilitado
            // only adds aria-disabled="true".
            builder.OpenElement(10, "a");
            builder.AddAttribute(11, "class", ClaseFinal);
            builder.AddAttribute(12, "href", Href);
            builder.AddAttribute(13, "aria-label", EtiquetaAccesible);
            builder.AddAttribute(14, "aria-disabled", Deshabilitado ? "true" : null);
            builder.AddMultipleAttributes(15, Otros);
            if (Icono != null)
            {
                builder.OpenComponent<Icono>(16);
                builder.AddComponentParameter(17, "Nombre", Icono);
                builder.CloseComponent();
            }
            if (!SoloIcono)
            {
                builder.AddContent(18, ChildContent);
            }
            builder.CloseElement();
        }
    }
}
