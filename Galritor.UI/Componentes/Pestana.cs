using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Galritor.UI.Componentes;

/// <summary>
/// <strong>Una</strong> pestaña de <see cref="Pestanas"/>: sólo guarda lo suyo -su título y su
/// contenido- y solicita su puesto.
/// <para>
/// El panel se pinta <strong>sólo cuando es la activa</strong>: cada vuelta a la pestaña
/// empieza de cero.
/// </para>
/// </summary>
public class Pestana : ComponentBase
{
    /// <summary>El título de la pestaña.</summary>
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [CascadingParameter] public Pestanas Padre { get; set; } = null!;

    private int _indice = -1;

    /// <summary>
    /// The index is fixed once, at initialisation. The parent must cascade a Pestanas, or Padre is
    /// null here.
    /// </summary>
    protected override void OnInitialized() => _indice = Padre.Registrar(this);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // An inactive tab renders nothing, so its content's state is discarded and rebuilt when it
        // becomes active again.
        if (_indice != Padre.Activa) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "tabpanel");
        // Both ids come from the parent by the same index, so the panel and its tab point at each
        // other.
        __builder.AddAttribute(2, "id", Padre.IdPanel(_indice));
        __builder.AddAttribute(3, "aria-labelledby", Padre.IdPestana(_indice));
        __builder.AddAttribute(4, "tabindex", "0");
        // El título de la pestaña se repite como un <h2> oculto a la vista.
        __builder.OpenElement(5, "h2");
        __builder.AddAttribute(6, "class", "sz-oculto-visual");
        __builder.AddContent(7, Titulo);
        __builder.CloseElement();
        __builder.AddContent(8, ChildContent);
        __builder.CloseElement();
    }
}
