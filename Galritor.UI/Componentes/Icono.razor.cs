using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// Icono de la paleta fija de Lucide, oculto a los lectores de
/// pantalla. Recibe un único parámetro <see cref="Nombre"/> (p. ej. "mail"); el
/// atributo href del &lt;use&gt; se arma aquí.
/// </summary>
public class Icono : ComponentBase
{
    /// <summary>
    /// Ruta única del sprite. Constante pública compartida con
    /// <see cref="Pastilla"/> (compone esta misma ruta sobre un nombre dinámico
    /// para las insignias de la barra superior): si se mueve la ruta solo cambia aquí.
    /// </summary>
    public const string Sprite = "_content/Galritor.UI/iconos/lucide.svg";

    [Parameter, EditorRequired] public string Nombre { get; set; } = "";

    /// <summary>Clase adicional opcional que llega por fuera (dimensiones). Se une a <c>sz-icono</c>, nunca la sustituye.</summary>
    [Parameter] public string? Clase { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", Clases.Une(new[] { "sz-icono", Clase }));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, "focusable", "false");
        builder.OpenElement(4, "use");
        builder.AddAttribute(5, "href", Sprite + "#" + Nombre);
        builder.CloseElement();
        builder.CloseElement();
    }
}
