/*
 * Renders the erasure dialog by wrapping DialogoConfirmacion and filling it with fields for the
 * requester, the reason, the certificate language and the typed confirmation word. Each time the
 * parent switches Visible from false to true, OnParametersSet resets those fields. Confirming
 * calls ServicioContactos.BorrarAsync and hands its report, requester and language to OnBorrado. A
 * ConfirmacionIncorrectaException instead becomes an error message shown under the word field.
 */
using Galritor.Core.Contactos;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// Pregunta de seguridad antes del derecho de supresión (RGPD art. 17). Pide quién lo
/// solicita, el motivo, el idioma de la certificación y escribir la palabra de
/// confirmación en el idioma de la aplicación.
/// </summary>
public class DialogoBorradoRgpd : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter, EditorRequired] public int IdContacto { get; set; }
    [Parameter] public string Email { get; set; } = "";
    [Parameter] public string? IdiomaContacto { get; set; }
    /// <summary>El informe del borrado, quién lo solicitó y el idioma de la certificación.</summary>
    [Parameter] public EventCallback<(InformeBorrado Borrado, string Solicitante, string Idioma)> OnBorrado { get; set; }
    [Parameter] public EventCallback OnCancelar { get; set; }

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    /// <summary>
    /// Read again on every use, so the expected word and the messages that show it follow the
    /// application language, not the contact's language.
    /// </summary>
    private string Palabra => BorradoDefinitivo.PalabraConfirmacion(Preferencias.Idioma);

    private string _solicitante = "";
    private string _motivo = "";
    private string _palabra = "";
    private string _idioma = "es";
    private string? _error;
    private bool _borrando;
    /// <summary>
    /// Last Visible value seen. Fields are reset only when the dialog goes from hidden to shown.
    /// </summary>
    private bool _abierto;

    protected override void OnParametersSet()
    {
        // Re-renders by the parent while the dialog stays open arrive here with Visible unchanged
        // and return at once, so what the user has typed is kept. For example, false→true resets
        // the fields, but true→true does not.
        if (Visible == _abierto) return;
        _abierto = Visible;
        // On closing, only the new state is recorded. Field values stay until the next opening
        // clears them.
        if (!Visible) return;

        // The requester field is prefilled with localized text so it is never empty on opening.
        _solicitante = T["Borrado.ElInteresado"];
        _motivo = _palabra = "";
        _error = null;
        // The certificate language defaults to the contact's normalized language. If Normalizar
        // gives null, it falls back to the application language.
        _idioma = Idiomas.Normalizar(IdiomaContacto) ?? Preferencias.Idioma;
    }

    private async Task BorrarAsync()
    {
        // Stops a second click from starting another deletion while the first one is still
        // awaiting.
        if (_borrando) return;
        _borrando = true;
        try
        {
            // OnBorrado runs only if the service call returns without throwing. A reason that is
            // blank or only whitespace is sent as null; any other reason is trimmed.
            await OnBorrado.InvokeAsync(await Contactos.BorrarAsync(
                IdContacto, _solicitante, _palabra, _idioma,
                string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(), Preferencias.Idioma));
        }
        catch (ConfirmacionIncorrectaException)
        {
            // The message includes the expected word and reaches the word field through its Error
            // parameter. Any other exception passes through after the finally block.
            _error = T["Borrado.PalabraMal", Palabra].Value;
        }
        finally
        {
            // Runs on success and on failure, so the button label goes back to normal and the
            // dialog can be tried again.
            _borrando = false;
        }
    }

    /// <summary>
    /// The render tree is written by hand, and each sequence number is a fixed constant tied to its
    /// position in the code. Blazor's diffing depends on this, so new nodes need new numbers rather
    /// than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogoConfirmacion>(0);
        builder.AddComponentParameter(1, "Visible", Visible);
        builder.AddComponentParameter(2, "Titulo", T["Borrado.Titulo"].Value);
        builder.AddComponentParameter(3, "TextoConfirmar",
            _borrando ? T["Borrado.Borrando"].Value : T["Borrado.Boton"].Value);
        builder.AddComponentParameter(4, "Peligroso", true);
        // Passing this as the receiver makes the component re-render after BorrarAsync, so the
        // label and any error appear.
        builder.AddComponentParameter(5, "OnConfirmar", EventCallback.Factory.Create(this, BorrarAsync));
        builder.AddComponentParameter(6, "OnCancelar", EventCallback.Factory.Create(this, OnCancelar));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenElement(8, "p");
            contenido.AddContent(9, T["Borrado.Que", Email].Value);
            contenido.CloseElement();
            contenido.AddMarkupContent(10, "\r\n        ");

            // Quién lo solicita
            contenido.OpenComponent<Campo>(11);
            contenido.AddComponentParameter(12, "Id", "borrado-solicitante");
            contenido.AddComponentParameter(13, "Etiqueta", T["Borrado.Solicitante"].Value);
            contenido.AddComponentParameter(14, "Ayuda", T["Borrado.Solicitante.Ayuda"].Value);
            contenido.AddAttribute(15, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(16, "input");
                campo.AddAttribute(17, "class", "sz-entrada");
                campo.AddAttribute(18, "id", "borrado-solicitante");
                campo.AddAttribute(19, "maxlength", "200");
                campo.AddAttribute(20, "aria-describedby", Campo.IdDescripcion("borrado-solicitante"));
                // Setting value, an onchange binder and SetUpdatesAttributeName together does what
                // @bind does: it formats the field and writes edits back to _solicitante.
                campo.AddAttribute(21, "value", BindConverter.FormatValue(_solicitante));
                campo.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(valor => _solicitante = valor), _solicitante));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            contenido.CloseComponent();
            contenido.AddMarkupContent(23, "\r\n        ");

            // Motivo
            contenido.OpenComponent<Campo>(24);
            contenido.AddComponentParameter(25, "Id", "borrado-motivo");
            contenido.AddComponentParameter(26, "Etiqueta", T["Masiva.Motivo"].Value);
            contenido.AddAttribute(27, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(28, "input");
                campo.AddAttribute(29, "class", "sz-entrada");
                campo.AddAttribute(30, "id", "borrado-motivo");
                campo.AddAttribute(31, "maxlength", "200");
                campo.AddAttribute(32, "value", BindConverter.FormatValue(_motivo));
                campo.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(valor => _motivo = valor), _motivo));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            contenido.CloseComponent();
            contenido.AddMarkupContent(34, "\r\n        ");

            // Idioma de la certificación
            contenido.OpenComponent<Campo>(35);
            contenido.AddComponentParameter(36, "Id", "borrado-idioma");
            contenido.AddComponentParameter(37, "Etiqueta", T["Borrado.IdiomaCertificado"].Value);
            contenido.AddAttribute(38, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(39, "select");
                campo.AddAttribute(40, "class", "sz-entrada");
                campo.AddAttribute(41, "id", "borrado-idioma");
                campo.AddAttribute(42, "value", BindConverter.FormatValue(_idioma));
                campo.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(valor => _idioma = valor), _idioma));
                campo.SetUpdatesAttributeName("value");
                // Each option reuses the same sequence numbers on every loop pass, which is how
                // Blazor expects loops to be written.
                foreach (string codigo in Idiomas.Todos)
                {
                    campo.OpenElement(44, "option");
                    campo.AddAttribute(45, "value", codigo);
                    campo.AddContent(46, Idiomas.Autonimo(codigo));
                    campo.CloseElement();
                }
                campo.CloseElement();
            }));
            contenido.CloseComponent();
            contenido.AddMarkupContent(47, "\r\n        ");

            // Palabra de confirmación
            contenido.OpenComponent<Campo>(48);
            contenido.AddComponentParameter(49, "Id", "borrado-palabra");
            contenido.AddComponentParameter(50, "Etiqueta", T["Borrado.Escribe", Palabra].Value);
            // Null hides the error. Once set, it stays shown until the dialog is opened again,
            // even while the user corrects the word.
            contenido.AddComponentParameter(51, "Error", _error);
            contenido.AddAttribute(52, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(53, "input");
                campo.AddAttribute(54, "class", "sz-entrada");
                campo.AddAttribute(55, "id", "borrado-palabra");
                campo.AddAttribute(56, "autocomplete", "off");
                campo.AddAttribute(57, "value", BindConverter.FormatValue(_palabra));
                // Uses oninput instead of onchange, so _palabra holds the latest keystroke when
                // Confirm is pressed, even if the field has not lost focus.
                campo.AddAttribute(58, "oninput", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(valor => _palabra = valor), _palabra));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            contenido.CloseComponent();
        }));
        // A second fragment passed to DialogoConfirmacion, holding only the localized
        // Borrado.NoPasa text.
        builder.AddAttribute(59, "NoPasa", (RenderFragment)(aviso =>
        {
            aviso.AddContent(60, T["Borrado.NoPasa"].Value);
        }));
        builder.CloseComponent();
    }
}
