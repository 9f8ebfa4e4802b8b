/*
 * Builds a settings page by hand in the render tree, with three cards: connection details,
 * notices, and an event log. OnInitializedAsync subscribes to the sync service's Cambio event and
 * then calls LeerAsync. LeerAsync fills the shared fields from a fresh database context: the
 * installation id, the notices stored as JSON, and the latest log rows. The filter checkbox and
 * the sync button each change state and then call LeerAsync again. Repintar carries change
 * notifications back onto the renderer, and Dispose removes the subscription.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Ajustes;

/// <summary>
/// IDisposable is implemented only so the Cambio handler added at initialization can be removed.
/// </summary>
public class AjustesGalritor : ComponentBase, IDisposable
{
    [Inject]
    private IStringLocalizer<Textos.Comun> C { get; set; } = default!;
    [Inject]
    private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject]
    private IEscritorio Escritorio { get; set; } = default!;
    [Inject]
    private ServicioSincronizacion Sincronizacion { get; set; } = default!;
    [Inject]
    private ServicioLicencia Licencia { get; set; } = default!;
    [Inject]
    private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;

    /// <summary>
    /// Stays empty when the licence is not registered; the connection card then shows a dash
    /// instead.
    /// </summary>
    private string _prefijo = "";
    /// <summary>
    /// Filled from the JSON setting; any read or parse failure leaves it as an empty list, never
    /// null.
    /// </summary>
    private List<AvisoGalritor> _avisos = [];
    /// <summary>
    /// Holds at most 200 rows, in descending Id order, as chosen by LeerAsync.
    /// </summary>
    private List<RegistroEvento> _registro = [];
    /// <summary>
    /// Drives both the checkbox's checked state and the extra Where clause in LeerAsync.
    /// </summary>
    private bool _soloProblemas;

    /// <summary>
    /// Sequence numbers are literal constants so that diffing matches the same frames on every
    /// render. Replacing them with computed or counter values would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-rejilla-tarjetas");

        builder.OpenComponent<Tarjeta>(2);
        builder.AddComponentParameter(3, "Titulo", T["Ajustes.Conexion.Titulo"].Value);
        builder.AddComponentParameter(4, "Subtitulo", T["Ajustes.Conexion.Texto"].Value);
        builder.AddComponentParameter(5, "Icono", "globe");
        // The method group is cast to RenderFragment, so Tarjeta renders PintarConexion as its
        // body.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)PintarConexion);
        builder.CloseComponent();

        builder.OpenComponent<Tarjeta>(63);
        builder.AddComponentParameter(64, "Titulo", T["Ajustes.Avisos.Titulo"].Value);
        builder.AddComponentParameter(65, "Icono", "bell");
        builder.AddAttribute(66, "ChildContent", (RenderFragment)PintarAvisos);
        builder.CloseComponent();

        builder.OpenComponent<Tarjeta>(76);
        builder.AddComponentParameter(77, "Titulo", T["Ajustes.Registro.Titulo"].Value);
        builder.AddComponentParameter(78, "Subtitulo", T["Ajustes.Registro.Subtitulo"].Value);
        builder.AddComponentParameter(79, "Icono", "list");
        builder.AddComponentParameter(80, "Clase", "esc-ancho-completo");
        // The Acciones slot places the filter checkbox in the card header, separate from the table
        // body.
        builder.AddAttribute(81, "Acciones", (RenderFragment)PintarFiltro);
        builder.AddAttribute(90, "ChildContent", (RenderFragment)PintarRegistro);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void PintarConexion(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "dl");
        builder.AddAttribute(8, "class", "esc-datos");

        builder.OpenElement(9, "dt");
        builder.AddContent(10, T["Ajustes.Conexion.Cuenta"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "dd");
        // A null Email is taken to mean there is no registered account.
        builder.AddContent(12, Licencia.Email ?? T["Ajustes.Conexion.SinRegistrar"].Value);
        builder.CloseElement();

        builder.OpenElement(14, "dt");
        builder.AddContent(15, T["Ajustes.Conexion.Instalacion"].Value);
        builder.CloseElement();
        builder.OpenElement(16, "dd");
        builder.OpenElement(17, "code");
        builder.AddContent(18, _prefijo.Length > 0 ? _prefijo : "—");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "dt");
        builder.AddContent(21, T["Ajustes.Conexion.Version"].Value);
        builder.CloseElement();
        builder.OpenElement(22, "dd");
        builder.AddContent(23, Escritorio.Version);
        builder.CloseElement();

        builder.OpenElement(25, "dt");
        builder.AddContent(26, T["Ajustes.Conexion.Ultima"].Value);
        builder.CloseElement();
        builder.OpenElement(28, "dd");
        // The "f" format gives a long date with a short time in the current culture, after
        // converting to local time.
        builder.AddContent(29, Sincronizacion.Ultima is { } ultima
            ? ultima.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)
            : T["Estado.SinSincronizar"].Value);
        builder.CloseElement();

        builder.CloseElement();

        if (Sincronizacion.UltimoInforme is { } informe)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "sz-nota");
            // The localized format string receives the three counts from the last sync report as
            // its arguments.
            builder.AddContent(32, T["Ajustes.Conexion.Trajo", informe.Aperturas, informe.Clics, informe.Bajas].Value);
            builder.CloseElement();

            // When the licence is withdrawn, this generic problems notice is skipped because the
            // withdrawn notice below takes its place.
            if (informe.Errores.Count > 0 && !Licencia.Retirada)
            {
                builder.OpenComponent<Aviso>(33);
                builder.AddComponentParameter(34, "Tono", Tono.Cuidado);
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(b => b.AddContent(36, T["Ajustes.Conexion.Problemas"].Value)));
                builder.CloseComponent();
            }
        }

        if (Licencia.Retirada)
        {
            builder.OpenComponent<Aviso>(37);
            builder.AddComponentParameter(38, "Tono", Tono.Cuidado);
            builder.AddAttribute(39, "ChildContent", (RenderFragment)PintarRetirada);
            builder.CloseComponent();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "sz-fila");
        builder.OpenComponent<Boton>(54);
        builder.AddComponentParameter(55, "Variante", VarianteBoton.Normal);
        builder.AddComponentParameter(56, "Pequeno", true);
        builder.AddComponentParameter(57, "Icono", "rotate-ccw");
        builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SincronizarAsync));
        // The button is disabled while a sync is running or when there is no registration. Its
        // label switches to the in-progress text during a sync.
        builder.AddComponentParameter(59, "Deshabilitado", Sincronizacion.Sincronizando || !Licencia.Registrada);
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(b => b.AddContent(61,
            Sincronizacion.Sincronizando ? T["Estado.Sincronizando"].Value : T["Ajustes.Conexion.Sincronizar"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void PintarRetirada(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "p");
        builder.AddContent(41, T["Ajustes.Conexion.Retirada"].Value);
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "sz-fila esc-aviso__acciones");
        builder.OpenComponent<Boton>(45);
        builder.AddComponentParameter(46, "Pequeno", true);
        builder.AddComponentParameter(47, "Variante", VarianteBoton.Normal);
        builder.AddComponentParameter(48, "Icono", "key-round");
        builder.AddComponentParameter(49, "Href", "mi-licencia");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(b => b.AddContent(51, C["Seccion.MiLicencia"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void PintarAvisos(RenderTreeBuilder builder)
    {
        // There is no return here: the foreach below simply adds nothing when the list is empty.
        if (_avisos.Count == 0)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "sz-nota");
            builder.AddContent(69, T["Ajustes.Avisos.Ninguno"].Value);
            builder.CloseElement();
        }

        foreach (var aviso in _avisos)
        {
            builder.OpenComponent<Aviso>(70);
            // Only the Importante level maps to the caution tone; every other level is shown as
            // info.
            builder.AddComponentParameter(71, "Tono", aviso.Nivel == NivelAviso.Importante ? Tono.Cuidado : Tono.Info);
            builder.AddComponentParameter(72, "Titulo", aviso.Titulo);
            // Each iteration of a C# foreach gets a fresh aviso variable, so each lambda keeps its
            // own notice's text.
            builder.AddAttribute(73, "ChildContent", (RenderFragment)(b => b.AddContent(74, aviso.Texto)));
            builder.CloseComponent();
        }
    }

    private void PintarFiltro(RenderTreeBuilder builder)
    {
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "class", "sz-casilla");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "type", "checkbox");
        // The onchange handler only updates the flag and reloads; the checked attribute is
        // re-rendered from the field afterwards.
        builder.AddAttribute(86, "checked", _soloProblemas);
        builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarFiltroAsync));
        builder.CloseElement();
        builder.AddContent(88, " ");
        builder.AddContent(89, T["Ajustes.Registro.SoloProblemas"].Value);
        builder.CloseElement();
    }

    private void PintarRegistro(RenderTreeBuilder builder)
    {
        // The early return keeps an empty table from rendering; only the note is shown.
        if (_registro.Count == 0)
        {
            builder.OpenElement(91, "p");
            builder.AddAttribute(92, "class", "sz-nota");
            builder.AddContent(93, T["Ajustes.Registro.Vacio"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<CajaTabla>(94);
        builder.AddComponentParameter(95, "Etiqueta", T["Ajustes.Registro.Tabla"].Value);
        builder.AddComponentParameter(96, "Clase", "esc-tabla-alta");
        builder.AddAttribute(97, "ChildContent", (RenderFragment)PintarTablaRegistro);
        builder.CloseComponent();
    }

    private void PintarTablaRegistro(RenderTreeBuilder builder)
    {
        builder.OpenElement(98, "table");
        builder.AddAttribute(99, "class", "sz-tabla");

        builder.OpenElement(100, "thead");
        builder.OpenElement(101, "tr");
        builder.OpenElement(102, "th");
        builder.AddContent(103, T["Ajustes.Registro.Cuando"].Value);
        builder.CloseElement();
        builder.OpenElement(104, "th");
        builder.AddContent(105, T["Ajustes.Registro.Que"].Value);
        builder.CloseElement();
        builder.OpenElement(106, "th");
        builder.AddContent(107, T["Ajustes.Registro.Origen"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(109, "tbody");
        foreach (var evento in _registro)
        {
            builder.OpenElement(110, "tr");

            builder.OpenElement(111, "td");
            builder.AddAttribute(112, "class", "sz-cifras esc-nowrap");
            // The "g" format gives a short date and short time in local time for the current
            // culture.
            builder.AddContent(113, evento.Fecha.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
            builder.CloseElement();

            builder.OpenElement(115, "td");
            // INFO rows get no badge. ERROR gets the danger tone, and any other level gets
            // caution. The badge label key is built from the level, so "ERROR" looks up
            // "Ajustes.Registro.Nivel.ERROR".
            if (evento.Nivel != "INFO")
            {
                builder.OpenComponent<Pastilla>(116);
                builder.AddComponentParameter(117, "Tono", evento.Nivel == "ERROR" ? Tono.Peligro : Tono.Cuidado);
                builder.AddAttribute(118, "ChildContent", (RenderFragment)(b => b.AddContent(119, T["Ajustes.Registro.Nivel." + evento.Nivel].Value)));
                builder.CloseComponent();
            }
            builder.AddContent(120, evento.Texto);
            builder.CloseElement();

            builder.OpenElement(122, "td");
            builder.AddAttribute(123, "class", "sz-nota");
            builder.AddContent(124, Origen(evento.Origen));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The subscription is made before the first read, so a change raised during loading still
    /// triggers a repaint.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Sincronizacion.Cambio += Repintar;
        await LeerAsync();
    }

    private async Task LeerAsync()
    {
        // Each read uses its own short-lived context, which is disposed when the method returns.
        await using var bd = await Fabrica.CreateDbContextAsync();
        var ajustes = new Core.Ajustes(bd);
        // The installation id is read only for a registered licence; otherwise the field is reset
        // to empty.
        _prefijo = Licencia.Registrada ? await ajustes.TextoAsync("Instalacion.Id") : "";

        try
        {
            var texto = await ajustes.TextoAsync("Avisos.Galritor");
            // Empty text yields no notices, and a null deserialization result also becomes an
            // empty list. Malformed JSON is caught below and yields an empty list too.
            _avisos = texto.Length == 0
                ? []
                : JsonSerializer.Deserialize<List<AvisoGalritor>>(texto, ClienteApi.Json) ?? [];
        }
        catch (JsonException)
        {
            _avisos = [];
        }

        // The query uses AsNoTracking because the rows are only displayed, never saved.
        var consulta = bd.Registro.AsNoTracking();
        if (_soloProblemas)
        {
            consulta = consulta.Where(e => e.Nivel != "INFO");
        }
        // The filter is applied before Take. With the checkbox ticked, the table shows up to 200
        // non-INFO rows, not the problem rows among the last 200.
        _registro = await consulta.OrderByDescending(e => e.Id).Take(200).ToListAsync();
    }

    private async Task CambiarFiltroAsync(ChangeEventArgs e)
    {
        // Only a boxed true counts as checked; null or any other value clears the filter.
        _soloProblemas = e.Value is true;
        await LeerAsync();
    }

    private async Task SincronizarAsync()
    {
        // The reload runs after the sync finishes, so the log and notices include what the sync
        // wrote.
        await Sincronizacion.SincronizarAsync();
        await LeerAsync();
    }

    /// <summary>
    /// A null origin stays null. If no resource exists for the built key, the raw origin is shown:
    /// origin "X" looks up "Ajustes.Registro.Origen.X" and falls back to "X".
    /// </summary>
    private string? Origen(string? origen) => origen is null
        ? null
        : T["Ajustes.Registro.Origen." + origen].ResourceNotFound ? origen : T["Ajustes.Registro.Origen." + origen].Value;

    /// <summary>
    /// Cambio may be raised off the renderer's context, so StateHasChanged is dispatched through
    /// InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void Repintar() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removing the handler stops the service from keeping this component reachable or repainting
    /// it after disposal.
    /// </summary>
    public void Dispose() => Sincronizacion.Cambio -= Repintar;
}
