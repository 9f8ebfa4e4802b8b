/*
 * Shows the contacts as a QuickGrid table whose rows come page by page from ServicioContactos,
 * with filter controls above it, a selection bar with bulk actions, and a dialog for the chosen
 * action. The filter controls write only to private fields. FiltrarAsync copies those fields into
 * the _filtro snapshot, clears the selection and asks the grid to refresh. The grid then calls
 * ProveerAsync, which queries with that snapshot and stores the total for the counter and the
 * empty state. The selection is either the ids in _elegidos or the _todos flag, which means every
 * row of the current filter; _todos is turned into ids through IdsAsync only when they are needed.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>El listado de contactos: una tabla virtualizada -se pintan solo las filas visibles-
/// con los filtros de arriba y acciones sobre los elegidos.</summary>
public class PanelContactos : ComponentBase, IDisposable
{
    /// <summary>Por defecto la tabla se pinta virtualizada: un <c>&lt;div&gt;</c> de la altura de todas
    /// las filas con solo las visibles dentro, y <c>QuickGrid</c> pide las páginas de una en una.
    /// Con <c>Virtualizar="false"</c> la tabla se pinta sin virtualizar y se recorta en la primera
    /// página aunque haya miles de filas.</summary>
    [Parameter] public bool Virtualizar { get; set; } = true;
    /// <summary>El filtro que llega hecho: la primera página pinta ya con él puesto.</summary>
    [Parameter] public int? Lista { get; set; }
    /// <summary>
    /// Starting tag id, copied into _etiqueta; null becomes 0, which means no tag filter.
    /// </summary>
    [Parameter] public int? Etiqueta { get; set; }
    /// <summary>Un segmento: filtra la tabla por sus condiciones.</summary>
    [Parameter] public int? Segmento { get; set; }
    /// <summary>
    /// Has no dropdown or field of its own: Filtro copies it into IdCampana on every call, so it
    /// always applies, even after QuitarFiltrosAsync.
    /// </summary>
    [Parameter] public int? Campana { get; set; }
    /// <summary>
    /// Goes into the filter unchanged; when it changes, OnParametersSetAsync filters again.
    /// </summary>
    [Parameter] public bool Sacados { get; set; }

    /// <summary>
    /// Common texts, such as state names and the loading notice.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    /// <summary>
    /// Texts for this panel, including the counted Plural messages.
    /// </summary>
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    /// <summary>
    /// Used only by HechoAsync to report how many contacts an action changed.
    /// </summary>
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    /// <summary>
    /// Supplies the option lists, the table pages and the id lists behind "all selected".
    /// </summary>
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    /// <summary>
    /// Filled by the reference capture on the grid's first render and null before that, so every
    /// RefreshDataAsync call checks it first.
    /// </summary>
    private QuickGrid<FilaContacto>? _rejilla;
    /// <summary>
    /// The snapshot that ProveerAsync and IdsAsync query with. It is replaced only at
    /// initialisation and in FiltrarAsync, so the controls change nothing in the query until
    /// FiltrarAsync runs.
    /// </summary>
    private FiltroContactos _filtro = new();
    /// <summary>
    /// Set once to ProveerAsync, so every render passes the grid the same delegate.
    /// OnParametersSetAsync also treats null here as "not initialised yet".
    /// </summary>
    private GridItemsProvider<FilaContacto>? _proveedor;
    /// <summary>
    /// Search box text; it is applied through BuscarAsync after a short pause, not on every
    /// keystroke.
    /// </summary>
    private string _texto = "";
    /// <summary>
    /// Raw value of the state select: "" for all states, an EstadoContacto number, or "malas".
    /// Filtro parses numbers into Estado, and "malas" sets SoloBajasYMalas with a null Estado.
    /// </summary>
    private string _estado = "";
    /// <summary>
    /// Dropdown ids. 0 is the "all" option, and Filtro turns any value that is not positive into a
    /// null id.
    /// </summary>
    private int _lista, _etiqueta, _segmento;
    /// <summary>
    /// Rows ticked one by one. It is only read while _todos is false, and every change of filter
    /// clears it.
    /// </summary>
    private readonly HashSet<int> _elegidos = [];
    /// <summary>
    /// The dropdown for each of these three lists is drawn only when the list is not empty.
    /// </summary>
    private List<ResumenLista> _listas = [];
    private List<ResumenEtiqueta> _etiquetas = [];
    private List<ResumenSegmento> _segmentos = [];
    /// <summary>
    /// Tag lookup for the tags column, rebuilt with every options load.
    /// </summary>
    private Dictionary<int, ResumenEtiqueta> _porId = [];
    /// <summary>
    /// Null until the first page answers, which shows the loading notice instead of a count. 0
    /// shows the empty state below the table.
    /// </summary>
    private int? _total;
    /// <summary>
    /// Header checkbox: every row that matches _filtro, including rows the virtualized grid has not
    /// loaded.
    /// </summary>
    private bool _todos;
    /// <summary>
    /// The bulk action whose dialog is open; null means none.
    /// </summary>
    private AccionMasiva? _accion;
    /// <summary>
    /// Cancels the pending search delay; each keystroke replaces it.
    /// </summary>
    private CancellationTokenSource? _espera;
    /// <summary>
    /// Last Sacados value seen, so OnParametersSetAsync can tell a real change from a plain
    /// re-render.
    /// </summary>
    private bool _sacadosAnterior;
    /// <summary>
    /// Last values of the four id parameters, compared as one tuple for the same purpose.
    /// </summary>
    private (int? Lista, int? Etiqueta, int? Segmento, int? Campana) _parametrosAnterior;

    // Un campo por columna ordenable.
    private readonly GridSort<FilaContacto> _porNombre = GridSort<FilaContacto>.ByAscending(f => f.Nombre);
    /// <summary>
    /// The grid reports the property names of these expressions, and the switch in ProveerAsync
    /// matches on them: renaming a property means changing that switch too.
    /// </summary>
    private readonly GridSort<FilaContacto> _porEmpresa = GridSort<FilaContacto>.ByAscending(f => f.Empresa);
    private readonly GridSort<FilaContacto> _porActividad = GridSort<FilaContacto>.ByAscending(f => f.UltimaActividad);
    /// <summary>
    /// Alta is also the default sort column, newest first (see the Alta column below).
    /// </summary>
    private readonly GridSort<FilaContacto> _porAlta = GridSort<FilaContacto>.ByAscending(f => f.Alta);

    /// <summary>
    /// With the header box ticked, the count is the filter's total, so 1,250 matching rows read as
    /// 1,250 without loading any ids; it is 0 while the total is unknown.
    /// </summary>
    private int Elegidos => _todos ? (_total ?? 0) : _elegidos.Count;

    /// <summary>Los filtros arriba, la línea de lo elegido con sus acciones, la tabla y el diálogo
    /// de la acción abierta.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Un desplegable de ids: listas, etiquetas o segmentos.
        void Desplegable(int secuencia, string id, string clave, string claveTodas, int valor,
            Action<int> poner, IEnumerable<(int Id, string Nombre)> opciones)
        {
            // The region gives each dropdown its own sequence numbers 0–11, so the three calls at
            // 32, 33 and 34 don't collide.
            b.OpenRegion(secuencia);
            b.OpenElement(0, "select");
            b.AddAttribute(1, "class", "sz-entrada");
            b.AddAttribute(2, "id", id);
            b.AddAttribute(3, "aria-label", T[clave].Value);
            // The value 0 selects the leading "all" option.
            b.AddAttribute(4, "value", BindConverter.FormatValue(valor));
            // The binder parses the selected value as an int, stores it through poner and filters
            // again at once.
            b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (Func<int, Task>)(async v =>
            {
                poner(v);
                await FiltrarAsync();
            }), valor));
            // Marks value as the attribute this binder updates, as @bind-generated code does.
            b.SetUpdatesAttributeName("value");
            b.OpenElement(6, "option");
            // Option 0 is the "all" choice, which Filtro turns into a null id.
            b.AddAttribute(7, "value", "0");
            b.AddContent(8, T[claveTodas].Value);
            b.CloseElement();
            foreach (var (idOpcion, nombre) in opciones)
            {
                // Every option reuses sequences 9–11; the loop gives them no keys.
                b.OpenElement(9, "option");
                b.AddAttribute(10, "value", idOpcion);
                b.AddContent(11, nombre);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseRegion();
        }

        // Un botón de la casa, con su texto traducido.
        void BotonAccion(RenderTreeBuilder r, int secuencia, string icono, VarianteBoton variante, string clave,
            bool pequeno = false, string? href = null, EventCallback<MouseEventArgs>? clic = null)
        {
            // The region gives the button its own numbering so it can be placed at any sequence in
            // any builder.
            r.OpenRegion(secuencia);
            r.OpenComponent<Boton>(0);
            // Optional parameters are added only when given, so Boton keeps its own defaults
            // otherwise.
            if (pequeno)
                r.AddComponentParameter(1, "Pequeno", true);
            if (href is not null)
                r.AddComponentParameter(2, "Href", href);
            r.AddComponentParameter(3, "Variante", variante);
            r.AddComponentParameter(4, "Icono", icono);
            if (clic is { } alClicar)
                r.AddComponentParameter(5, "OnClick", alClicar);
            // The caption is the translated text for the key.
            r.AddComponentParameter(6, "ChildContent", (RenderFragment)(h => h.AddContent(0, T[clave].Value)));
            r.CloseComponent();
            r.CloseRegion();
        }

        // Una opción del menú «Más».
        void OpcionMas(int secuencia, AccionMasiva accion, string clave, string? clase = null)
        {
            // Same region pattern as the dropdowns, for the entries of the More menu.
            b.OpenRegion(secuencia);
            b.OpenElement(0, "button");
            b.AddAttribute(1, "type", "button");
            if (clase is not null)
                b.AddAttribute(2, "class", clase);
            // Abrir only sets _accion; the dialog at the end of the render tree opens from that.
            b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Abrir(accion)));
            b.AddContent(4, T[clave].Value);
            b.CloseElement();
            b.CloseRegion();
        }

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "sz-pila");

        // Los filtros.
        b.OpenElement(2, "div");
        // The filter bar, marked as a search landmark.
        b.AddAttribute(3, "class", "esc-filtros");
        b.AddAttribute(4, "role", "search");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "sz-buscador esc-crece");
        b.OpenComponent<Icono>(7);
        b.AddComponentParameter(8, "Nombre", "search");
        b.CloseComponent();
        b.OpenElement(9, "input");
        b.AddAttribute(10, "class", "sz-entrada");
        b.AddAttribute(11, "type", "search");
        b.AddAttribute(12, "id", "contactos-buscar");
        b.AddAttribute(13, "placeholder", T["Contactos.Buscar"].Value);
        b.AddAttribute(14, "aria-label", T["Contactos.Buscar"].Value);
        // oninput fires on every keystroke; BuscarAsync waits before it filters.
        b.AddAttribute(15, "value", _texto);
        b.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, (Func<string, Task>)(async v =>
        {
            _texto = v;
            await BuscarAsync();
        }), _texto));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(17, "select");
        b.AddAttribute(18, "class", "sz-entrada");
        b.AddAttribute(19, "id", "contactos-estado");
        b.AddAttribute(20, "aria-label", T["Contactos.Filtro.Estado"].Value);
        // A change here filters at once, with no delay.
        b.AddAttribute(21, "value", _estado);
        b.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (Func<string, Task>)(async v =>
        {
            _estado = v;
            await FiltrarAsync();
        }), _estado));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(23, "option");
        // "" is the "all states" option: int.TryParse fails on it and it is not "malas", so no
        // state filter applies.
        b.AddAttribute(24, "value", "");
        b.AddContent(25, T["Contactos.Filtro.TodosLosEstados"].Value);
        b.CloseElement();
        foreach (var estado in EstadosContacto.Todos)
        {
            b.OpenElement(26, "option");
            // The enum number as text; Filtro parses it back into EstadoContacto.
            b.AddAttribute(27, "value", (int)estado);
            b.AddContent(28, C[EstadosContacto.Clave(estado)].Value);
            b.CloseElement();
        }
        b.OpenElement(29, "option");
        // Not a number, so Estado stays null and SoloBajasYMalas is set instead.
        b.AddAttribute(30, "value", "malas");
        b.AddContent(31, T["Contactos.Filtro.BajasYMalas"].Value);
        b.CloseElement();
        b.CloseElement();

        if (_listas.Count > 0)
            Desplegable(32, "contactos-lista", "Contactos.Filtro.Lista", "Contactos.Filtro.TodasLasListas",
                _lista, v => _lista = v, _listas.Select(l => (l.Id, l.Nombre)));
        if (_etiquetas.Count > 0)
            Desplegable(33, "contactos-etiqueta", "Contactos.Filtro.Etiqueta", "Contactos.Filtro.TodasLasEtiquetas",
                _etiqueta, v => _etiqueta = v, _etiquetas.Select(e => (e.Id, e.Nombre)));
        // For segments the zero option is labelled "no segment".
        if (_segmentos.Count > 0)
            Desplegable(34, "contactos-segmento", "Contactos.Filtro.Segmento", "Contactos.Filtro.SinSegmento",
                _segmento, v => _segmento = v, _segmentos.Select(s => (s.Id, s.Nombre)));
        b.CloseElement();

        // Lo elegido y sus acciones, o cuántos hay.
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "esc-seleccion");
        b.AddAttribute(37, "aria-live", "polite");
        // With a selection the bar shows its size and the actions. Without one it shows the row
        // count, or the loading notice while _total is null.
        if (Elegidos > 0)
        {
            b.OpenElement(38, "b");
            b.AddContent(39, T.Plural("Contactos.Elegidos", Elegidos));
            b.CloseElement();
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "sz-fila esc-seleccion__acciones");
            BotonAccion(b, 42, "list-plus", VarianteBoton.Fantasma, "Masiva.AnadirALista", pequeno: true,
                clic: EventCallback.Factory.Create<MouseEventArgs>(this, () => Abrir(AccionMasiva.AnadirALista)));
            BotonAccion(b, 43, "tag", VarianteBoton.Fantasma, "Masiva.Etiquetar", pequeno: true,
                clic: EventCallback.Factory.Create<MouseEventArgs>(this, () => Abrir(AccionMasiva.Etiquetar)));
            BotonAccion(b, 44, "send", VarianteBoton.Fantasma, "Masiva.ApuntarACampana", pequeno: true,
                clic: EventCallback.Factory.Create<MouseEventArgs>(this, () => Abrir(AccionMasiva.ApuntarACampana)));
            // A details/summary pair opens the More menu without any script.
            b.OpenElement(45, "details");
            b.AddAttribute(46, "class", "esc-mas");
            b.OpenElement(47, "summary");
            b.AddAttribute(48, "class", "sz-boton sz-boton--fantasma sz-boton--pequeno");
            b.AddContent(49, T["Masiva.Mas"].Value);
            b.CloseElement();
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "esc-mas__menu");
            OpcionMas(52, AccionMasiva.QuitarDeLista, "Masiva.QuitarDeLista");
            OpcionMas(53, AccionMasiva.QuitarEtiqueta, "Masiva.QuitarEtiqueta");
            OpcionMas(54, AccionMasiva.SacarDeCampana, "Masiva.SacarDeCampana");
            // Unsubscribing gets the danger style.
            OpcionMas(55, AccionMasiva.DarDeBaja, "Masiva.DarDeBaja", "esc-peligro");
            b.CloseElement();
            b.CloseElement();
            BotonAccion(b, 56, "x", VarianteBoton.Fantasma, "Contactos.QuitarSeleccion", pequeno: true,
                clic: EventCallback.Factory.Create<MouseEventArgs>(this, QuitarSeleccion));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(57, "span");
            b.AddAttribute(58, "class", "sz-nota");
            // Null means no page has answered yet.
            b.AddContent(59, _total is int cuantos
                ? T.Plural("Contactos.Cuantos", cuantos)
                : C["Aviso.Cargando"].Value);
            b.CloseElement();
        }
        b.CloseElement();

        // La tabla.
        RenderFragment columnas = c =>
        {
            // Checkbox column, with no title and no sorting.
            c.OpenComponent<TemplateColumn<FilaContacto>>(0);
            c.AddComponentParameter(1, "Class", "esc-col-elegir");
            c.AddComponentParameter(2, "HeaderTemplate", (RenderFragment<ColumnBase<FilaContacto>>)(_ => h =>
            {
                h.OpenElement(0, "input");
                h.AddAttribute(1, "type", "checkbox");
                // The header box only shows _todos; ticking single rows never sets it.
                h.AddAttribute(2, "checked", _todos);
                h.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ElegirTodos));
                h.AddAttribute(4, "aria-label", T["Contactos.ElegirTodos"].Value);
                h.CloseElement();
            }));
            c.AddComponentParameter(3, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenElement(0, "input");
                h.AddAttribute(1, "type", "checkbox");
                // Every row shows as ticked while _todos is set, whether or not its id is in
                // _elegidos.
                h.AddAttribute(2, "checked", _todos || _elegidos.Contains(fila.Id));
                h.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (Func<ChangeEventArgs, Task>)(e => ElegirAsync(fila.Id, e.Value is true))));
                // The row's email goes into the label so each checkbox can be told apart.
                h.AddAttribute(4, "aria-label", T["Contactos.Elegir", fila.Email].Value);
                h.CloseElement();
            }));
            c.CloseComponent();

            c.OpenComponent<TemplateColumn<FilaContacto>>(4);
            c.AddComponentParameter(5, "Title", T["Contactos.Columna.Nombre"].Value);
            // Giving a SortBy makes the header clickable for sorting.
            c.AddComponentParameter(6, "SortBy", _porNombre);
            c.AddComponentParameter(7, "Class", "esc-col-nombre");
            c.AddComponentParameter(8, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenElement(0, "a");
                h.AddAttribute(1, "class", "esc-contacto");
                h.AddAttribute(2, "href", $"contactos/{fila.Id}");
                h.OpenElement(3, "b");
                // Falls back to the email when there is no full name; the email is added as a
                // second line only when a name is shown.
                h.AddContent(4, fila.NombreCompleto.Length > 0 ? fila.NombreCompleto : fila.Email);
                h.CloseElement();
                if (fila.NombreCompleto.Length > 0)
                {
                    h.OpenElement(5, "span");
                    h.AddContent(6, fila.Email);
                    h.CloseElement();
                }
                h.CloseElement();
            }));
            c.CloseComponent();

            c.OpenComponent<TemplateColumn<FilaContacto>>(9);
            c.AddComponentParameter(10, "Title", T["Contactos.Columna.Empresa"].Value);
            c.AddComponentParameter(11, "SortBy", _porEmpresa);
            c.AddComponentParameter(12, "Class", "esc-col-empresa");
            c.AddComponentParameter(13, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenElement(0, "span");
                // The title shows the whole company name when the cell is cut short.
                h.AddAttribute(1, "title", fila.Empresa);
                h.AddContent(2, fila.Empresa);
                h.CloseElement();
            }));
            c.CloseComponent();

            // Has no SortBy, so this column cannot be sorted.
            c.OpenComponent<TemplateColumn<FilaContacto>>(14);
            c.AddComponentParameter(15, "Title", T["Contactos.Columna.Estado"].Value);
            c.AddComponentParameter(16, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenComponent<Pastilla>(0);
                h.AddComponentParameter(1, "Tono", EstadosContacto.Tono(fila.Estado));
                h.AddComponentParameter(2, "ChildContent",
                    (RenderFragment)(p => p.AddContent(0, C[EstadosContacto.Clave(fila.Estado)].Value)));
                h.CloseComponent();
            }));
            c.CloseComponent();

            c.OpenComponent<TemplateColumn<FilaContacto>>(17);
            c.AddComponentParameter(18, "Title", T["Contactos.Columna.Etiquetas"].Value);
            c.AddComponentParameter(19, "Class", "esc-col-etiquetas");
            c.AddComponentParameter(20, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                // Ids missing from _porId are skipped, so a tag unknown at the last options load
                // draws nothing.
                foreach (var id in fila.Etiquetas)
                {
                    if (!_porId.TryGetValue(id, out var etiqueta))
                        continue;
                    h.OpenElement(0, "span");
                    // The tag colour becomes a CSS modifier class.
                    h.AddAttribute(1, "class", $"esc-etiqueta esc-etiqueta--{etiqueta.Color}");
                    h.AddContent(2, etiqueta.Nombre);
                    h.CloseElement();
                }
            }));
            c.CloseComponent();

            c.OpenComponent<TemplateColumn<FilaContacto>>(21);
            c.AddComponentParameter(22, "Title", T["Contactos.Columna.Actividad"].Value);
            c.AddComponentParameter(23, "SortBy", _porActividad);
            c.AddComponentParameter(24, "Class", "esc-nowrap");
            c.AddComponentParameter(25, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenElement(0, "span");
                h.AddAttribute(1, "class", "sz-nota");
                // A missing activity date shows a text instead. Dates are converted to the
                // process's local time and formatted as a short date in the current culture.
                h.AddContent(2, fila.UltimaActividad is DateTime actividad
                    ? actividad.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                    : T["Contactos.SinActividad"].Value);
                h.CloseElement();
            }));
            c.CloseComponent();

            c.OpenComponent<TemplateColumn<FilaContacto>>(26);
            c.AddComponentParameter(27, "Title", T["Contactos.Columna.Alta"].Value);
            c.AddComponentParameter(28, "SortBy", _porAlta);
            // Together with the next line, the first request sorts by Alta descending, newest
            // first.
            c.AddComponentParameter(29, "IsDefaultSortColumn", true);
            c.AddComponentParameter(30, "InitialSortDirection", SortDirection.Descending);
            c.AddComponentParameter(31, "Class", "esc-nowrap");
            c.AddComponentParameter(32, "ChildContent", (RenderFragment<FilaContacto>)(fila => h =>
            {
                h.OpenElement(0, "span");
                h.AddAttribute(1, "class", "sz-nota");
                h.AddContent(2, fila.Alta.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
                h.CloseElement();
            }));
            c.CloseComponent();
        };

        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "sz-tabla-caja esc-tabla-virtual");
        b.AddAttribute(62, "tabindex", "-1");
        b.OpenComponent<QuickGrid<FilaContacto>>(63);
        // The grid calls ProveerAsync on its first render and after each RefreshDataAsync or sort
        // change.
        b.AddComponentParameter(64, "ItemsProvider", _proveedor);
        b.AddComponentParameter(65, "Virtualize", Virtualizar);
        // The row height in pixels that the virtualizer assumes when sizing its spacers; rows
        // drawn at another height make the scroll position drift.
        b.AddComponentParameter(66, "ItemSize", 49f);
        // Eight extra rows are rendered beyond each edge of the visible window.
        b.AddComponentParameter(67, "OverscanCount", 8);
        // Keying by Id keeps each row's elements tied to the same contact when the data refreshes.
        b.AddComponentParameter(68, "ItemKey", (Func<FilaContacto, object>)(f => f.Id));
        b.AddComponentParameter(69, "Class", "sz-tabla esc-contactos");
        // A blank theme leaves the styling to the sz-tabla classes.
        b.AddComponentParameter(70, "Theme", "");
        b.AddComponentParameter(71, "ChildContent", columnas);
        // Fills _rejilla; the grid is rendered in every pass, so the reference stays current.
        b.AddComponentReferenceCapture(72, r => _rejilla = (QuickGrid<FilaContacto>)r);
        b.CloseComponent();

        // Only a provider answer of 0 shows this; while loading, _total is null.
        if (_total == 0)
        {
            b.OpenElement(73, "div");
            b.AddAttribute(74, "class", "esc-tabla-vacia");
            // With no filters at all the list is truly empty, so the message offers import and
            // new-contact links; otherwise it offers to clear the filters.
            if (_filtro.SinFiltros)
            {
                b.OpenComponent<EstadoVacio>(75);
                b.AddComponentParameter(76, "Icono", "users");
                b.AddComponentParameter(77, "Titulo", T["Contactos.Vacio.Titulo"].Value);
                b.AddComponentParameter(78, "Texto", T["Contactos.Vacio.Texto"].Value);
                b.AddComponentParameter(79, "Acciones", (RenderFragment)(a =>
                {
                    BotonAccion(a, 0, "upload", VarianteBoton.Normal, "Contactos.Importar", href: "contactos/importar");
                    BotonAccion(a, 1, "user-plus", VarianteBoton.Fantasma, "Contactos.Nuevo", href: "contactos/nuevo");
                }));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<EstadoVacio>(80);
                b.AddComponentParameter(81, "Icono", "search");
                b.AddComponentParameter(82, "Titulo", T["Contactos.NadieConFiltros"].Value);
                b.AddComponentParameter(83, "Acciones", (RenderFragment)(a =>
                    BotonAccion(a, 0, "x", VarianteBoton.Fantasma, "Contactos.QuitarFiltros",
                        clic: EventCallback.Factory.Create<MouseEventArgs>(this, QuitarFiltrosAsync))));
                b.CloseComponent();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // La acción abierta.
        b.OpenComponent<DialogoAccionMasiva>(84);
        b.AddComponentParameter(85, "Accion", _accion);
        // Passed as a function, so the ids are fetched only when the dialog asks; with _todos set
        // they come from IdsAsync on the current filter.
        b.AddComponentParameter(86, "Ids", (Func<Task<IReadOnlyCollection<int>>>)IdsElegidosAsync);
        b.AddComponentParameter(87, "OnHecho", EventCallback.Factory.Create<int>(this, HechoAsync));
        // Cancelling only closes the dialog and keeps the selection.
        b.AddComponentParameter(88, "OnCancelar", EventCallback.Factory.Create(this, () => { _accion = null; }));
        b.CloseComponent();
    }

    /// <summary>
    /// Returns early before initialisation and when no parameter changed, so a parent re-render
    /// doesn't reset what the user picked. Only the dropdowns whose parameter changed are
    /// overwritten: if Lista goes from 3 to 5, _lista becomes 5, but a tag the user chose stays.
    /// Search text and state are kept too.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var parametros = (Lista, Etiqueta, Segmento, Campana);
        if (_proveedor is null || (Sacados == _sacadosAnterior && parametros == _parametrosAnterior))
            return;
        if (Lista != _parametrosAnterior.Lista)
            _lista = Lista ?? 0;
        if (Etiqueta != _parametrosAnterior.Etiqueta)
            _etiqueta = Etiqueta ?? 0;
        if (Segmento != _parametrosAnterior.Segmento)
            _segmento = Segmento ?? 0;
        _sacadosAnterior = Sacados;
        _parametrosAnterior = parametros;
        await FiltrarAsync();
    }

    /// <summary>
    /// Records the parameters as the baseline, so the first OnParametersSetAsync returns early. The
    /// component renders at the first await, so _filtro has to be built before the options load, or
    /// the grid's first page would be fetched unfiltered.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _sacadosAnterior = Sacados;
        _parametrosAnterior = (Lista, Etiqueta, Segmento, Campana);
        _proveedor = ProveerAsync;
        _lista = Lista ?? 0;
        _etiqueta = Etiqueta ?? 0;
        _segmento = Segmento ?? 0;
        _filtro = Filtro();
        await CargarOpcionesAsync();
    }

    /// <summary>Las listas, etiquetas y segmentos para sus filtros, una consulta tras otra.</summary>
    private async Task CargarOpcionesAsync()
    {
        // Three queries, awaited one after another.
        _listas = await Contactos.ListasAsync();
        _etiquetas = await Contactos.EtiquetasAsync();
        _segmentos = await Contactos.SegmentosAsync();
        // ToDictionary throws if two tags share an id.
        _porId = _etiquetas.ToDictionary(e => e.Id);
    }

    /// <summary>Los filtros tal como están escritos ahora.</summary>
    private FiltroContactos Filtro() => new()
    {
        Texto = _texto,
        Estado = int.TryParse(_estado, out var estado) ? (EstadoContacto)estado : null,
        SoloBajasYMalas = _estado == "malas",
        IdLista = _lista > 0 ? _lista : null,
        IdEtiqueta = _etiqueta > 0 ? _etiqueta : null,
        IdSegmento = _segmento > 0 ? _segmento : null,
        IdCampana = Campana,
        Sacados = Sacados
    };

    /// <summary>La página, con el orden que el listado traiga al clicar una cabecera, y el contador aparte.</summary>
    private async ValueTask<GridItemsProviderResult<FilaContacto>> ProveerAsync(GridItemsProviderRequest<FilaContacto> r)
    {
        // Only the first sort property counts. With no sort, the default value's null name falls
        // to the last arm, which orders by Alta.
        var orden = r.GetSortByProperties().FirstOrDefault();
        // Maps the names from the GridSort expressions to OrdenContactos; any name not listed
        // sorts by Alta.
        var (campo, descendente) = (orden.PropertyName, orden.Direction == SortDirection.Descending) switch
        {
            ("Nombre", var d) => (OrdenContactos.Nombre, d),
            ("Empresa", var d) => (OrdenContactos.Empresa, d),
            ("UltimaActividad", var d) => (OrdenContactos.Actividad, d),
            (_, var d) => (OrdenContactos.Alta, d)
        };
        // Count is null when the grid does not ask for a window, so 100 rows are fetched. For
        // example, StartIndex 200 with Count 30 asks for rows 200 to 229.
        var (total, pagina) = await Contactos.PaginaAsync(_filtro, campo, descendente, r.StartIndex,
            r.Count ?? 100, r.CancellationToken);
        // The panel re-renders only when the total changes, not on every page fetched while
        // scrolling. InvokeAsync hands the re-render to the renderer's context and is not awaited.
        if (_total != total)
        {
            _total = total;
            InvokeAsync(StateHasChanged);
        }
        // The total tells the virtualizer how tall the full list is.
        return GridItemsProviderResult.From(pagina, total);
    }

    /// <summary>Un pequeño aplazamiento, para no recargar la página entera por cada letra.</summary>
    private async Task BuscarAsync()
    {
        // Each keystroke cancels the previous wait. Typing "ana" quickly therefore filters once,
        // 250 ms after the last letter.
        _espera?.Cancel();
        _espera = new();
        try
        {
            // A cancelled delay throws TaskCanceledException, which the catch below swallows.
            await Task.Delay(250, _espera.Token);
            await FiltrarAsync();
        }
        catch (TaskCanceledException)
        {
            // Ya hay otra búsqueda en marcha.
        }
    }

    /// <summary>
    /// Rebuilds the snapshot and clears the selection, because ids chosen under the old filter may
    /// not match the new one, then asks the grid for its rows again. Before the first render there
    /// is no grid yet, and its first load uses the new _filtro anyway.
    /// </summary>
    private async Task FiltrarAsync()
    {
        _filtro = Filtro();
        _todos = false;
        _elegidos.Clear();
        if (_rejilla is not null)
            await _rejilla.RefreshDataAsync();
    }

    /// <summary>
    /// Clears every control, including dropdowns preset from parameters, then filters again.
    /// </summary>
    private async Task QuitarFiltrosAsync()
    {
        _texto = _estado = "";
        _lista = _etiqueta = _segmento = 0;
        await FiltrarAsync();
    }

    /// <summary>La casilla de la cabecera: elige todas las filas del filtro, también las que aún no se han cargado.</summary>
    private void ElegirTodos(ChangeEventArgs e)
    {
        // Unticking sets _todos to false and empties the list, so nothing stays selected.
        _todos = e.Value is true;
        _elegidos.Clear();
    }

    /// <summary>Una casilla de fila. Cuando ya estaban todos elegidos -la casilla de la cabecera- y hay
    /// que quitar una, se pasan a la lista: el resto siguen.</summary>
    private async Task ElegirAsync(int id, bool elegido)
    {
        // Unticking one row while all are chosen turns "all" into real ids first. With 1,250
        // matches, IdsAsync loads 1,250 ids and the row is removed, leaving 1,249, and the counter
        // switches from _total to _elegidos.Count.
        if (_todos && !elegido)
        {
            _todos = false;
            _elegidos.UnionWith(await Contactos.IdsAsync(_filtro));
        }
        // The set ignores duplicates, and removing an id that isn't there does nothing.
        if (elegido)
            _elegidos.Add(id);
        else
            _elegidos.Remove(id);
    }

    /// <summary>Deja de elegir: ni la tabla entera ni las filas clicadas.</summary>
    private void QuitarSeleccion()
    {
        _todos = false;
        _elegidos.Clear();
    }

    /// <summary>
    /// A non-null action opens its dialog.
    /// </summary>
    private void Abrir(AccionMasiva a) => _accion = a;

    /// <summary>Lo elegido: los clicados, o-con la casilla en la cabecera- los de toda la tabla ahora
    /// mismo filtrada.</summary>
    private async Task<IReadOnlyCollection<int>> IdsElegidosAsync()
        => _todos ? await Contactos.IdsAsync(_filtro) : _elegidos.ToList();

    /// <summary>
    /// Keeps the action before clearing it, so the check below can still see which one ran. Tag
    /// actions reload the options and _porId, so the tag dropdown and tag column read the tag data
    /// afresh. The selection is then cleared and the rows are fetched again to show what the action
    /// changed.
    /// </summary>
    private async Task HechoAsync(int hechos)
    {
        var accion = _accion;
        _accion = null;
        Notificaciones.Mostrar(T.Plural("Masiva.Hecho", hechos));
        if (accion is AccionMasiva.QuitarEtiqueta or AccionMasiva.Etiquetar)
            await CargarOpcionesAsync();
        QuitarSeleccion();
        if (_rejilla is not null)
            await _rejilla.RefreshDataAsync();
    }

    /// <summary>
    /// Cancels a pending search wait, so a delay that is still running ends in the catch instead of
    /// filtering after the component is gone.
    /// </summary>
    public void Dispose()
    {
        _espera?.Cancel();
        _espera?.Dispose();
    }
}
