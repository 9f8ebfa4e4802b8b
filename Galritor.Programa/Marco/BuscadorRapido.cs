/*
 * Shows a modal quick-search dialog that lists fixed section and action shortcuts and, once at
 * least two characters are typed, adds matching contacts, campaigns and senders read from the
 * database. AbrirAsync opens it and fills the list, and each keystroke schedules a delayed
 * BuscarAsync that replaces the result list. Only the last keystroke's search survives, because
 * each new one cancels the token of the one before. BuildRenderTree draws the list in the order
 * BuscarAsync builds it, with a header each time the group changes. Choosing an entry by click or
 * Enter closes the dialog and navigates to the entry's route.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Datos;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Marco;

/// <summary>Búsqueda rápida y navegación.
/// <para>Un lugar para encontrar lo que se busca sin memorizar dónde
/// está cada cosa. Siempre se ofrecen las secciones y las acciones
/// más usadas —lo conocido, sin la base de datos delante— y, en cuanto
/// se escribe palabra de verdad, los contactos, las campañas y los
/// remitentes que coinciden. Va en una ventana sobre la pantalla, que
/// se cierra con Esc o pulsando fuera.</para></summary>
public class BuscadorRapido : ComponentBase
{
    /// <summary>
    /// C supplies the section names from Secciones.Todas; T supplies the dialog's own texts, the
    /// group headers and the action labels.
    /// </summary>
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private NavigationManager Navegacion { get; set; } = null!;
    /// <summary>
    /// Each database search creates its own context from this factory and disposes it when the
    /// search ends.
    /// </summary>
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = null!;

    /// <summary>
    /// Renders nothing while closed. When open, it draws a backdrop that closes on click, the
    /// dialog with the search input, and the listbox of results.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!_abierto)
        {
            return;
        }

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sz-velo esc-buscador-velo");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "esc-buscador");
        __builder.AddAttribute(5, "role", "dialog");
        __builder.AddAttribute(6, "aria-modal", "true");
        __builder.AddAttribute(7, "aria-label", T["Buscador.Titulo"].Value);
        // Stops clicks inside the dialog from reaching the backdrop's onclick, which would
        // otherwise close the dialog on every click.
        __builder.AddEventStopPropagationAttribute(8, "onclick", true);

        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "sz-buscador");
        __builder.OpenComponent<Icono>(11);
        __builder.AddComponentParameter(12, "Nombre", "search");
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\n                ");
        __builder.OpenElement(14, "input");
        __builder.AddAttribute(15, "class", "sz-entrada");
        __builder.AddAttribute(16, "type", "search");
        __builder.AddAttribute(17, "role", "combobox");
        __builder.AddAttribute(18, "aria-expanded", "true");
        __builder.AddAttribute(19, "aria-controls", "buscador-resultados");
        // Points at the li whose id is "buscador-{index}" for the highlighted entry; null drops
        // the attribute when there are no results.
        __builder.AddAttribute(20, "aria-activedescendant", _resultados.Count > 0 ? $"buscador-{_elegido}" : null);
        __builder.AddAttribute(21, "autocomplete", "off");
        __builder.AddAttribute(22, "placeholder", T["Buscador.Pista"].Value);
        __builder.AddAttribute(23, "aria-label", T["Buscador.Titulo"].Value);
        // The value is written from _texto on each render, while AlEscribirAsync keeps _texto in
        // step with what is typed.
        __builder.AddAttribute(24, "value", _texto);
        __builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, AlEscribirAsync));
        __builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TeclaAsync));
        // The captured reference is what OnAfterRenderAsync focuses after opening.
        __builder.AddElementReferenceCapture(27, referencia => _entrada = referencia);
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n                ");
        __builder.AddMarkupContent(29, "<kbd>Esc</kbd>");
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n            ");

        __builder.OpenElement(31, "ul");
        __builder.AddAttribute(32, "class", "esc-buscador__resultados");
        __builder.AddAttribute(33, "id", "buscador-resultados");
        __builder.AddAttribute(34, "role", "listbox");
        for (var i = 0; i < _resultados.Count; i++)
        {
            var r = _resultados[i];
            // The lambdas below must capture a per-iteration copy, because the for variable i is
            // shared by all iterations and would read as _resultados.Count by the time they run.
            var indice = i;
            // A header goes out only when Grupo differs from the previous entry, so each group
            // gets one header only because BuscarAsync adds its entries contiguously.
            if (i == 0 || _resultados[i - 1].Grupo != r.Grupo)
            {
                __builder.OpenElement(35, "li");
                __builder.AddAttribute(36, "class", "esc-buscador__grupo");
                __builder.AddAttribute(37, "role", "presentation");
                // The group name is also the localization key suffix, so "Contactos" looks up
                // "Buscador.Grupo.Contactos".
                __builder.AddContent(38, T["Buscador.Grupo." + r.Grupo].Value);
                __builder.CloseElement();
            }
            __builder.OpenElement(39, "li");
            __builder.AddAttribute(40, "id", "buscador-" + indice);
            __builder.AddAttribute(41, "role", "option");
            __builder.AddAttribute(42, "aria-selected", indice == _elegido ? "true" : "false");
            __builder.AddAttribute(43, "class", indice == _elegido ? "esc-buscador__opcion elegida" : "esc-buscador__opcion");
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ir(r)));
            // Hovering moves the highlight, so a later Enter acts on the hovered entry.
            __builder.AddAttribute(45, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _elegido = indice; }));
            __builder.OpenComponent<Icono>(46);
            __builder.AddComponentParameter(47, "Nombre", r.Icono);
            __builder.CloseComponent();
            __builder.AddMarkupContent(48, "\n                        ");
            __builder.OpenElement(49, "span");
            __builder.AddAttribute(50, "class", "esc-buscador__texto");
            __builder.AddContent(51, r.Texto);
            __builder.CloseElement();
            if (r.Pista is not null)
            {
                __builder.OpenElement(52, "span");
                __builder.AddAttribute(53, "class", "esc-buscador__pista");
                __builder.AddContent(54, r.Pista);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // With nothing to show, the typed text is shown inside the "Buscador.Nada" message.
        if (_resultados.Count == 0)
        {
            __builder.OpenElement(55, "li");
            __builder.AddAttribute(56, "class", "esc-buscador__nada");
            __builder.AddAttribute(57, "role", "presentation");
            __builder.AddContent(58, T["Buscador.Nada", _texto].Value);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Gates all rendering; Cerrar clears it.
    /// </summary>
    private bool _abierto;
    /// <summary>
    /// One-shot request to focus the input, set on opening and consumed by the next
    /// OnAfterRenderAsync.
    /// </summary>
    private bool _enfocar;
    private string _texto = "";
    private List<Resultado> _resultados = [];
    /// <summary>
    /// Index into _resultados of the highlighted entry; BuscarAsync resets it to 0.
    /// </summary>
    private int _elegido;
    private ElementReference _entrada;
    /// <summary>
    /// Source for the pending delayed search, cancelled by the next keystroke, by Escape/Enter or
    /// by closing.
    /// </summary>
    private CancellationTokenSource? _busqueda;

    /// <summary>Abre el buscador con lo que se ofrece siempre y el
    /// cursor ya en el cuadro de escribir.</summary>
    public async Task AbrirAsync()
    {
        _abierto = true;
        _enfocar = true;
        _texto = "";
        // An empty text yields only the fixed sections and actions, with no database read.
        await BuscarAsync("", CancellationToken.None);
        StateHasChanged();
    }

    private void Cerrar()
    {
        _abierto = false;
        // Cancelling keeps a pending search from re-rendering the closed dialog.
        _busqueda?.Cancel();
    }

    /// <summary>El enfoque solo se pide al abrir: un <c>focus</c> por
    /// cada pulsación sería revolotear el cursor.</summary>
    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        if (!_enfocar || !_abierto)
        {
            return;
        }
        // The flag is cleared before awaiting so that renders during the await don't focus again.
        _enfocar = false;
        // An InvalidOperationException from FocusAsync is ignored, leaving the dialog open without
        // focus.
        try
        {
            await _entrada.FocusAsync();
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>Cada pulsación aplaza la búsqueda un instante: si sigue
    /// escribiendo, la pendiente se anula y se atiende solo lo último.</summary>
    private async Task AlEscribirAsync(ChangeEventArgs e)
    {
        _texto = e.Value?.ToString() ?? "";
        // Each keystroke cancels the previous pending search before starting its own 120 ms wait.
        _busqueda?.Cancel();
        _busqueda = new CancellationTokenSource();
        var ct = _busqueda.Token;
        try
        {
            // A keystroke within these 120 ms cancels the token; the resulting
            // OperationCanceledException is caught below and that search never runs.
            await Task.Delay(120, ct);
            await BuscarAsync(_texto, ct);
        }
        catch (OperationCanceledException) { }
    }

    private async Task TeclaAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Escape":
                Cerrar();
                break;
            case "ArrowDown" when _resultados.Count > 0:
                // Wraps from the last entry to the first: with 5 results, 4 becomes (4+1)%5 = 0.
                _elegido = (_elegido + 1) % _resultados.Count;
                break;
            case "ArrowUp" when _resultados.Count > 0:
                // Adding Count keeps the value non-negative: with 5 results, 0 becomes (0-1+5)%5 =
                // 4.
                _elegido = (_elegido - 1 + _resultados.Count) % _resultados.Count;
                break;
            case "Enter":
                // The index is saved first because BuscarAsync resets _elegido to 0.
                var elegido = _elegido;
                _busqueda?.Cancel();
                // Runs the search at once for the current text, without cancellation, so Enter
                // acts on results that match what is typed rather than on a list left by an older
                // search.
                await BuscarAsync(_texto, CancellationToken.None);
                // ElementAtOrDefault gives null when the saved index is past the end of the new
                // list, and then Enter does nothing.
                var r = _resultados.ElementAtOrDefault(elegido);
                if (r is not null)
                {
                    Ir(r);
                }
                break;
        }
    }

    private void Ir(Resultado r)
    {
        // Closing first also cancels any pending search before leaving the page.
        Cerrar();
        Navegacion.NavigateTo(r.Ruta);
    }

    /// <summary>Lo que se ofrece siempre, más (si hay palabra) lo que
    /// encaja del archivo. La base de datos solo se consulta cuando el
    /// texto ya dice algo: ni una lectura de más al abrir la ventana.</summary>
    private async Task BuscarAsync(string texto, CancellationToken ct)
    {
        // Leading and trailing spaces are ignored, so "  " counts as empty.
        var q = texto.Trim();
        var lista = new List<Resultado>();

        // The fixed entries come first, sections then actions, so their groups precede the
        // database groups.
        foreach (var s in Secciones.Todas)
        {
            lista.Add(new Resultado("Secciones", s.Icono, C[s.Clave], null, s.Ruta));
        }
        lista.Add(new Resultado("Acciones", "upload", T["Buscador.Accion.Importar"], null, "contactos/importar"));
        lista.Add(new Resultado("Acciones", "plus", T["Buscador.Accion.NuevaCampana"], null, "campanas/nueva"));
        lista.Add(new Resultado("Acciones", "mail", T["Buscador.Accion.NuevoBuzon"], null, "quien-envia/nuevo"));
        lista.Add(new Resultado("Acciones", "plus", T["Buscador.Accion.NuevoContacto"], null, "contactos/nuevo"));
        lista.Add(new Resultado("Acciones", "pencil", T["Buscador.Accion.FichaEmpresa"], null, "ajustes/empresa"));

        if (q.Length > 0)
        {
            // With any text, fixed entries are filtered with Coincide, so "accion" also matches
            // "Acción".
            lista = lista.Where(r => Coincide(r.Texto, q)).ToList();
        }

        // Only two or more characters query the database; a single character just filters the
        // fixed entries.
        if (q.Length >= 2)
        {
            // Lo buscado y los nombres del archivo se comparan ya
            // plegados, como patrón de «Like» con los comodines del
            // texto escapados.
            var plegado = ContextoLocal.Plegar(q);
            // Backslash is escaped first so the backslashes added for % and _ are not doubled; a
            // folded text of 50%_off becomes the pattern %50\%\_off%.
            var patron = "%" + plegado.Replace("\\", "\\\\").Replace("%", "\\%")
                                      .Replace("_", "\\_") + "%";

            await using var db = await Fabrica.CreateDbContextAsync(ct);

            // Contacts match on EmailNorm, on the folded "Nombre Apellidos", or on the folded
            // company, with null name parts replaced by empty strings; the first 6 by EmailNorm
            // are taken.
            var contactos = await db.Contactos.AsNoTracking()
                .Where(c => EF.Functions.Like(c.EmailNorm, patron, "\\")
                         || EF.Functions.Like(
                                ContextoLocal.Plegar((c.Nombre ?? "") + " " + (c.Apellidos ?? "")),
                                patron, "\\")
                         || EF.Functions.Like(ContextoLocal.Plegar(c.Empresa!), patron, "\\"))
                .OrderBy(c => c.EmailNorm)
                .Take(6)
                .Select(c => new { c.Id, c.Email, c.Nombre, c.Apellidos, c.Empresa })
                .ToListAsync(ct);
            foreach (var c in contactos)
            {
                // Joins only the non-blank name parts: Nombre "Ana" with no Apellidos gives "Ana";
                // with both blank the email becomes the text and the company the hint.
                var nombre = string.Join(' ',
                    new[] { c.Nombre, c.Apellidos }.Where(x => !string.IsNullOrWhiteSpace(x)));
                lista.Add(new Resultado("Contactos", "users",
                    nombre.Length > 0 ? nombre : c.Email,
                    nombre.Length > 0 ? c.Email : c.Empresa,
                    $"contactos/{c.Id}"));
            }

            // Campaigns match on the folded name only; up to 5 are taken, by name.
            var campanas = await db.Campanas.AsNoTracking()
                .Where(c => EF.Functions.Like(ContextoLocal.Plegar(c.Nombre), patron, "\\"))
                .OrderBy(c => c.Nombre)
                .Take(5)
                .Select(c => new { c.Id, c.Nombre })
                .ToListAsync(ct);
            lista.AddRange(campanas.Select(
                c => new Resultado("Campanas", "send", c.Nombre, null, $"campanas/{c.Id}")));

            // Senders match on the folded display name, sender name or sender address; up to 5 are
            // taken, by Nombre, with the address as hint.
            var remitentes = await db.Remitentes.AsNoTracking()
                .Where(r => EF.Functions.Like(ContextoLocal.Plegar(r.Nombre), patron, "\\")
                         || EF.Functions.Like(ContextoLocal.Plegar(r.NombreDe), patron, "\\")
                         || EF.Functions.Like(ContextoLocal.Plegar(r.EmailDe), patron, "\\"))
                .OrderBy(r => r.Nombre)
                .Take(5)
                .Select(r => new { r.Id, r.Nombre, r.EmailDe })
                .ToListAsync(ct);
            lista.AddRange(remitentes.Select(
                r => new Resultado("Buzones", "mail", r.Nombre, r.EmailDe,
                    $"quien-envia/{r.Id}")));
        }

        // The list is replaced whole and the highlight goes back to the first entry.
        _resultados = lista;
        _elegido = 0;
        // A cancelled search does not trigger a re-render.
        if (!ct.IsCancellationRequested)
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Grupo also serves as the localization key suffix and as the run boundary for headers; Ruta
    /// is handed to NavigateTo as given.
    /// </summary>
    private sealed record Resultado(string Grupo, string Icono, string Texto, string? Pista, string Ruta);

    /// <summary>Encuentra sin atender a tildes ni a mayúsculas, con la
    /// cultura instalada.</summary>
    private static bool Coincide(string texto, string buscado)
        => CultureInfo.CurrentCulture.CompareInfo.IndexOf(
               texto, buscado, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}
