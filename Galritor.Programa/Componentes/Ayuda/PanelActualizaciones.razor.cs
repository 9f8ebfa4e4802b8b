/*
 * Builds the Help menu's update panel directly with a RenderTreeBuilder. It shows a status line
 * whose icon and text come from the update service's state, a progress bar while downloading, an
 * install or check button, a link to the release notes, and two checkboxes for the beta channel
 * and for deleting data on uninstall. The panel reads update state from the injected service on
 * every render and subscribes to its Cambio event so that service changes trigger a repaint. The
 * two checkbox fields are copies loaded in OnInitializedAsync and written back when the user
 * changes them. Dispose removes the event subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Ayuda;

/// <summary>
/// El panel de actualizaciones del menú Ayuda: el estado, el buscar/instalar, el canal
/// (estable o beta) y el aviso de las novedades de la versión.
/// </summary>
public class PanelActualizaciones : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private IEscritorio Escritorio { get; set; } = default!;
    [Inject] private ServicioActualizaciones Actualizaciones { get; set; } = default!;

    /// <summary>
    /// Local copy of whether the channel is "beta", used for the checkbox's checked attribute and
    /// updated on change.
    /// </summary>
    private bool _beta;
    private bool _borrar;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "sz-pila esc-actualizaciones");

        // Estado
        b.OpenElement(2, "p");
        // The modifier class comes from the lowercased enum name, for example Descargando gives
        // "esc-actualizaciones__estado--descargando".
        b.AddAttribute(3, "class", "esc-actualizaciones__estado esc-actualizaciones__estado--"
            + Actualizaciones.Estado.ToString().ToLowerInvariant());
        // A status region lets screen readers announce changes to the update state.
        b.AddAttribute(4, "role", "status");
        b.OpenComponent<Icono>(5);
        b.AddComponentParameter(6, "Nombre", IconoEstado);
        b.CloseComponent();
        b.AddMarkupContent(7, "\n        ");
        b.OpenElement(8, "span");
        b.AddContent(9, TextoEstado);
        b.CloseElement();
        b.CloseElement();

        // The bar exists only while downloading. With max set to 100, a Progreso of 40 fills 40%
        // of the bar.
        if (Actualizaciones.Estado == EstadoActualizacion.Descargando)
        {
            b.OpenElement(10, "progress");
            b.AddAttribute(11, "class", "esc-actualizaciones__barra");
            b.AddAttribute(12, "max", "100");
            b.AddAttribute(13, "value", Actualizaciones.Progreso);
            b.AddAttribute(14, "aria-label", T["Actualizacion.Descargando", Actualizaciones.Nueva ?? ""].Value);
            b.CloseElement();
        }

        // Botones
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "sz-fila");
        // In the Lista state only the restart-to-install button appears, in NoInstalado no action
        // button appears, and in every other state the check button appears.
        if (Actualizaciones.Estado == EstadoActualizacion.Lista)
        {
            b.OpenComponent<Boton>(17);
            b.AddComponentParameter(18, "Pequeno", true);
            b.AddComponentParameter(19, "Variante", VarianteBoton.Primario);
            b.AddComponentParameter(20, "Icono", "rotate-ccw");
            b.AddComponentParameter(21, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Actualizaciones.InstalarAsync));
            b.AddAttribute(22, "ChildContent",
                (RenderFragment)(c => c.AddContent(23, T["Actualizacion.Reiniciar"].Value)));
            b.CloseComponent();
        }
        else if (Actualizaciones.Estado != EstadoActualizacion.NoInstalado)
        {
            b.OpenComponent<Boton>(24);
            b.AddComponentParameter(25, "Pequeno", true);
            b.AddComponentParameter(26, "Variante", VarianteBoton.Normal);
            b.AddComponentParameter(27, "Icono", "download");
            // Disabling the check button while searching or downloading prevents a second check
            // from starting on top of the current one.
            b.AddComponentParameter(28, "Deshabilitado",
                Actualizaciones.Estado is EstadoActualizacion.Buscando or EstadoActualizacion.Descargando);
            b.AddComponentParameter(29, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, BuscarAsync));
            b.AddAttribute(30, "ChildContent",
                (RenderFragment)(c => c.AddContent(31, T["Actualizacion.Buscar"].Value)));
            b.CloseComponent();
        }
        b.OpenComponent<Boton>(32);
        b.AddComponentParameter(33, "Pequeno", true);
        b.AddComponentParameter(34, "Variante", VarianteBoton.Fantasma);
        b.AddComponentParameter(35, "Icono", "external-link");
        // The lambda reads Preferencias.Idioma at click time, so the release-notes link follows
        // the current language.
        b.AddComponentParameter(36, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Escritorio.AbrirEnlace(Opciones.Novedades(Preferencias.Idioma))));
        b.AddAttribute(37, "ChildContent",
            (RenderFragment)(c => c.AddContent(38, T["Actualizacion.Novedades"].Value)));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(39, "\n    ");

        // Canal beta
        b.OpenElement(40, "label");
        b.AddAttribute(41, "class", "sz-casilla");
        b.OpenElement(42, "input");
        b.AddAttribute(43, "type", "checkbox");
        // The checked value is bound one way, and the field changes only through
        // CambiarCanalAsync.
        b.AddAttribute(44, "checked", _beta);
        b.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarCanalAsync));
        b.CloseElement();
        b.AddContent(46, " ");
        b.AddContent(47, T["Actualizacion.Beta"].Value);
        b.CloseElement();
        b.AddMarkupContent(48, "\n    ");

        // Borrar los datos al desinstalar
        b.OpenElement(49, "label");
        b.AddAttribute(50, "class", "sz-casilla");
        b.OpenElement(51, "input");
        b.AddAttribute(52, "type", "checkbox");
        b.AddAttribute(53, "checked", _borrar);
        b.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarBorrar));
        b.CloseElement();
        b.AddContent(55, " ");
        b.AddContent(56, T["Actualizacion.BorrarAlDesinstalar"].Value);
        b.CloseElement();
        b.AddMarkupContent(57, "\n    ");
        b.OpenElement(58, "p");
        b.AddAttribute(59, "class", "sz-nota");
        // The note below the checkbox switches between two texts depending on the current choice.
        b.AddContent(60, _borrar
            ? T["Actualizacion.BorrarAlDesinstalar.Si"].Value
            : T["Actualizacion.BorrarAlDesinstalar.No"].Value);
        b.CloseElement();

        b.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the await, so a service change raised while the channel
        // is being read still causes a repaint.
        Actualizaciones.Cambio += Repintar;
        var canal = await Actualizaciones.CanalAsync();
        // Any channel value other than "beta" leaves the checkbox unchecked.
        _beta = canal == "beta";
        _borrar = Actualizaciones.BorrarDatosAlDesinstalar;
    }

    /// <summary>
    /// The default arm covers states not listed here, such as up to date, and shows a check-mark
    /// icon.
    /// </summary>
    private string IconoEstado => Actualizaciones.Estado switch
    {
        EstadoActualizacion.Lista => "sparkles",
        EstadoActualizacion.Error => "triangle-alert",
        EstadoActualizacion.Buscando or EstadoActualizacion.Descargando => "download",
        EstadoActualizacion.NoInstalado => "info",
        _ => "circle-check"
    };

    /// <summary>
    /// Nueva can be null, so an empty string is passed as the version argument to the localized
    /// text.
    /// </summary>
    private string TextoEstado => Actualizaciones.Estado switch
    {
        EstadoActualizacion.NoInstalado => T["Actualizacion.NoInstalado"],
        EstadoActualizacion.Buscando => T["Actualizacion.Buscando"],
        EstadoActualizacion.Descargando => T["Actualizacion.Descargando", Actualizaciones.Nueva ?? ""],
        EstadoActualizacion.Lista => T["Actualizacion.Lista", Actualizaciones.Nueva ?? ""],
        EstadoActualizacion.Error => T["Actualizacion.Error"],
        _ => T["Actualizacion.AlDia", Escritorio.Version],
    };

    private Task BuscarAsync()
        => Actualizaciones.ComprobarAsync();

    private async Task CambiarCanalAsync(ChangeEventArgs e)
    {
        // Only a boxed true counts as checked, so null or false selects the stable channel.
        _beta = e.Value is true;
        // After switching channel, the panel checks for updates right away so the new channel's
        // version is looked up.
        await Actualizaciones.CambiarCanalAsync(_beta ? "beta" : "estable");
        await Actualizaciones.ComprobarAsync();
    }

    private void CambiarBorrar(ChangeEventArgs e)
    {
        _borrar = e.Value is true;
        // The choice is written straight to the service property, which holds the setting.
        Actualizaciones.BorrarDatosAlDesinstalar = _borrar;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context, because Cambio may be raised
    /// from another thread. The returned task is discarded.
    /// </summary>
    private void Repintar() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing stops the service from holding a reference to this component and repainting it
    /// after disposal.
    /// </summary>
    public void Dispose() => Actualizaciones.Cambio -= Repintar;
}
