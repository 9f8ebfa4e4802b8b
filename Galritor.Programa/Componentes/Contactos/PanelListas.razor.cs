/*
 * Shows the user's contact lists as a table, built by hand in BuildRenderTree, with three dialogs:
 * one to create or rename a list, one to delete it and one to add its contacts to a campaign. The
 * lists come from ServicioContactos when the component starts, and they are loaded again after
 * each save or delete. All three dialogs are rendered on every pass, and their Visible parameter
 * comes from fields. Buttons in the table only set those fields. The confirm handlers call the
 * service and then clear the fields, which closes the dialog on the next render. _error is shared
 * by the edit and campaign dialogs, and it is reset each time either one opens.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;
using TextosComun = Galritor.Textos.Comun;

namespace Galritor.Programa.Componentes.Contactos;

public class PanelListas : ComponentBase
{
    [Inject] ServicioContactos Contactos { get; set; } = default!;
    [Inject] ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] IStringLocalizer<TextosComun> C { get; set; } = default!;

    /// <summary>
    /// Null until the first load finishes. Null shows a loading note, an empty list shows
    /// EstadoVacio, and anything else shows the table.
    /// </summary>
    private List<ResumenLista>? _listas;

    // El diálogo de editar / renombrar.
    private ResumenLista? _edicion;   // null = nueva.
    /// <summary>
    /// Working copies bound to the dialog inputs. The ResumenLista being edited is never changed
    /// directly; new values only appear after the save and the reload that follows it.
    /// </summary>
    private string _nombre = "";
    private string _descripcion = "";
    /// <summary>
    /// Separate from _edicion because a null _edicion already means "new list", so visibility needs
    /// its own flag.
    /// </summary>
    private bool _editando;

    // El de eliminar.
    private ResumenLista? _eliminar;

    // El de apuntar a una campaña.
    private ResumenLista? _apuntar;
    /// <summary>
    /// Filled again by Apuntar each time the dialog opens, holding only campaigns that are not
    /// archived.
    /// </summary>
    private List<CampanaParaElegir> _campanas = new();
    /// <summary>
    /// 0 means no campaign chosen, matching the placeholder option whose value is "0".
    /// </summary>
    private int _campana;

    /// <summary>
    /// Shown under the name field or the campaign select, whichever dialog is open. Editar and
    /// Apuntar both set it back to null.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff frames. The dialogs sit
    /// outside the main div and are emitted on every render whatever state _listas is in.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-pila");
        PintarCabecera(builder);
        if (_listas is null)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "sz-nota");
            builder.AddContent(4, C["Aviso.Cargando"].Value);
            builder.CloseElement();
        }
        else if (_listas.Count == 0)
        {
            builder.OpenComponent<EstadoVacio>(5);
            builder.AddComponentParameter(6, "Icono", "list");
            builder.AddComponentParameter(7, "Titulo", T["Listas.Vacio.Titulo"].Value);
            builder.AddComponentParameter(8, "Texto", T["Listas.Vacio.Texto"].Value);
            builder.CloseComponent();
        }
        else
        {
            PintarTabla(builder, _listas);
        }
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n\n");
        PintarDialogoEdicion(builder);
        builder.AddMarkupContent(10, "\n\n");
        PintarDialogoEliminar(builder);
        builder.AddMarkupContent(11, "\n\n");
        PintarDialogoApuntar(builder);
    }

    private void PintarCabecera(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sz-fila");

        builder.OpenElement(22, "p");
        builder.AddAttribute(23, "class", "sz-nota esc-crece");
        builder.AddContent(24, T["Listas.Explicacion"].Value);
        builder.CloseElement();

        builder.AddMarkupContent(25, "\n        ");

        builder.OpenComponent<Boton>(26);
        builder.AddComponentParameter(27, "Icono", "plus");
        // Passing null opens the edit dialog in create mode, with empty fields.
        builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(null)));
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(0, T["Listas.Nueva"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void PintarTabla(RenderTreeBuilder builder, List<ResumenLista> listas)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "sz-tabla-caja");
        builder.OpenElement(42, "table");
        builder.AddAttribute(43, "class", "sz-tabla");

        builder.OpenElement(44, "thead");
        builder.OpenElement(45, "tr");
        builder.OpenElement(46, "th");
        builder.AddContent(47, T["Listas.Columna.Nombre"].Value);
        builder.CloseElement();
        builder.OpenElement(48, "th");
        builder.AddAttribute(49, "class", "num");
        builder.AddContent(50, T["Listas.Columna.Contactos"].Value);
        builder.CloseElement();
        builder.OpenElement(51, "th");
        builder.AddAttribute(52, "class", "num");
        builder.AddContent(53, T["Listas.Columna.Activos"].Value);
        builder.CloseElement();
        builder.OpenElement(54, "th");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "esc-solo-lector");
        builder.AddContent(57, T["Listas.Columna.Acciones"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(58, "\n                ");

        builder.OpenElement(59, "tbody");
        // Every row reuses sequence numbers 60 to 101 and has no key, so rows are matched by
        // position when the list changes.
        foreach (var l in listas)
        {
            builder.OpenElement(60, "tr");

            builder.OpenElement(61, "td");
            builder.OpenElement(62, "a");
            // The list id goes into the lista query parameter of the contactos link.
            builder.AddAttribute(63, "href", $"contactos?lista={l.Id}");
            builder.OpenElement(64, "b");
            builder.AddContent(65, l.Nombre);
            builder.CloseElement();
            builder.CloseElement();
            // Only a null description is skipped; an empty string still renders an empty note div.
            if (l.Descripcion != null)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "sz-nota");
                builder.AddContent(68, l.Descripcion);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(69, "\n                            ");
            builder.OpenElement(70, "td");
            builder.AddAttribute(71, "class", "num");
            builder.AddContent(72, N(l.Contactos));
            builder.CloseElement();

            builder.AddMarkupContent(73, "\n                            ");
            builder.OpenElement(74, "td");
            builder.AddAttribute(75, "class", "num");
            builder.AddContent(76, N(l.Activos));
            builder.CloseElement();

            builder.AddMarkupContent(77, "\n                            ");
            builder.OpenElement(78, "td");
            builder.AddAttribute(79, "class", "esc-acciones-fila");

            builder.OpenComponent<Boton>(80);
            builder.AddComponentParameter(81, "Pequeno", true);
            builder.AddComponentParameter(82, "Variante", VarianteBoton.Fantasma);
            builder.AddComponentParameter(83, "Icono", "send");
            // Each foreach iteration has its own l, so every row's buttons act on that row's list.
            builder.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apuntar(l)));
            builder.AddAttribute(85, "ChildContent", (RenderFragment)(b => b.AddContent(0, T["Listas.Apuntar"].Value)));
            builder.CloseComponent();

            builder.AddMarkupContent(86, "\n                                ");
            builder.OpenComponent<Boton>(87);
            builder.AddComponentParameter(88, "Pequeno", true);
            builder.AddComponentParameter(89, "Variante", VarianteBoton.Fantasma);
            builder.AddComponentParameter(90, "Icono", "pencil");
            builder.AddComponentParameter(91, "SoloIcono", true);
            builder.AddComponentParameter(92, "EtiquetaAccesible", T["Listas.Renombrar", l.Nombre].Value);
            builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(l)));
            builder.CloseComponent();

            builder.AddMarkupContent(94, "\n                                ");
            builder.OpenComponent<Boton>(95);
            builder.AddComponentParameter(96, "Pequeno", true);
            builder.AddComponentParameter(97, "Variante", VarianteBoton.Fantasma);
            builder.AddComponentParameter(98, "Icono", "trash-2");
            builder.AddComponentParameter(99, "SoloIcono", true);
            builder.AddComponentParameter(100, "EtiquetaAccesible", T["Listas.Eliminar", l.Nombre].Value);
            // Only records the list to delete. The render after the click shows the delete dialog,
            // because its Visible is _eliminar is not null.
            builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _eliminar = l; }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void PintarDialogoEdicion(RenderTreeBuilder builder)
    {
        // The title depends on the mode: "new" when _edicion is null, otherwise the rename text
        // with the current name.
        var titulo = _edicion is null
            ? T["Listas.Nueva"].Value
            : T["Listas.Renombrar", _edicion.Nombre].Value;

        builder.OpenComponent<DialogoConfirmacion>(120);
        builder.AddComponentParameter(121, "Visible", _editando);
        builder.AddComponentParameter(122, "Titulo", titulo);
        builder.AddComponentParameter(123, "TextoConfirmar", C["Accion.Guardar"].Value);
        builder.AddComponentParameter(124, "OnConfirmar", EventCallback.Factory.Create(this, GuardarAsync));
        // Cancel only hides the dialog and leaves _edicion, _nombre and _descripcion as they are.
        // The next Editar call overwrites all of them.
        builder.AddComponentParameter(125, "OnCancelar", EventCallback.Factory.Create(this, () => { _editando = false; }));
        builder.AddAttribute(126, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Campo>(0);
            contenido.AddComponentParameter(1, "Id", "lista-nombre");
            contenido.AddComponentParameter(2, "Etiqueta", T["Listas.Nombre"].Value);
            contenido.AddComponentParameter(3, "Error", _error);
            contenido.AddAttribute(4, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(0, "input");
                campo.AddAttribute(1, "class", "sz-entrada");
                campo.AddAttribute(2, "id", "lista-nombre");
                // The length limit is enforced by the browser only. GuardarAsync checks that the
                // name is not blank, but not its length.
                campo.AddAttribute(3, "maxlength", "100");
                // These three calls are the manual form of a two-way binding. The value is
                // formatted from the field, the change binder writes the typed text back, and
                // SetUpdatesAttributeName tells the renderer that the browser changes value
                // itself. The field updates on change, not on each keystroke.
                campo.AddAttribute(4, "value", BindConverter.FormatValue(_nombre));
                campo.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => { _nombre = valor; }, _nombre));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            contenido.CloseComponent();

            contenido.AddMarkupContent(5, "\n        ");

            contenido.OpenComponent<Campo>(6);
            contenido.AddComponentParameter(7, "Id", "lista-descripcion");
            contenido.AddComponentParameter(8, "Etiqueta", T["Listas.Descripcion"].Value);
            contenido.AddAttribute(9, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(0, "input");
                campo.AddAttribute(1, "class", "sz-entrada");
                campo.AddAttribute(2, "id", "lista-descripcion");
                campo.AddAttribute(3, "maxlength", "200");
                campo.AddAttribute(4, "value", BindConverter.FormatValue(_descripcion));
                campo.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => { _descripcion = valor; }, _descripcion));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            contenido.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void PintarDialogoEliminar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogoConfirmacion>(140);
        builder.AddComponentParameter(141, "Visible", _eliminar is not null);
        // While no list is selected, the title still gets a non-null argument even though the
        // dialog is hidden.
        builder.AddComponentParameter(142, "Titulo", T["Listas.Eliminar", _eliminar?.Nombre ?? ""].Value);
        builder.AddComponentParameter(143, "TextoConfirmar", T["Listas.Eliminar.Boton"].Value);
        builder.AddComponentParameter(144, "Peligroso", true);
        builder.AddComponentParameter(145, "OnConfirmar", EventCallback.Factory.Create(this, EliminarAsync));
        builder.AddComponentParameter(146, "OnCancelar", EventCallback.Factory.Create(this, () => { _eliminar = null; }));
        builder.AddAttribute(147, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenElement(0, "p");
            // The count passed to Plurales.Plural is the list's total contact count, or 0 when
            // nothing is selected.
            contenido.AddContent(1, Plurales.Plural(T, "Listas.Eliminar.Que", _eliminar?.Contactos ?? 0));
            contenido.CloseElement();
        }));
        builder.AddAttribute(148, "NoPasa", (RenderFragment)(b => b.AddContent(0, T["Listas.Eliminar.NoPasa"].Value)));
        builder.CloseComponent();
    }

    private void PintarDialogoApuntar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogoConfirmacion>(160);
        builder.AddComponentParameter(161, "Visible", _apuntar is not null);
        builder.AddComponentParameter(162, "Titulo", T["Listas.Apuntar.Titulo", _apuntar?.Nombre ?? ""].Value);
        builder.AddComponentParameter(163, "TextoConfirmar", T["Listas.Apuntar.Boton"].Value);
        builder.AddComponentParameter(164, "OnConfirmar", EventCallback.Factory.Create(this, ApuntarAsync));
        builder.AddComponentParameter(165, "OnCancelar", EventCallback.Factory.Create(this, () => { _apuntar = null; }));
        builder.AddAttribute(166, "ChildContent", (RenderFragment)(contenido =>
        {
            // With no active campaigns only a message is shown. Confirming then goes through
            // ApuntarAsync, which just closes the dialog.
            if (_campanas.Count == 0)
            {
                contenido.OpenElement(0, "p");
                contenido.AddContent(1, T["Listas.Apuntar.SinCampanas"].Value);
                contenido.CloseElement();
                return;
            }

            contenido.OpenComponent<Campo>(2);
            contenido.AddComponentParameter(3, "Id", "lista-campana");
            contenido.AddComponentParameter(4, "Etiqueta", T["Masiva.Destino.Campana"].Value);
            contenido.AddComponentParameter(5, "Error", _error);
            contenido.AddAttribute(6, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(0, "select");
                campo.AddAttribute(1, "class", "sz-entrada");
                campo.AddAttribute(2, "id", "lista-campana");
                // The binder converts the chosen option's value text back to an int. Picking the
                // placeholder gives 0, which ApuntarAsync rejects.
                campo.AddAttribute(3, "value", BindConverter.FormatValue(_campana));
                campo.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { _campana = valor; }, _campana));
                campo.SetUpdatesAttributeName("value");

                campo.OpenElement(5, "option");
                campo.AddAttribute(6, "value", "0");
                campo.AddContent(7, T["Masiva.Elegir"].Value);
                campo.CloseElement();

                foreach (var c in _campanas)
                {
                    campo.OpenElement(8, "option");
                    campo.AddAttribute(9, "value", c.Id);
                    campo.AddContent(10, c.Nombre);
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            contenido.CloseComponent();

            contenido.AddMarkupContent(7, "\n            ");

            contenido.OpenElement(8, "p");
            // This count uses the list's active contacts, not its total, unlike the delete dialog.
            contenido.AddContent(9, Plurales.Plural(T, "Listas.Apuntar.Que", _apuntar?.Activos ?? 0));
            contenido.CloseElement();
        }));
        builder.AddAttribute(167, "NoPasa", (RenderFragment)(b => b.AddContent(0, T["Masiva.ApuntarACampana.NoPasa"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The first render happens before this load completes, which is when the loading note appears.
    /// </summary>
    protected override async Task OnInitializedAsync() => await CargarAsync();

    private async Task CargarAsync()
        => _listas = await Contactos.ListasAsync();

    /// <summary>
    /// Copies the list's current values into the working fields, or empties them for a new list,
    /// before showing the dialog.
    /// </summary>
    private void Editar(ResumenLista? l)
    {
        _edicion = l;
        _nombre = l?.Nombre ?? "";
        _descripcion = l?.Descripcion ?? "";
        _error = null;
        _editando = true;
    }

    /// <summary>
    /// A blank or whitespace-only name sets the error and keeps the dialog open without calling the
    /// service. A null _edicion passes a null id, meaning a new list. Only NombreRepetidoException
    /// is turned into a message; other exceptions from the service are not caught here.
    /// </summary>
    private async Task GuardarAsync()
    {
        if (string.IsNullOrWhiteSpace(_nombre))
        {
            _error = T["Masiva.Error.Nombre"].Value;
            return;
        }
        try
        {
            await Contactos.GuardarListaAsync(_edicion?.Id, _nombre, _descripcion);
            // Hiding the dialog before the reload lets the render at the reload's await already
            // show it closed. If GuardarListaAsync throws, this line is never reached, so the
            // dialog stays open showing the error.
            _editando = false;
            await CargarAsync();
        }
        catch (NombreRepetidoException)
        {
            _error = T["Masiva.Error.Repetido"].Value;
        }
    }

    private async Task EliminarAsync()
    {
        // Returns without doing anything when confirm fires with no list selected.
        if (_eliminar is null)
        {
            return;
        }
        await Contactos.EliminarListaAsync(_eliminar.Id);
        // The name is read for the notification before _eliminar is cleared on the next line.
        Notificaciones.Mostrar(T["Listas.Eliminada", _eliminar.Nombre]);
        _eliminar = null;
        await CargarAsync();
    }

    /// <summary>
    /// Returns a Task so the event callback awaits it. Campaigns are fetched before _apuntar is
    /// set, so the dialog first appears with its options already in place.
    /// </summary>
    private async Task Apuntar(ResumenLista l)
    {
        // Archived campaigns are dropped, so they can never be chosen as a target.
        _campanas = (await Contactos.CampanasAsync()).Where(c => !c.Archivada).ToList();
        // The selection and any old error are reset each time, so a previous choice does not carry
        // over to another list.
        _campana = 0;
        _error = null;
        _apuntar = l;
    }

    private async Task ApuntarAsync()
    {
        if (_apuntar is null)
        {
            return;
        }
        // With nothing to choose from, confirm acts as a close.
        if (_campanas.Count == 0)
        {
            _apuntar = null;
            return;
        }
        // Catches the placeholder value 0. For example, opening the dialog and confirming straight
        // away leaves _campana at 0 and shows the error.
        if (_campana <= 0)
        {
            _error = T["Masiva.Error.Destino.Campana"].Value;
            return;
        }
        // n is the count the service returns, and it is used only to pluralise the notification.
        // The dialog closes only after the call succeeds.
        var n = await Contactos.ApuntarListaAsync(_apuntar.Id, _campana);
        Notificaciones.Mostrar(Plurales.Plural(T, "Masiva.Hecho", n));
        _apuntar = null;
    }

    /// <summary>
    /// Current-culture number with group separators and no decimals. For example, 12345 becomes
    /// "12,345" in en-US and "12.345" in es-ES.
    /// </summary>
    private static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
}
