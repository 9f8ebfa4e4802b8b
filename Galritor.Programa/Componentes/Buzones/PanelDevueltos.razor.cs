/*
 * Blazor panel that, for a Pro licence and a sender with a mailbox or IMAP over OAuth, runs a
 * check for bounced mail and shows its report. A click runs RevisarAsync, which loads the bounce
 * options with the checkbox's read-only choice, passes the sender to the bounce processor and
 * keeps the returned report. While it runs, the processor's Progreso event feeds a status line.
 * BuildRenderTree reads the same four fields (_soloMirar, _revisando, _progreso, _informe) to draw
 * the form, the counters, the warnings and at most 200 bounce rows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Galritor.Core;
using Galritor.Core.Rebotes;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using Galritor.UI.Componentes;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes.Buzones;

/// <summary>
/// Revisión de devueltos: lee el buzón, detecta los rebotes y deja lo sabido en los contactos.
/// </summary>
public class PanelDevueltos : ComponentBase
{
    /// <summary>El buzón que se va a revisar.</summary>
    [Parameter, EditorRequired]
    public Remitente Remitente { get; set; } = new();

    /// <summary>
    /// Injected services: the localizer supplies every visible text, the factory opens a
    /// short-lived database context per run, Licencia gates the whole panel and Rebotes does the
    /// actual processing.
    /// </summary>
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] IDbContextFactory<ContextoLocal> Fabrica { get; set; } = null!;
    [Inject] ServicioLicencia Licencia { get; set; } = null!;
    [Inject] ProcesadorRebotes Rebotes { get; set; } = null!;

    /// <summary>
    /// Starts true, so a first run goes with the box ticked unless the user clears it; RevisarAsync
    /// reads it once, when it loads the options.
    /// </summary>
    bool _soloMirar = true;
    /// <summary>
    /// True from the click until the run ends, failure included; it feeds the button's
    /// Deshabilitado parameter, swaps its label and gates the progress line.
    /// </summary>
    bool _revisando;
    /// <summary>
    /// Holds the last text from the Progreso event and is never cleared, so the render shows it
    /// only while a run is in progress.
    /// </summary>
    string? _progreso;
    /// <summary>
    /// Null until the first run finishes; a run that throws leaves the previous report on screen.
    /// </summary>
    InformeRebotes? _informe;

    /// <summary>
    /// Sequence numbers belong to source positions, not items, so every loop pass reuses the same
    /// ones (each configuration warning gets 66 to 69); the diff relies on them staying constant
    /// and increasing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!Licencia.EsPro)
        {
            // Fuera de Pro no se ofrece: aviso y ya, sin botón.
            __builder.OpenComponent<AvisoPro>(0);
            __builder.AddComponentParameter(1, "Titulo", T["Ajustes.Devueltos.SoloPro.Titulo"].Value);
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(3, T["Ajustes.Devueltos.SoloPro"]); }));
            __builder.CloseComponent();
            return;
        }

        // The empty state needs both tests to fail: with a configured mailbox or with OAuth for
        // IMAP, the check is offered.
        if (!Remitente.TieneBuzonConfigurado && !Galritor.Core.Buzones.CredencialesBuzon.UsaOAuthEnImap(Remitente))
        {
            __builder.OpenComponent<EstadoVacio>(4);
            __builder.AddComponentParameter(5, "Icono", "inbox");
            __builder.AddComponentParameter(6, "Titulo", T["Devueltos.SinBuzon.Titulo"].Value);
            __builder.AddComponentParameter(7, "Texto", T["Devueltos.SinBuzon.Texto"].Value);
            __builder.CloseComponent();
            return;
        }

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "sz-pila");

        __builder.OpenElement(10, "p");
        __builder.AddAttribute(11, "class", "sz-nota");
        __builder.AddContent(12, T["Devueltos.Explicacion"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(13, "\n        ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "sz-fila");

        __builder.OpenElement(16, "label");
        __builder.AddAttribute(17, "class", "sz-casilla");
        __builder.OpenElement(18, "input");
        __builder.AddAttribute(19, "type", "checkbox");
        // Two-way binding: FormatValue writes the bool as 'checked', the binder stores the new
        // value on change, and SetUpdatesAttributeName marks 'checked' as the attribute the
        // browser changes by itself.
        __builder.AddAttribute(20, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_soloMirar));
        __builder.AddAttribute(21, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>(this, __value => _soloMirar = __value, _soloMirar));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(22, " ");
        __builder.AddContent(23, T["Devueltos.SoloMirar"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(24, "\n            ");
        __builder.OpenComponent<Boton>(25);
        __builder.AddComponentParameter(26, "Icono", "inbox");
        __builder.AddComponentParameter(27, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RevisarAsync));
        __builder.AddComponentParameter(28, "Deshabilitado", _revisando);
        __builder.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(30, _revisando ? T["Devueltos.Revisando"] : T["Devueltos.Revisar"]); }));
        __builder.CloseComponent();
        __builder.CloseElement();

        // Both tests are needed because _progreso keeps its last text after the run; without
        // _revisando a stale line would stay visible.
        if (_progreso is not null && _revisando)
        {
            __builder.OpenElement(31, "p");
            __builder.AddAttribute(32, "class", "sz-nota");
            __builder.AddAttribute(33, "role", "status");
            __builder.AddContent(34, _progreso);
            __builder.CloseElement();
        }

        if (_informe is { } informe)
        {
            // Read from the report rather than the checkbox, so the warning matches how the shown
            // run was made even if the box was changed afterwards.
            if (informe.Simulacion)
            {
                __builder.OpenComponent<Aviso>(35);
                __builder.AddComponentParameter(36, "Tono", Tono.Cuidado);
                __builder.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(38, T["Devueltos.Simulacion"]); }));
                __builder.CloseComponent();
            }

            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "sz-marcadores");

            __builder.OpenComponent<Marcador>(41);
            __builder.AddComponentParameter(42, "Etiqueta", T["Devueltos.Revisados"].Value);
            __builder.AddComponentParameter(43, "Valor", N(informe.MensajesRevisados));
            __builder.AddComponentParameter(44, "Icono", "inbox");
            __builder.CloseComponent();

            __builder.AddMarkupContent(45, "\n                ");
            __builder.OpenComponent<Marcador>(46);
            __builder.AddComponentParameter(47, "Etiqueta", T["Devueltos.Avisos"].Value);
            __builder.AddComponentParameter(48, "Valor", N(informe.RebotesDetectados));
            __builder.AddComponentParameter(49, "Icono", "triangle-alert");
            __builder.CloseComponent();

            __builder.AddMarkupContent(50, "\n                ");
            __builder.OpenComponent<Marcador>(51);
            __builder.AddComponentParameter(52, "Etiqueta", T["Devueltos.Bajas"].Value);
            __builder.AddComponentParameter(53, "Valor", N(informe.ContactosMarcados));
            __builder.AddComponentParameter(54, "Icono", "user-minus");
            // Highlighted only when at least one contact was marked; zero stays neutral.
            __builder.AddComponentParameter(55, "Tono", informe.ContactosMarcados > 0 ? TonoMarcador.Destacado : TonoMarcador.Neutro);
            __builder.CloseComponent();

            __builder.AddMarkupContent(56, "\n                ");
            __builder.OpenComponent<Marcador>(57);
            __builder.AddComponentParameter(58, "Etiqueta", T["Devueltos.Blandos"].Value);
            __builder.AddComponentParameter(59, "Valor", N(informe.RebotesBlandos));
            __builder.AddComponentParameter(60, "Icono", "clock");
            __builder.CloseComponent();

            __builder.AddMarkupContent(61, "\n                ");
            __builder.OpenComponent<Marcador>(62);
            __builder.AddComponentParameter(63, "Etiqueta", T["Devueltos.Cancelados"].Value);
            __builder.AddComponentParameter(64, "Valor", N(informe.EnviosCancelados));
            __builder.AddComponentParameter(65, "Icono", "pause");
            __builder.CloseComponent();
            __builder.CloseElement();

            foreach (var aviso in informe.AvisosConfiguracion)
            {
                __builder.OpenComponent<Aviso>(66);
                __builder.AddComponentParameter(67, "Tono", Tono.Cuidado);
                __builder.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(69, TextosCore.Interfaz("Rebote.Aviso." + aviso)); }));
                __builder.CloseComponent();
            }

            // Each blocked mailbox comes as a (mailbox, error) pair: the mailbox fills the title
            // template and the error text is shown as it is.
            foreach (var (buzon, error) in informe.Bloqueos)
            {
                __builder.OpenComponent<Aviso>(70);
                __builder.AddComponentParameter(71, "Tono", Tono.Peligro);
                __builder.AddComponentParameter(72, "Titulo", T["Devueltos.Bloqueo", buzon].Value);
                __builder.AddAttribute(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(74, error); }));
                __builder.CloseComponent();
            }

            foreach (var error in informe.Errores)
            {
                __builder.OpenComponent<Aviso>(75);
                __builder.AddComponentParameter(76, "Tono", Tono.Peligro);
                __builder.AddAttribute(77, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => { __builder2.AddContent(78, error); }));
                __builder.CloseComponent();
            }

            // With no bounces the table is left out and only the counters and warnings remain.
            if (informe.Rebotes.Count > 0)
            {
                __builder.OpenElement(79, "div");
                __builder.AddAttribute(80, "class", "sz-tabla-caja esc-tabla-alta");

                __builder.OpenElement(81, "table");
                __builder.AddAttribute(82, "class", "sz-tabla");
                __builder.OpenElement(83, "thead");
                __builder.OpenElement(84, "tr");
                __builder.OpenElement(85, "th");
                __builder.AddContent(86, T["Devueltos.Direccion"]);
                __builder.CloseElement();
                __builder.OpenElement(87, "th");
                __builder.AddContent(88, T["Devueltos.Que"]);
                __builder.CloseElement();
                __builder.OpenElement(89, "th");
                __builder.AddContent(90, T["Devueltos.Hecho"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(91, "\n                        ");
                __builder.OpenElement(92, "tbody");

                // Only the first 200 rows are drawn: with 350 bounces, 150 get no row, while the
                // counters above still show the report's own totals.
                foreach (var rebote in informe.Rebotes.Take(200))
                {
                    __builder.OpenElement(93, "tr");
                    __builder.OpenElement(94, "td");
                    __builder.AddContent(95, rebote.Email);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(96, "\n                                    ");
                    __builder.OpenElement(97, "td");
                    __builder.AddContent(98, TextosCore.Interfaz("Rebote.Tipo." + rebote.Tipo));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(99, "\n                                    ");
                    __builder.OpenElement(100, "td");
                    __builder.AddAttribute(101, "class", "sz-nota");
                    // A bounce with no Resultado shows a dash instead of a looked-up text.
                    __builder.AddContent(102, rebote.Resultado is { } resultado ? TextosCore.Interfaz("Rebote.Resultado." + resultado) : "—");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// "N0" gives group separators and no decimals in the current culture, e.g. 12345 becomes
    /// "12,345" in en-US and "12.345" in es-ES.
    /// </summary>
    static string N(int n)
        => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Runs from the button's EventCallback, which re-renders the component when the task
    /// completes, so the final report appears without an explicit StateHasChanged.
    /// </summary>
    async Task RevisarAsync()
    {
        _revisando = true;
        // Attached before the run and detached in finally, so progress is taken only during this
        // run, and an exception still removes the handler and resets _revisando.
        Rebotes.Progreso += Avanza;

        try
        {
            await using var bd = await Fabrica.CreateDbContextAsync();
            var opciones = await OpcionesRebotes.CargarAsync(new Galritor.Core.Ajustes(bd), _soloMirar);
            // _informe changes only when processing returns; an exception propagates after the
            // finally block and leaves the old report.
            _informe = await Rebotes.ProcesarAsync(Remitente, opciones);
        }
        finally
        {
            // The removal matches the handler added above because delegate equality compares
            // target and method, and both come from the same local function on the same call.
            Rebotes.Progreso -= Avanza;
            _revisando = false;
        }

        // InvokeAsync runs the update on the component's dispatcher, which the event needs if it
        // is raised off that context; the task it returns is not awaited.
        void Avanza(object? o, string texto) => InvokeAsync(() =>
        {
            _progreso = texto;
            StateHasChanged();
        });
    }
}
