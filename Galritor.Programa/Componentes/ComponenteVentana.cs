/*
 * Draws a modal dialog only while Visible is true: a backdrop, a header with the title and a close
 * button, a body and an optional footer. A click on the backdrop, the close button, or Escape
 * pressed inside the dialog calls OnCerrar. The component never changes Visible itself, so the
 * parent must hide it. OnParametersSet detects the switch from hidden to visible and asks for
 * focus. OnAfterRenderAsync then moves keyboard focus into the dialog once its markup exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes;

/// <summary>Una ventana modal del programa: velo, cabecera con título y botón de cerrar, cuerpo y pie opcional.
/// Escape o un clic fuera de la ventana la cierran.</summary>
public class Ventana : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Ancha { get; set; }
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Pie { get; set; }
    [Parameter] public EventCallback OnCerrar { get; set; }

    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;

    /// <summary>
    /// Each instance gets its own id from the first eight hex digits of a GUID, which ties
    /// aria-labelledby on the dialog to its h2 so several windows don't share ids.
    /// </summary>
    private readonly string _idTitulo = "ventana-" + System.Guid.NewGuid().ToString("N")[..8];
    private ElementReference _caja;
    private bool _enfocar;
    /// <summary>
    /// Holds the visibility seen at the last parameter update and is used to detect the moment the
    /// window opens.
    /// </summary>
    private bool _visibleAntes;

    protected override void OnParametersSet()
    {
        // Only a false-to-true change asks for focus, so parameter updates while the window is
        // already open don't pull focus back to the box.
        if (Visible && !_visibleAntes) _enfocar = true;
        _visibleAntes = Visible;
    }

    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        if (!_enfocar || !Visible) return;
        // Cleared before awaiting so later renders don't move focus again.
        _enfocar = false;
        // If focus can't be applied, the exception is swallowed and rendering carries on.
        try { await _caja.FocusAsync(); } catch (InvalidOperationException) { }
    }

    private Task Cerrar() => OnCerrar.InvokeAsync();

    private Task Tecla(KeyboardEventArgs e) => e.Key == "Escape" ? Cerrar() : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Visible) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sz-velo");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "sz-dialogo esc-ventana" + (Ancha ? " esc-ventana--ancha" : ""));
        __builder.AddAttribute(5, "role", "dialog");
        __builder.AddAttribute(6, "aria-modal", "true");
        __builder.AddAttribute(7, "aria-labelledby", _idTitulo);
        // tabindex -1 lets the box take focus from code, so FocusAsync works and Escape presses
        // reach the onkeydown handler.
        __builder.AddAttribute(8, "tabindex", "-1");
        // Stops clicks inside the dialog from bubbling up to the backdrop handler, which would
        // otherwise close the window.
        __builder.AddEventStopPropagationAttribute(9, "onclick", true);
        __builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Tecla));
        __builder.AddElementReferenceCapture(11, r => _caja = r);

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "esc-ventana__cabecera");
        __builder.OpenElement(14, "h2");
        __builder.AddAttribute(15, "class", "sz-dialogo__titulo");
        __builder.AddAttribute(16, "id", _idTitulo);
        __builder.AddContent(17, Titulo);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n                ");
        __builder.OpenComponent<Boton>(19);
        __builder.AddComponentParameter(20, "Variante", VarianteBoton.Fantasma);
        __builder.AddComponentParameter(21, "Pequeno", true);
        __builder.AddComponentParameter(22, "Icono", "x");
        __builder.AddComponentParameter(23, "SoloIcono", true);
        __builder.AddComponentParameter(24, "EtiquetaAccesible", C["Accion.Cerrar"].Value);
        __builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n            ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "esc-ventana__cuerpo");
        __builder.AddContent(29, ChildContent);
        __builder.CloseElement();
        // The footer wrapper appears only when a Pie fragment is given.
        if (Pie is not null)
        {
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "sz-dialogo__pie");
            __builder.AddContent(32, Pie);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
