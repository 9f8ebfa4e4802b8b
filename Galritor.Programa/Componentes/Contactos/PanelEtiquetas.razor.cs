/*
 * Renders the business's labels as a list, and shows two confirmation dialogs that work through
 * the component's shared fields. Each list row links to the contacts filtered by that label, shows
 * its contact count, and has edit and delete buttons. The list is loaded from the contacts service
 * on initialization and reloaded after each successful save or delete. The add and edit buttons go
 * through Editar, which fills the edit fields and opens the first dialog, whose confirm runs
 * GuardarAsync. The delete button only records the label in _eliminar, which makes the second
 * dialog visible, and its confirm runs EliminarAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;
using Galritor.Programa.Componentes;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// El panel que administra las etiquetas del negocio. Se crean, se editan y se
/// eliminan aquí; cada una enlaza a los contactos que la llevan.
/// </summary>
public class PanelEtiquetas : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    /// <summary>
    /// Null until the first CargarAsync finishes, which is what makes the render show the loading
    /// note instead of the empty state.
    /// </summary>
    private List<ResumenEtiqueta>? _etiquetas;
    private ResumenEtiqueta? _edicion;          // null, con el diálogo abierto, es una etiqueta nueva
    /// <summary>
    /// The label awaiting delete confirmation; being non-null is the only thing that makes the
    /// delete dialog visible.
    /// </summary>
    private ResumenEtiqueta? _eliminar;
    /// <summary>
    /// Drives the edit dialog's visibility separately from _edicion, because a null _edicion is
    /// also a valid open state for a new label.
    /// </summary>
    private bool _editando;
    /// <summary>
    /// Validation message shown under the name field; Editar clears it each time the dialog opens.
    /// </summary>
    private string? _error;
    private string _nombre = "";
    /// <summary>
    /// Colour number from 1 to 6, matching the radio options built in the dialog and the
    /// esc-etiqueta--N class suffix.
    /// </summary>
    private int _color = 1;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed for each call site so the renderer can match frames between
        // renders; the numbers repeat inside loops by design.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-pila");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sz-fila");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "sz-nota esc-crece");
        builder.AddContent(6, T["Etiquetas.Explicacion"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenComponent<Boton>(8);
        builder.AddComponentParameter(9, "Icono", "plus");
        builder.AddComponentParameter(10, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { Editar(null); }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.AddContent(12, T["Etiquetas.Nueva"].Value);
        }));
        builder.CloseComponent();
        builder.CloseElement();

        if (_etiquetas is null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "sz-nota");
            builder.AddContent(15, C["Aviso.Cargando"].Value);
            builder.CloseElement();
        }
        else if (_etiquetas.Count == 0)
        {
            builder.OpenComponent<EstadoVacio>(16);
            builder.AddComponentParameter(17, "Icono", "tag");
            builder.AddComponentParameter(18, "Titulo", T["Etiquetas.Vacio.Titulo"].Value);
            builder.AddComponentParameter(19, "Texto", T["Etiquetas.Vacio.Texto"].Value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(20, "ul");
            builder.AddAttribute(21, "class", "esc-etiquetas");
            foreach (var e in _etiquetas)
            {
                builder.OpenElement(22, "li");
                builder.AddAttribute(23, "class", "esc-etiquetas__una");

                builder.OpenElement(24, "a");
                // The colour number becomes a CSS modifier, and the Id feeds the contacts page's
                // query string, so clicking a label opens its filtered contact list.
                builder.AddAttribute(25, "class", $"esc-etiqueta esc-etiqueta--{e.Color}");
                builder.AddAttribute(26, "href", $"contactos?etiqueta={e.Id}");
                builder.AddContent(27, e.Nombre);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n");

                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "sz-nota");
                builder.AddContent(31, Plurales.Plural(T, "Etiquetas.Contactos", e.Contactos));
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n");

                builder.OpenComponent<Boton>(33);
                builder.AddComponentParameter(34, "Pequeno", true);
                builder.AddComponentParameter(35, "Variante", VarianteBoton.Fantasma);
                builder.AddComponentParameter(36, "Icono", "pencil");
                builder.AddComponentParameter(37, "SoloIcono", true);
                builder.AddComponentParameter(38, "EtiquetaAccesible", T["Etiquetas.Editar", e.Nombre].Value);
                builder.AddComponentParameter(39, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { Editar(e); }));
                builder.CloseComponent();
                builder.AddMarkupContent(40, "\n");

                builder.OpenComponent<Boton>(41);
                builder.AddComponentParameter(42, "Pequeno", true);
                builder.AddComponentParameter(43, "Variante", VarianteBoton.Fantasma);
                builder.AddComponentParameter(44, "Icono", "trash-2");
                builder.AddComponentParameter(45, "SoloIcono", true);
                builder.AddComponentParameter(46, "EtiquetaAccesible", T["Etiquetas.Eliminar", e.Nombre].Value);
                builder.AddComponentParameter(47, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _eliminar = e; }));
                builder.CloseComponent();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n\n");

        // Diálogo para crear o editar una etiqueta.
        builder.OpenComponent<DialogoConfirmacion>(49);
        builder.AddComponentParameter(50, "Visible", _editando);
        // A null _edicion means the dialog is creating, so the title switches between the new and
        // edit texts.
        builder.AddComponentParameter(51, "Titulo", _edicion is null
            ? T["Etiquetas.Nueva"].Value
            : T["Etiquetas.Editar", _edicion.Nombre].Value);
        builder.AddComponentParameter(52, "TextoConfirmar", C["Accion.Guardar"].Value);
        builder.AddComponentParameter(53, "OnConfirmar", EventCallback.Factory.Create(this, GuardarAsync));
        builder.AddComponentParameter(54, "OnCancelar",
            EventCallback.Factory.Create(this, () => { _editando = false; }));
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(dialogo =>
        {
            dialogo.OpenComponent<Campo>(56);
            dialogo.AddComponentParameter(57, "Id", "etiqueta-nombre");
            dialogo.AddComponentParameter(58, "Etiqueta", T["Etiquetas.Nombre"].Value);
            dialogo.AddComponentParameter(59, "Error", _error);
            dialogo.AddAttribute(60, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(61, "input");
                campo.AddAttribute(62, "class", "sz-entrada");
                campo.AddAttribute(63, "id", "etiqueta-nombre");
                campo.AddAttribute(64, "maxlength", "60");
                // The value and onchange binder together give two-way binding, so _nombre updates
                // only when the input fires change, not on every keystroke.
                campo.AddAttribute(65, "value", BindConverter.FormatValue(_nombre));
                campo.AddAttribute(66, "onchange",
                    EventCallback.Factory.CreateBinder(this, (string valor) => { _nombre = valor; }, _nombre));
                // Tells the renderer that the binder updates the value attribute, so re-renders
                // keep the browser's typed text and the field in sync.
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            dialogo.CloseComponent();
            dialogo.AddMarkupContent(67, "\n");

            dialogo.OpenElement(68, "fieldset");
            dialogo.AddAttribute(69, "class", "esc-opciones");
            dialogo.OpenElement(70, "legend");
            dialogo.AddAttribute(71, "class", "sz-etiqueta");
            dialogo.AddContent(72, T["Etiquetas.Color"].Value);
            dialogo.CloseElement();
            for (var i = 1; i <= 6; i++)
            {
                // Copies the loop variable; a for loop shares i across iterations, so without this
                // copy every radio's lambda would set _color to 7.
                var color = i;
                dialogo.OpenElement(73, "label");
                dialogo.AddAttribute(74, "class",
                    $"esc-color-etiqueta esc-etiqueta--{color}{(_color == color ? " elegida" : "")}");
                dialogo.OpenElement(75, "input");
                dialogo.AddAttribute(76, "type", "radio");
                dialogo.AddAttribute(77, "name", "etiqueta-color");
                dialogo.AddAttribute(78, "checked", _color == color);
                dialogo.AddAttribute(79, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _color = color; }));
                dialogo.CloseElement();
                dialogo.AddMarkupContent(80, "\n");
                dialogo.OpenElement(81, "span");
                dialogo.AddContent(82, T["Etiquetas.Color." + color].Value);
                dialogo.CloseElement();
                dialogo.CloseElement();
            }
            dialogo.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(83, "\n\n");

        // Diálogo para confirmar la eliminación.
        builder.OpenComponent<DialogoConfirmacion>(84);
        builder.AddComponentParameter(85, "Visible", _eliminar is not null);
        // The dialog is rendered even while hidden, so the name falls back to an empty string when
        // _eliminar is null.
        builder.AddComponentParameter(86, "Titulo", T["Etiquetas.Eliminar", _eliminar?.Nombre ?? ""].Value);
        builder.AddComponentParameter(87, "TextoConfirmar", T["Etiquetas.Eliminar.Boton"].Value);
        builder.AddComponentParameter(88, "Peligroso", true);
        builder.AddComponentParameter(89, "OnConfirmar", EventCallback.Factory.Create(this, EliminarAsync));
        builder.AddComponentParameter(90, "OnCancelar",
            EventCallback.Factory.Create(this, () => { _eliminar = null; }));
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(dialogo =>
        {
            dialogo.OpenElement(92, "p");
            // Uses a count of 0 while no label is selected, for the same reason as the title.
            dialogo.AddContent(93, Plurales.Plural(T, "Etiquetas.Eliminar.Que", _eliminar?.Contactos ?? 0));
            dialogo.CloseElement();
        }));
        builder.AddAttribute(94, "NoPasa", (RenderFragment)(nota =>
        {
            nota.AddContent(95, T["Etiquetas.Eliminar.NoPasa"].Value);
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await CargarAsync();
    }

    private async Task CargarAsync()
    {
        // Replaces the whole list, so the render reflects the service's current state, including
        // counts changed by the last save or delete.
        _etiquetas = await Contactos.EtiquetasAsync();
    }

    // Con null, la etiqueta es nueva.
    private void Editar(ResumenEtiqueta? e)
    {
        _edicion = e;
        _nombre = e?.Nombre ?? "";
        // Existing labels keep their colour; new ones rotate through the six colours by list size,
        // e.g. 8 labels give 8 % 6 + 1 = 3, and an unloaded list gives 1.
        _color = e?.Color ?? (_etiquetas?.Count ?? 0) % 6 + 1;
        _error = null;
        _editando = true;
    }

    private async Task GuardarAsync()
    {
        // Whitespace-only names are rejected locally and the dialog stays open with the message.
        if (string.IsNullOrWhiteSpace(_nombre))
        {
            _error = T["Masiva.Error.Nombre"].Value;
            return;
        }
        try
        {
            // Passes a null id for a new label and the existing Id when editing.
            await Contactos.GuardarEtiquetaAsync(_edicion?.Id, _nombre, _color);
            // The dialog closes before reloading, and only after the service call succeeded.
            _editando = false;
            await CargarAsync();
        }
        catch (NombreRepetidoException)
        {
            _error = T["Masiva.Error.Repetido"].Value;    // ya hay una con ese nombre
        }
    }

    private async Task EliminarAsync()
    {
        // Guards against a confirm arriving after the selection was cleared.
        if (_eliminar is null) return;
        await Contactos.EliminarEtiquetaAsync(_eliminar.Id);
        // Uses _eliminar's name before it is cleared on the next line; if the delete call throws,
        // these steps are skipped and the dialog stays open.
        Notificaciones.Mostrar(T["Etiquetas.Eliminada", _eliminar.Nombre], UI.Componentes.Tono.Bien);
        _eliminar = null;
        await CargarAsync();
    }
}
