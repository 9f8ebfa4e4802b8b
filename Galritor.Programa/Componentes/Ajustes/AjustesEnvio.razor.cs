/*
 * A Blazor settings form that loads the stored settings, the list of paused providers and the
 * start-with-Windows flag once in OnInitializedAsync, then builds its markup by hand with
 * RenderTreeBuilder. Every input writes straight into the one ValoresAjustes instance held in
 * _valores, so edits are only in memory until the form is submitted. GuardarAsync then checks both
 * email addresses, saves through the context factory and writes the Windows flag back to
 * Escritorio. Paused providers can be resumed one by one, and a Pro licence enables the daily
 * report fields and a button that saves and sends the report at once.
 */
namespace Galritor.Programa.Componentes.Ajustes;

using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

/// <summary>Ajustes de envío: a quién mandar la prueba y el informe diario. Si se pausa
/// un proveedor, aquí se ve y se reanuda, sin entrar en la base de datos.</summary>
public class AjustesEnvio : ComponentBase
{
    /// <summary>
    /// Settings read from the database. The value is null until OnInitializedAsync finishes, and
    /// BuildRenderTree draws nothing while it is null. Each binder writes into this same object,
    /// and GuardarAsync or MandarInformeAsync persist it.
    /// </summary>
    private ValoresAjustes? _valores;
    /// <summary>
    /// Starts empty, so the paused-providers card stays hidden before loading. After each resume it
    /// is reloaded from the service rather than edited here.
    /// </summary>
    private List<ProveedorPausado> _pausados = [];
    /// <summary>
    /// Working copy of Escritorio.ArrancaConWindows. Its toggle changes only this field, and
    /// GuardarAsync copies it back when the form is saved.
    /// </summary>
    private bool _arrancaConWindows;
    /// <summary>
    /// Set while MandarInformeAsync is running and passed as Deshabilitado to the send button, so
    /// the button can't be pressed again during a send.
    /// </summary>
    private bool _mandando;
    /// <summary>
    /// Message shown under the test-address field. Each save attempt sets it, or clears it to null,
    /// which hides it.
    /// </summary>
    private string? _errorPruebas;
    /// <summary>
    /// Same role as _errorPruebas, for the report address field.
    /// </summary>
    private string? _errorAdmin;

    /// <summary>
    /// Shared strings, used here only for the Save button label.
    /// </summary>
    [Inject]
    private IStringLocalizer<Comun> C { get; set; } = default!;

    /// <summary>
    /// This component's own strings, including the ones that take format arguments such as a
    /// domain, a date or the two inactivity numbers.
    /// </summary>
    [Inject]
    private IStringLocalizer<TextosPrograma> T { get; set; } = default!;

    [Inject]
    private ServicioInicio Inicio { get; set; } = default!;

    [Inject]
    private ServicioNotificaciones Notificaciones { get; set; } = default!;

    [Inject]
    private IInformeDiario Informe { get; set; } = default!;

    [Inject]
    private ServicioLicencia Licencia { get; set; } = default!;

    [Inject]
    private IEscritorio Escritorio { get; set; } = default!;

    /// <summary>
    /// A new context comes from this factory for each read or save, through
    /// ValoresAjustes.LeerAsync and GuardarAsync. The component never keeps a context itself.
    /// </summary>
    [Inject]
    private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local after the null check. The nested RenderFragment lambdas and binders
        // run later, and they all hold this non-null reference to the same object.
        var valores = _valores;
        if (valores == null)
        {
            return;
        }

        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "esc-rejilla-tarjetas");
        // Submitting the form, by the Save button or by Enter inside an input, runs GuardarAsync.
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GuardarAsync));
        // This stops the browser's own form post and page reload, so GuardarAsync is the only
        // thing that happens on submit.
        builder.AddEventPreventDefaultAttribute(3, "onsubmit", true);

        // The whole paused-providers card is left out when no provider is paused.
        if (_pausados.Count > 0)
        {
            builder.OpenComponent<Tarjeta>(4);
            builder.AddComponentParameter(5, "Titulo", T["Ajustes.Pausados.Titulo"].Value);
            builder.AddComponentParameter(6, "Subtitulo", T["Ajustes.Pausados.Subtitulo"].Value);
            builder.AddComponentParameter(7, "Icono", "pause");
            builder.AddComponentParameter(8, "Clase", "esc-ancho-completo");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(lista =>
            {
                lista.OpenElement(10, "ul");
                lista.AddAttribute(11, "class", "esc-pausados");
                // Sequence numbers 12 to 29 repeat on every pass of this loop. Hand-built render
                // trees do this, and the diff matches items by their position.
                foreach (var p in _pausados)
                {
                    lista.OpenElement(12, "li");
                    lista.OpenElement(13, "div");
                    lista.OpenElement(14, "b");
                    lista.AddContent(15, p.Dominio);
                    lista.CloseElement();
                    lista.AddMarkupContent(16, "\n                                ");
                    lista.OpenElement(17, "span");
                    lista.AddAttribute(18, "class", "sz-nota");
                    // The pause time is shown in local time using the current culture's general
                    // short pattern "g", which is short date plus short time.
                    var desde = p.Desde.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                    lista.AddContent(19, T["Ajustes.Pausados.Desde", desde].Value);
                    lista.AddMarkupContent(20, " · ");
                    // Turns the stored reason into readable text with the program's strings.
                    lista.AddContent(21, TextosFreno.MotivoProveedor(p.Motivo, T));
                    lista.CloseElement();
                    lista.CloseElement();
                    lista.AddMarkupContent(22, "\n                            ");
                    lista.OpenComponent<Boton>(23);
                    lista.AddComponentParameter(24, "Pequeno", true);
                    lista.AddComponentParameter(25, "Variante", VarianteBoton.Normal);
                    lista.AddComponentParameter(26, "Icono", "play");
                    // The lambda captures this item's p, so each button resumes its own domain.
                    lista.AddComponentParameter(27, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ReanudarAsync(p.Dominio)));
                    lista.AddAttribute(28, "ChildContent", (RenderFragment)(texto =>
                        texto.AddContent(29, T["Ajustes.Pausados.Reanudar"].Value)));
                    lista.CloseComponent();
                    lista.CloseElement();
                }

                lista.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Tarjeta>(30);
        builder.AddComponentParameter(31, "Titulo", T["Ajustes.Pruebas.Titulo"].Value);
        builder.AddComponentParameter(32, "Icono", "send");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<Campo>(34);
            tarjeta.AddComponentParameter(35, "Id", "ajustes-pruebas");
            tarjeta.AddComponentParameter(36, "Etiqueta", T["Ajustes.Pruebas"].Value);
            tarjeta.AddComponentParameter(37, "Ayuda", T["Ajustes.Pruebas.Ayuda"].Value);
            // Null until a save attempt finds the address invalid.
            tarjeta.AddComponentParameter(38, "Error", _errorPruebas);
            tarjeta.AddAttribute(39, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(40, "input");
                campo.AddAttribute(41, "class", "sz-entrada");
                campo.AddAttribute(42, "id", "ajustes-pruebas");
                campo.AddAttribute(43, "type", "email");
                campo.AddAttribute(44, "maxlength", "200");
                campo.AddAttribute(45, "aria-describedby", Campo.IdDescripcion("ajustes-pruebas"));
                // Together with the onchange binder and SetUpdatesAttributeName, this reproduces
                // @bind. The current value is rendered, a change writes the new string into
                // valores, and the renderer knows the element itself updates "value".
                campo.AddAttribute(46, "value", BindConverter.FormatValue(valores.EmailPruebas, culture: null));
                campo.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(v => valores.EmailPruebas = v), valores.EmailPruebas, culture: null));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(48, "\n\n        ");

        builder.OpenComponent<Tarjeta>(49);
        builder.AddComponentParameter(50, "Titulo", T["Ajustes.Informe.Titulo"].Value);
        builder.AddComponentParameter(51, "Icono", "bell");
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(tarjeta =>
        {
            // Without Pro a notice is added above the fields. The fields are still rendered, but
            // disabled.
            if (!Licencia.EsPro)
            {
                tarjeta.OpenComponent<AvisoPro>(53);
                tarjeta.AddAttribute(54, "ChildContent", (RenderFragment)(aviso =>
                    aviso.AddContent(55, T["Ajustes.Informe.SoloPro"].Value)));
                tarjeta.CloseComponent();
            }

            tarjeta.OpenComponent<Interruptor>(56);
            tarjeta.AddComponentParameter(57, "Id", "ajustes-informe");
            tarjeta.AddComponentParameter(58, "Titulo", T["Ajustes.Informe.Activar"].Value);
            tarjeta.AddComponentParameter(59, "Descripcion", T["Ajustes.Informe.Activar.Ayuda"].Value);
            // Disabled for non-Pro licences, even when a saved value of true is shown.
            tarjeta.AddComponentParameter(60, "Deshabilitado", !Licencia.EsPro);
            tarjeta.AddComponentParameter(61, "Valor", valores.InformeDiario);
            tarjeta.AddComponentParameter(62, "ValorChanged",
                EventCallback.Factory.Create<bool>(this, v => valores.InformeDiario = v));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(63, "\n            ");

            tarjeta.OpenElement(64, "div");
            tarjeta.AddAttribute(65, "class", "esc-rejilla-2");

            tarjeta.OpenComponent<Campo>(66);
            tarjeta.AddComponentParameter(67, "Id", "ajustes-informe-hora");
            tarjeta.AddComponentParameter(68, "Etiqueta", T["Ajustes.Informe.Hora"].Value);
            tarjeta.AddAttribute(69, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(70, "select");
                campo.AddAttribute(71, "class", "sz-entrada");
                campo.AddAttribute(72, "id", "ajustes-informe-hora");
                campo.AddAttribute(73, "disabled", !Licencia.EsPro);
                // The selected hour is held as an int. The binder parses the option's value string
                // back to an int when it changes.
                campo.AddAttribute(74, "value", BindConverter.FormatValue(valores.InformeDiarioHora, culture: null));
                campo.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<int>(v => valores.InformeDiarioHora = v), valores.InformeDiarioHora, culture: null));
                campo.SetUpdatesAttributeName("value");
                // Makes 24 options, hours 0 to 23. Each one's value is the bare hour number and
                // its label uses the culture's short time, so hour 14 may read "14:00" or "2:00
                // PM".
                for (var hora = 0; hora < 24; hora++)
                {
                    campo.OpenElement(76, "option");
                    campo.AddAttribute(77, "value", hora);
                    campo.AddContent(78, new TimeOnly(hora, 0).ToString("t", CultureInfo.CurrentCulture));
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(79, "\n                ");

            tarjeta.OpenComponent<Campo>(80);
            tarjeta.AddComponentParameter(81, "Id", "ajustes-admin");
            tarjeta.AddComponentParameter(82, "Etiqueta", T["Ajustes.Informe.Direccion"].Value);
            tarjeta.AddComponentParameter(83, "Error", _errorAdmin);
            tarjeta.AddAttribute(84, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(85, "input");
                campo.AddAttribute(86, "class", "sz-entrada");
                campo.AddAttribute(87, "id", "ajustes-admin");
                campo.AddAttribute(88, "type", "email");
                campo.AddAttribute(89, "maxlength", "200");
                // Like the hour select, it can't be edited without Pro. GuardarAsync still
                // validates whatever address it holds.
                campo.AddAttribute(90, "disabled", !Licencia.EsPro);
                campo.AddAttribute(91, "value", BindConverter.FormatValue(valores.EmailAdministracion, culture: null));
                campo.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<string>(v => valores.EmailAdministracion = v), valores.EmailAdministracion, culture: null));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();

            // The send-now button appears only for Pro licences.
            if (Licencia.EsPro)
            {
                tarjeta.OpenElement(93, "div");
                tarjeta.AddAttribute(94, "class", "sz-fila");
                tarjeta.OpenComponent<Boton>(95);
                tarjeta.AddComponentParameter(96, "Variante", VarianteBoton.Normal);
                tarjeta.AddComponentParameter(97, "Pequeno", true);
                tarjeta.AddComponentParameter(98, "Icono", "send");
                tarjeta.AddComponentParameter(99, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, MandarInformeAsync));
                // Greyed out while a send started by this button is running.
                tarjeta.AddComponentParameter(100, "Deshabilitado", _mandando);
                tarjeta.AddAttribute(101, "ChildContent", (RenderFragment)(texto =>
                    texto.AddContent(102, T["Ajustes.Informe.MandarAhora"].Value)));
                tarjeta.CloseComponent();
                tarjeta.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(103, "\n\n        ");

        builder.OpenComponent<Tarjeta>(104);
        builder.AddComponentParameter(105, "Titulo", T["Ajustes.Programa.Titulo"].Value);
        builder.AddComponentParameter(106, "Icono", "monitor");
        builder.AddAttribute(107, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<Interruptor>(108);
            tarjeta.AddComponentParameter(109, "Id", "ajustes-empezar");
            tarjeta.AddComponentParameter(110, "Titulo", T["Ajustes.EmpezarAlAbrir"].Value);
            tarjeta.AddComponentParameter(111, "Descripcion", T["Ajustes.EmpezarAlAbrir.Ayuda"].Value);
            tarjeta.AddComponentParameter(112, "Valor", valores.EmpezarAlAbrir);
            tarjeta.AddComponentParameter(113, "ValorChanged",
                EventCallback.Factory.Create<bool>(this, v => valores.EmpezarAlAbrir = v));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(114, "\n            ");

            tarjeta.OpenComponent<Interruptor>(115);
            tarjeta.AddComponentParameter(116, "Id", "ajustes-despierto");
            tarjeta.AddComponentParameter(117, "Titulo", T["Ajustes.MantenerDespierto"].Value);
            tarjeta.AddComponentParameter(118, "Descripcion", T["Ajustes.MantenerDespierto.Ayuda"].Value);
            tarjeta.AddComponentParameter(119, "Valor", valores.MantenerDespierto);
            tarjeta.AddComponentParameter(120, "ValorChanged",
                EventCallback.Factory.Create<bool>(this, v => valores.MantenerDespierto = v));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(121, "\n            ");

            tarjeta.OpenComponent<Interruptor>(122);
            tarjeta.AddComponentParameter(123, "Id", "ajustes-reloj");
            tarjeta.AddComponentParameter(124, "Titulo", T["Ajustes.MinimizarAlCerrar"].Value);
            tarjeta.AddComponentParameter(125, "Descripcion", T["Ajustes.MinimizarAlCerrar.Ayuda"].Value);
            tarjeta.AddComponentParameter(126, "Valor", valores.MinimizarAlCerrar);
            tarjeta.AddComponentParameter(127, "ValorChanged",
                EventCallback.Factory.Create<bool>(this, v => valores.MinimizarAlCerrar = v));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(128, "\n            ");

            tarjeta.OpenComponent<Interruptor>(129);
            tarjeta.AddComponentParameter(130, "Id", "ajustes-windows");
            tarjeta.AddComponentParameter(131, "Titulo", T["Ajustes.ArrancarConWindows"].Value);
            tarjeta.AddComponentParameter(132, "Descripcion", T["Ajustes.ArrancarConWindows.Ayuda"].Value);
            // Unlike the other toggles, this one is bound to _arrancaConWindows and not to
            // valores. The setting belongs to Escritorio, not to the stored settings.
            tarjeta.AddComponentParameter(133, "Valor", _arrancaConWindows);
            tarjeta.AddComponentParameter(134, "ValorChanged",
                EventCallback.Factory.Create<bool>(this, v => _arrancaConWindows = v));
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(135, "\n\n        ");

        builder.OpenComponent<Tarjeta>(136);
        builder.AddComponentParameter(137, "Titulo", T["Ajustes.Inactivos.Titulo"].Value);
        builder.AddComponentParameter(138, "Subtitulo", T["Ajustes.Inactivos.Subtitulo"].Value);
        builder.AddComponentParameter(139, "Icono", "user-minus");
        builder.AddAttribute(140, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenElement(141, "div");
            tarjeta.AddAttribute(142, "class", "esc-rejilla-2");

            tarjeta.OpenComponent<Campo>(143);
            tarjeta.AddComponentParameter(144, "Id", "ajustes-inactivos-envios");
            tarjeta.AddComponentParameter(145, "Etiqueta", T["Ajustes.Inactivos.Envios"].Value);
            tarjeta.AddAttribute(146, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(147, "input");
                campo.AddAttribute(148, "class", "sz-entrada esc-numero");
                campo.AddAttribute(149, "id", "ajustes-inactivos-envios");
                campo.AddAttribute(150, "type", "number");
                // The 3 to 50 range is given to the browser only as min and max. GuardarAsync
                // checks only the two email fields before saving.
                campo.AddAttribute(151, "min", "3");
                campo.AddAttribute(152, "max", "50");
                // Invariant culture keeps number formatting and parsing the same under any UI
                // culture.
                campo.AddAttribute(153, "value", BindConverter.FormatValue(valores.InactivosEnvios, CultureInfo.InvariantCulture));
                campo.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<int>(v => valores.InactivosEnvios = v), valores.InactivosEnvios, CultureInfo.InvariantCulture));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(155, "\n                ");

            tarjeta.OpenComponent<Campo>(156);
            tarjeta.AddComponentParameter(157, "Id", "ajustes-inactivos-dias");
            tarjeta.AddComponentParameter(158, "Etiqueta", T["Ajustes.Inactivos.Dias"].Value);
            tarjeta.AddAttribute(159, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(160, "input");
                campo.AddAttribute(161, "class", "sz-entrada esc-numero");
                campo.AddAttribute(162, "id", "ajustes-inactivos-dias");
                campo.AddAttribute(163, "type", "number");
                // The 30 to 730 day range is likewise only a browser hint.
                campo.AddAttribute(164, "min", "30");
                campo.AddAttribute(165, "max", "730");
                campo.AddAttribute(166, "value", BindConverter.FormatValue(valores.InactivosDias, CultureInfo.InvariantCulture));
                campo.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(
                    this, new Action<int>(v => valores.InactivosDias = v), valores.InactivosDias, CultureInfo.InvariantCulture));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();
            tarjeta.AddMarkupContent(168, "\n            ");

            tarjeta.OpenElement(169, "p");
            tarjeta.AddAttribute(170, "class", "sz-nota");
            // Filled with the current in-memory numbers. It re-renders after each change, so it
            // shows edits that are not yet saved.
            tarjeta.AddContent(171, T["Ajustes.Inactivos.Explicacion", valores.InactivosEnvios, valores.InactivosDias].Value);
            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(172, "\n\n        ");

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "sz-fila esc-ancho-completo");
        builder.OpenComponent<Boton>(175);
        // As a submit button it triggers the form's onsubmit and so GuardarAsync, rather than
        // having its own click handler.
        builder.AddComponentParameter(176, "TipoHtml", "submit");
        builder.AddComponentParameter(177, "Icono", "circle-check");
        builder.AddAttribute(178, "ChildContent", (RenderFragment)(texto =>
            texto.AddContent(179, C["Accion.Guardar"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <inheritdoc/>
    protected override async Task OnInitializedAsync()
    {
        // Blazor can render after this first await. _valores is still null then, so the first
        // render is empty, and the component renders again when this method completes.
        _valores = await ValoresAjustes.LeerAsync(Fabrica);
        // Loaded after the settings, so the form's first full render already has the paused list.
        _pausados = await Inicio.ProveedoresPausadosAsync();
        // Read once here. A later change made outside this form is not picked up until the
        // component is created again.
        _arrancaConWindows = Escritorio.ArrancaConWindows;
    }

    /// <summary>Reanuda el envío a un proveedor que se había pausado.</summary>
    private async Task ReanudarAsync(string dominio)
    {
        // The list is fetched again after resuming instead of removing the entry locally, so it
        // matches the service. If it is now empty, the card disappears on the re-render that
        // follows the handler.
        await Inicio.ReanudarProveedorAsync(dominio);
        _pausados = await Inicio.ProveedoresPausadosAsync();
        // The notification text includes the resumed domain.
        Notificaciones.Mostrar(T["Ajustes.Pausados.Reanudado", dominio]);
    }

    /// <summary>Guarda los ajustes si las direcciones de correo son válidas, y si una no,
    /// la marca junto a su campo.</summary>
    private async Task GuardarAsync()
    {
        // Guards a submit that might arrive before loading has finished.
        if (_valores == null)
        {
            return;
        }

        // Both addresses are checked on every attempt. A message from an earlier try is cleared
        // once its field is fixed, and both messages can appear together.
        _errorPruebas = Invalida(_valores.EmailPruebas) ? T["Ajustes.Error.Email"].Value : null;
        _errorAdmin = Invalida(_valores.EmailAdministracion) ? T["Ajustes.Error.Email"].Value : null;

        // If either address is invalid, nothing is stored, including the Windows flag. The
        // messages appear when the handler finishes and the component re-renders.
        if (_errorPruebas != null || _errorAdmin != null)
        {
            return;
        }

        // The settings are saved first. If this throws, the Windows flag is not touched and no
        // success notice is shown.
        await _valores.GuardarAsync(Fabrica);
        // The flag is written only when it differs from the current value, so saving an unchanged
        // form leaves the setting alone.
        if (Escritorio.ArrancaConWindows != _arrancaConWindows)
        {
            Escritorio.ArrancaConWindows = _arrancaConWindows;
        }

        Notificaciones.Mostrar(T["Ajustes.Guardados"]);
    }

    /// <summary>Una dirección escrita pero incompleta o mal escrita; vacía se deja pasar.</summary>
    private static bool Invalida(string email) =>
        !string.IsNullOrWhiteSpace(email) && !ValidadorEmail.EsValida(email);

    /// <summary>Guarda las direcciones y manda el informe, avisando de si llegó a todas.</summary>
    private async Task MandarInformeAsync()
    {
        // Same guard as in GuardarAsync, for a click that comes before the settings have loaded.
        if (_valores == null)
        {
            return;
        }

        // The re-render that happens when the first await yields shows the button disabled while
        // saving and sending go on.
        _mandando = true;
        try
        {
            // The values on screen are stored before sending, so a report started here follows the
            // same save as the Save button, minus its email check.
            await _valores.GuardarAsync(Fabrica);
            var resultado = await Informe.EnviarAsync(true);
            // Shows the result's detail text, in the good tone when Correcto is true and in the
            // danger tone otherwise.
            Notificaciones.Mostrar(resultado.Detalle, resultado.Correcto ? Tono.Bien : Tono.Peligro);
        }
        finally
        {
            // Runs even when saving or sending throws, so the button is enabled again on the next
            // render.
            _mandando = false;
        }
    }
}
