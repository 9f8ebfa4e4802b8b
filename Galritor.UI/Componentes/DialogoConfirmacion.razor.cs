/*
 * Renders nothing while Visible is false; when shown, builds a backdrop holding a dialog box with
 * a title, a body, an optional block about what does not happen, and a footer with cancel and
 * confirm buttons. A backdrop click, the cancel button and Escape inside the box all go through
 * Cancelar to OnCancelar, while the confirm button raises OnConfirmar. The component never changes
 * Visible itself, so the parent must hide it from those callbacks. OnParametersSet notices the
 * switch from hidden to shown and sets a flag, and OnAfterRenderAsync uses that flag to focus the
 * box once it exists.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Galritor.Textos;

namespace Galritor.UI.Componentes;

/// <summary>
/// Diálogo de confirmación: qué se pierde y qué
/// pasa, dos salidas reversibles, Escape y clic en el velo equivalen a cancelar
/// y el foco entra en el diálogo al abrirse.
/// </summary>
public class DialogoConfirmacion : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter, EditorRequired] public string Titulo { get; set; } = "";

    /// <summary>Etiqueta de la acción de confirmar.</summary>
    [Parameter, EditorRequired] public string TextoConfirmar { get; set; } = "";

    /// <summary>Etiqueta de la acción de cancelar. Si es null, el recurso comun Accion.Cancelar.</summary>
    [Parameter] public string? TextoCancelar { get; set; }
    [Parameter] public bool Peligroso { get; set; }

    /// <summary>Lo que no pasa se dice para tranquilizar.</summary>
    [Parameter] public RenderFragment? NoPasa { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback OnConfirmar { get; set; }
    [Parameter] public EventCallback OnCancelar { get; set; }

    /// <summary>
    /// Used only for fallback texts: the label of the block about what does not happen, and the
    /// cancel label when TextoCancelar is null.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> T { get; set; } = null!;

    // Aleatorio por instancia, no fijo: si se montan dos velos a la vez con el
    // mismo id, aria-labelledby apuntaría al título del otro diálogo.
    private readonly string IdTitulo = "dialogo-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree, so it only points at a live element
    /// after a render with Visible set to true.
    /// </summary>
    private ElementReference _caja;
    /// <summary>
    /// A pending focus request, set on the hidden-to-shown transition and cleared once it is used.
    /// </summary>
    private bool _enfocar;
    private bool _visibleAntes;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden no markup exists, so _caja no longer points at a rendered element.
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-velo");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sz-dialogo");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", IdTitulo);
        // A tabindex of -1 lets FocusAsync focus the box without adding it to the tab order.
        builder.AddAttribute(8, "tabindex", "-1");
        // Stops clicks inside the box, including the button clicks, from bubbling up to the
        // backdrop's handler and also cancelling.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Tecla));
        builder.AddElementReferenceCapture(11, referencia => _caja = referencia);

        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "class", "sz-dialogo__titulo");
        builder.AddAttribute(14, "id", IdTitulo);
        builder.AddContent(15, Titulo);
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sz-dialogo__cuerpo");
        builder.AddContent(18, ChildContent);
        builder.CloseElement();

        if (NoPasa != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sz-dialogo__no-pasa");
            builder.OpenComponent<Icono>(21);
            builder.AddComponentParameter(22, "Nombre", "circle-check");
            builder.CloseComponent();
            builder.OpenElement(23, "span");
            builder.OpenElement(24, "b");
            builder.AddContent(25, T["Dialogo.LoQueNoPasa"].Value);
            builder.CloseElement();
            builder.AddContent(26, " ");
            builder.AddContent(27, NoPasa);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "sz-dialogo__pie");

        builder.OpenComponent<Boton>(30);
        builder.AddComponentParameter(31, "Variante", VarianteBoton.Fantasma);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(contenido =>
            contenido.AddContent(34, TextoCancelar ?? T["Accion.Cancelar"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<Boton>(35);
        builder.AddComponentParameter(36, "Variante", Peligroso ? VarianteBoton.Peligro : VarianteBoton.Primario);
        builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirmar));
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(contenido =>
            contenido.AddContent(39, TextoConfirmar)));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // For example, false then true sets the flag, but true then true does not, so parameter
        // updates while open do not pull focus back.
        if (Visible && !_visibleAntes) _enfocar = true;
        _visibleAntes = Visible;
    }

    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        // Visible is checked again because it may have turned false before this render.
        if (_enfocar && Visible)
        {
            _enfocar = false;
            // An InvalidOperationException from the focus call is swallowed, so the dialog stays
            // open without focus instead of faulting the render.
            try { await _caja.FocusAsync(); }
            catch (InvalidOperationException) { }
        }
    }

    private Task Confirmar() => OnConfirmar.InvokeAsync();
    private Task Cancelar() => OnCancelar.InvokeAsync();

    /// <summary>
    /// Only the "Escape" key value cancels; any other key does nothing.
    /// </summary>
    private Task Tecla(KeyboardEventArgs e) => e.Key == "Escape" ? Cancelar() : Task.CompletedTask;
}
