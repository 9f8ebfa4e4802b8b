/*
 * Renders the general settings page as a Blazor component built by hand with RenderTreeBuilder.
 * The language and theme card writes straight to Preferencias. Once ValoresAjustes has loaded,
 * cards for sending hours, holiday country and region, and no-send days also appear.
 * OnInitializedAsync reads the settings and the upcoming days from the local database, and
 * bindings then write user input into _valores or into the new-day fields. Either save button runs
 * GuardarAsync, which stores every value together; when the country or region has changed, it also
 * clears the holiday sync mark, deletes calendar-sourced days and starts a background sync. Adding
 * or removing a day works through a short-lived context from the factory and then reloads the
 * list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.Textos.Paises;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Ajustes;

/// <summary>
///     General: idioma, tema, horario de envío, festivos y días sin envío. Los
///     valores del horario y de los festivos quedan en <see cref="ValoresAjustes" />
///     y se guardan juntos con cualquiera de los dos botones de guardar.
/// </summary>
public class AjustesGeneral : ComponentBase
{
    /// <summary>
    ///     Temas con su icono y su texto, en el orden de la tarjeta. El icono
    ///     distinto en cada uno distingue las tres maneras de elegir.
    /// </summary>
    private static readonly (Tema Tema, string Icono, string Clave)[] Temas =
    [
        (Tema.Sistema, "monitor", "Tema.Sistema"),
        (Tema.Claro, "sun", "Tema.Claro"),
        (Tema.Oscuro, "moon", "Tema.Oscuro")
    ];

    /// <summary>
    /// Null until OnInitializedAsync has read it. While it is null only the appearance card
    /// renders, and GuardarAsync returns without saving.
    /// </summary>
    private ValoresAjustes? _valores;
    // El país y la región con los que se cargaron los festivos y los días
    // especiales, para saber cuándo ha cambiado uno de los dos.
    private string _pais = "";
    private string _region = "";
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    /// <summary>
    /// Used only by LeerDiasAsync, to take today's local date as the lower bound of the listed
    /// days.
    /// </summary>
    [Inject] private TimeProvider Reloj { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    /// <summary>
    /// Started in the background by GuardarAsync after the country or region changes, to fetch the
    /// new holidays.
    /// </summary>
    [Inject] private ServicioSincronizacion Sincronizacion { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;

    /// <summary>Fábrica de contextos, para leer y guardar los días sin envío.</summary>
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = null!;

    /// <summary>Los días sin envío futuros o de hoy, en orden de calendario.</summary>
    private List<DiaSinEnvio> _dias = [];
    /// <summary>
    /// Bound to the add-day form. AnadirDiaAsync clears this field and the description only after a
    /// successful save.
    /// </summary>
    private DateOnly? _nuevaFecha;
    private string? _nuevaDescripcion;
    /// <summary>
    /// Error text shown under the date field. It is reset at the start of every AnadirDiaAsync
    /// call.
    /// </summary>
    private string? _errorDia;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-rejilla-tarjetas");

        // Each card sits in its own region so that each Pintar method can number its frames from
        // 0. The renderer compares sequence numbers only within a region, so the cards' numbers do
        // not clash.
        builder.OpenRegion(2);
        PintarAspecto(builder);
        builder.CloseRegion();

        // The hours, holidays and no-send days cards all read the loaded settings, so they wait
        // for the first load.
        if (_valores is not null)
        {
            builder.OpenRegion(3);
            PintarHorario(builder, _valores);
            builder.CloseRegion();

            builder.OpenRegion(4);
            PintarFestivos(builder, _valores);
            builder.CloseRegion();

            builder.OpenRegion(5);
            PintarDiasSinEnvio(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>Tarjeta del idioma y del tema.</summary>
    private void PintarAspecto(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tarjeta>(0);
        builder.AddComponentParameter(1, "Titulo", T["Ajustes.Aspecto.Titulo"].Value);
        builder.AddComponentParameter(2, "Icono", "globe");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<Campo>(10);
            tarjeta.AddComponentParameter(11, "Id", "ajustes-idioma");
            tarjeta.AddComponentParameter(12, "Etiqueta", C["Idioma.Nombre"].Value);
            tarjeta.AddComponentParameter(13, "Ayuda", T["Ajustes.Idioma.Ayuda"].Value);
            tarjeta.AddAttribute(14, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(20, "select");
                campo.AddAttribute(21, "class", "sz-entrada");
                campo.AddAttribute(22, "id", "ajustes-idioma");
                // The change goes through a plain callback rather than a binder, so the selected
                // language lives in Preferencias and not in this component.
                campo.AddAttribute(23, "value", Preferencias.Idioma);
                campo.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarIdiomaAsync));
                campo.AddAttribute(25, "aria-describedby", Campo.IdDescripcion("ajustes-idioma"));
                foreach (string idioma in Idiomas.Todos)
                {
                    campo.OpenElement(26, "option");
                    campo.AddAttribute(27, "value", idioma);
                    campo.AddContent(28, Idiomas.Autonimo(idioma));
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(15, " ");

            tarjeta.OpenElement(30, "fieldset");
            tarjeta.AddAttribute(31, "class", "esc-opciones");
            tarjeta.OpenElement(32, "legend");
            tarjeta.AddAttribute(33, "class", "sz-etiqueta");
            tarjeta.AddContent(34, C["Tema.Nombre"].Value);
            tarjeta.CloseElement();
            // The radios share the name "tema", so only one is checked at a time. Each lambda
            // captures the tema of its own iteration, so each radio sets its own theme.
            foreach (var (tema, icono, clave) in Temas)
            {
                bool elegido = Preferencias.Tema == tema;
                tarjeta.OpenElement(35, "label");
                tarjeta.AddAttribute(36, "class", elegido ? "esc-opcion elegida" : "esc-opcion");
                tarjeta.OpenElement(37, "input");
                tarjeta.AddAttribute(38, "type", "radio");
                tarjeta.AddAttribute(39, "name", "tema");
                tarjeta.AddAttribute(40, "checked", elegido);
                tarjeta.AddAttribute(41, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, () => Preferencias.CambiarTemaAsync(tema)));
                tarjeta.CloseElement();
                tarjeta.AddMarkupContent(42, " ");
                tarjeta.OpenComponent<Icono>(43);
                tarjeta.AddComponentParameter(44, "Nombre", icono);
                tarjeta.CloseComponent();
                tarjeta.OpenElement(45, "span");
                tarjeta.AddContent(46, C[clave].Value);
                tarjeta.CloseElement();
                tarjeta.CloseElement();
            }

            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Tarjeta del horario de envío y del máximo por proveedor.</summary>
    private void PintarHorario(RenderTreeBuilder builder, ValoresAjustes valores)
    {
        builder.OpenComponent<Tarjeta>(0);
        builder.AddComponentParameter(1, "Titulo", T["Ajustes.Horario.Titulo"].Value);
        builder.AddComponentParameter(2, "Subtitulo", T["Ajustes.Horario.Subtitulo"].Value);
        builder.AddComponentParameter(3, "Icono", "clock");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenElement(10, "div");
            tarjeta.AddAttribute(11, "class", "esc-rejilla-2");

            tarjeta.OpenComponent<Campo>(12);
            tarjeta.AddComponentParameter(13, "Id", "ajustes-desde");
            tarjeta.AddComponentParameter(14, "Etiqueta", T["Ajustes.Horario.Desde"].Value);
            tarjeta.AddAttribute(15, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(20, "select");
                campo.AddAttribute(21, "class", "sz-entrada");
                campo.AddAttribute(22, "id", "ajustes-desde");
                // FormatValue turns the int into text for the select. The binder parses the chosen
                // option back to int and assigns it to HoraInicio. SetUpdatesAttributeName tells
                // the renderer that the browser already updates "value" itself.
                campo.AddAttribute(23, "value", BindConverter.FormatValue(valores.HoraInicio));
                campo.AddAttribute(24, "onchange",
                    EventCallback.Factory.CreateBinder(this, (int valor) => valores.HoraInicio = valor, valores.HoraInicio));
                campo.SetUpdatesAttributeName("value");
                // Start hours run from 0 to 23, while end hours run from 1 to 24, where Hora
                // labels 24 as midnight.
                for (int hora = 0; hora < 24; hora++)
                {
                    campo.OpenElement(25, "option");
                    campo.AddAttribute(26, "value", hora);
                    campo.AddContent(27, Hora(hora));
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(16, " ");

            tarjeta.OpenComponent<Campo>(30);
            tarjeta.AddComponentParameter(31, "Id", "ajustes-hasta");
            tarjeta.AddComponentParameter(32, "Etiqueta", T["Ajustes.Horario.Hasta"].Value);
            tarjeta.AddAttribute(33, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(40, "select");
                campo.AddAttribute(41, "class", "sz-entrada");
                campo.AddAttribute(42, "id", "ajustes-hasta");
                campo.AddAttribute(43, "value", BindConverter.FormatValue(valores.HoraFin));
                campo.AddAttribute(44, "onchange",
                    EventCallback.Factory.CreateBinder(this, (int valor) => valores.HoraFin = valor, valores.HoraFin));
                campo.SetUpdatesAttributeName("value");
                for (int hora = 1; hora <= 24; hora++)
                {
                    campo.OpenElement(45, "option");
                    campo.AddAttribute(46, "value", hora);
                    campo.AddContent(47, Hora(hora));
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();

            // Shows a warning when the end is not after the start, for example start 9 and end 9,
            // or start 22 and end 6. Nothing in this component blocks saving such values.
            if (valores.HoraFin <= valores.HoraInicio)
            {
                tarjeta.OpenComponent<Aviso>(50);
                tarjeta.AddComponentParameter(51, "Tono", Tono.Cuidado);
                tarjeta.AddAttribute(52, "ChildContent", (RenderFragment)(aviso =>
                    aviso.AddContent(53, T["Ajustes.Horario.AlReves"].Value)));
                tarjeta.CloseComponent();
            }

            tarjeta.OpenComponent<Campo>(60);
            tarjeta.AddComponentParameter(61, "Id", "ajustes-proveedor");
            tarjeta.AddComponentParameter(62, "Etiqueta", T["Ajustes.Proveedor"].Value);
            tarjeta.AddComponentParameter(63, "Ayuda", T["Ajustes.Proveedor.Ayuda"].Value);
            tarjeta.AddAttribute(64, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(70, "input");
                campo.AddAttribute(71, "class", "sz-entrada esc-numero");
                campo.AddAttribute(72, "id", "ajustes-proveedor");
                campo.AddAttribute(73, "type", "number");
                campo.AddAttribute(74, "min", "1");
                campo.AddAttribute(75, "max", "500");
                campo.AddAttribute(76, "aria-describedby", Campo.IdDescripcion("ajustes-proveedor"));
                // Invariant culture is used because number inputs always exchange values in
                // invariant format, whatever the page language.
                campo.AddAttribute(77, "value",
                    BindConverter.FormatValue(valores.MaxPorProveedorHora, CultureInfo.InvariantCulture));
                campo.AddAttribute(78, "onchange",
                    EventCallback.Factory.CreateBinder(this, (int valor) => valores.MaxPorProveedorHora = valor,
                        valores.MaxPorProveedorHora, CultureInfo.InvariantCulture));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(65, " ");

            tarjeta.OpenElement(80, "div");
            tarjeta.AddAttribute(81, "class", "sz-fila");
            tarjeta.OpenComponent<Boton>(82);
            // Both save buttons call GuardarAsync, and each one saves every value in _valores, not
            // only those of its own card.
            tarjeta.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsync));
            tarjeta.AddComponentParameter(84, "Icono", "circle-check");
            tarjeta.AddAttribute(85, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(86, C["Accion.Guardar"].Value)));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Tarjeta del país y la región de los festivos.</summary>
    private void PintarFestivos(RenderTreeBuilder builder, ValoresAjustes valores)
    {
        builder.OpenComponent<Tarjeta>(0);
        builder.AddComponentParameter(1, "Titulo", T["Ajustes.Festivos.Titulo"].Value);
        builder.AddComponentParameter(2, "Subtitulo", T["Ajustes.Festivos.Subtitulo"].Value);
        builder.AddComponentParameter(3, "Icono", "calendar");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenElement(10, "div");
            tarjeta.AddAttribute(11, "class", "esc-rejilla-2");

            tarjeta.OpenComponent<Campo>(12);
            tarjeta.AddComponentParameter(13, "Id", "ajustes-pais");
            tarjeta.AddComponentParameter(14, "Etiqueta", T["Ajustes.Festivos.Pais"].Value);
            tarjeta.AddAttribute(15, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(20, "select");
                campo.AddAttribute(21, "class", "sz-entrada");
                campo.AddAttribute(22, "id", "ajustes-pais");
                campo.AddAttribute(23, "value", valores.FestivosPais);
                // This select uses a plain callback instead of a binder, because CambiarPais also
                // has to clear the region.
                campo.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarPais));
                campo.OpenElement(25, "option");
                // The attribute without a value gives this option an empty value, which matches
                // the empty FestivosPais that means no country.
                campo.AddAttribute(26, "value");
                campo.AddContent(27, T["Ajustes.Festivos.Ninguno"].Value);
                campo.CloseElement();
                // Countries are sorted by their displayed name under the current culture, so the
                // order follows the shown language rather than the codes.
                IEnumerable<string> paises = RegionesFestivos.Paises
                    .OrderBy(p => NombresPaises.Nombre(p), StringComparer.CurrentCulture);
                foreach (string pais in paises)
                {
                    campo.OpenElement(28, "option");
                    campo.AddAttribute(29, "value", pais);
                    campo.AddContent(30, NombresPaises.Nombre(pais));
                    campo.CloseElement();
                }

                campo.CloseElement();
            }));
            tarjeta.CloseComponent();

            // Regiones may give null or an empty list. With no country, or a country without
            // regions, the card shows only the country select.
            IReadOnlyList<RegionFestivos>? regiones = RegionesFestivos.Regiones(valores.FestivosPais);
            if (regiones is { Count: > 0 })
            {
                tarjeta.OpenComponent<Campo>(40);
                tarjeta.AddComponentParameter(41, "Id", "ajustes-region");
                tarjeta.AddComponentParameter(42, "Etiqueta", T["Ajustes.Festivos.Region"].Value);
                tarjeta.AddAttribute(43, "ChildContent", (RenderFragment)(campo =>
                {
                    campo.OpenElement(50, "select");
                    campo.AddAttribute(51, "class", "sz-entrada");
                    campo.AddAttribute(52, "id", "ajustes-region");
                    campo.AddAttribute(53, "value", BindConverter.FormatValue(valores.FestivosRegion));
                    // Choosing the first option binds an empty region, which stands for national
                    // holidays only.
                    campo.AddAttribute(54, "onchange",
                        EventCallback.Factory.CreateBinder(this, (string? valor) => valores.FestivosRegion = valor!,
                            valores.FestivosRegion));
                    campo.SetUpdatesAttributeName("value");
                    campo.OpenElement(55, "option");
                    campo.AddAttribute(56, "value");
                    campo.AddContent(57, T["Ajustes.Festivos.SoloNacionales"].Value);
                    campo.CloseElement();
                    foreach (RegionFestivos region in regiones)
                    {
                        campo.OpenElement(58, "option");
                        campo.AddAttribute(59, "value", region.Codigo);
                        campo.AddContent(60, region.Nombre);
                        campo.CloseElement();
                    }

                    campo.CloseElement();
                }));
                tarjeta.CloseComponent();
            }

            tarjeta.CloseElement();
            tarjeta.AddMarkupContent(70, " ");

            tarjeta.OpenElement(71, "div");
            tarjeta.AddAttribute(72, "class", "sz-fila");
            tarjeta.OpenComponent<Boton>(73);
            tarjeta.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsync));
            tarjeta.AddComponentParameter(75, "Icono", "circle-check");
            tarjeta.AddAttribute(76, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(77, T["Ajustes.Festivos.Guardar"].Value)));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Tarjeta para añadir días sin envío y con la lista de los que vienen.</summary>
    private void PintarDiasSinEnvio(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tarjeta>(0);
        builder.AddComponentParameter(1, "Titulo", T["Ajustes.DiasSinEnvio.Titulo"].Value);
        builder.AddComponentParameter(2, "Subtitulo", T["Ajustes.DiasSinEnvio.Subtitulo"].Value);
        builder.AddComponentParameter(3, "Icono", "calendar");
        builder.AddComponentParameter(4, "Clase", "esc-ancho-completo");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenElement(10, "form");
            tarjeta.AddAttribute(11, "class", "esc-fila-formulario");
            // Submitting the form, by the button or by Enter in either input, runs AnadirDiaAsync.
            // The preventDefault on the next line stops the browser from reloading the page.
            tarjeta.AddAttribute(12, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AnadirDiaAsync));
            tarjeta.AddEventPreventDefaultAttribute(13, "onsubmit", true);

            tarjeta.OpenComponent<Campo>(14);
            tarjeta.AddComponentParameter(15, "Id", "dia-fecha");
            tarjeta.AddComponentParameter(16, "Etiqueta", T["Ajustes.DiasSinEnvio.Fecha"].Value);
            tarjeta.AddComponentParameter(17, "Error", _errorDia);
            tarjeta.AddAttribute(18, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(20, "input");
                campo.AddAttribute(21, "class", "sz-entrada");
                campo.AddAttribute(22, "id", "dia-fecha");
                campo.AddAttribute(23, "type", "date");
                campo.AddAttribute(24, "value",
                    BindConverter.FormatValue(_nuevaFecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                campo.AddAttribute(25, "onchange",
                    EventCallback.Factory.CreateBinder(this, (DateOnly? valor) => _nuevaFecha = valor, _nuevaFecha,
                        "yyyy-MM-dd", CultureInfo.InvariantCulture));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(19, " ");

            tarjeta.OpenComponent<Campo>(30);
            tarjeta.AddComponentParameter(31, "Id", "dia-descripcion");
            tarjeta.AddComponentParameter(32, "Etiqueta", T["Ajustes.DiasSinEnvio.Motivo"].Value);
            tarjeta.AddComponentParameter(33, "Clase", "esc-crece");
            tarjeta.AddAttribute(34, "ChildContent", (RenderFragment)(campo =>
            {
                campo.OpenElement(40, "input");
                campo.AddAttribute(41, "class", "sz-entrada");
                campo.AddAttribute(42, "id", "dia-descripcion");
                campo.AddAttribute(43, "maxlength", "120");
                campo.AddAttribute(44, "placeholder", T["Ajustes.DiasSinEnvio.MotivoEjemplo"].Value);
                campo.AddAttribute(45, "value", BindConverter.FormatValue(_nuevaDescripcion));
                campo.AddAttribute(46, "onchange",
                    EventCallback.Factory.CreateBinder(this, (string? valor) => _nuevaDescripcion = valor,
                        _nuevaDescripcion));
                campo.SetUpdatesAttributeName("value");
                campo.CloseElement();
            }));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(35, " ");

            tarjeta.OpenComponent<Boton>(50);
            tarjeta.AddComponentParameter(51, "TipoHtml", "submit");
            tarjeta.AddComponentParameter(52, "Variante", VarianteBoton.Normal);
            tarjeta.AddComponentParameter(53, "Icono", "plus");
            tarjeta.AddAttribute(54, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(55, T["Ajustes.DiasSinEnvio.Anadir"].Value)));
            tarjeta.CloseComponent();
            tarjeta.CloseElement();

            // This return leaves only this card's fragment after closing the form, so no table is
            // emitted when the list is empty.
            if (_dias.Count == 0)
            {
                tarjeta.OpenElement(60, "p");
                tarjeta.AddAttribute(61, "class", "sz-nota");
                tarjeta.AddContent(62, T["Ajustes.DiasSinEnvio.Ninguno"].Value);
                tarjeta.CloseElement();
                return;
            }

            tarjeta.OpenElement(70, "div");
            tarjeta.AddAttribute(71, "class", "sz-tabla-caja");
            tarjeta.OpenElement(72, "table");
            tarjeta.AddAttribute(73, "class", "sz-tabla");
            tarjeta.OpenElement(74, "thead");
            tarjeta.OpenElement(75, "tr");
            tarjeta.OpenElement(76, "th");
            tarjeta.AddContent(77, T["Ajustes.DiasSinEnvio.Fecha"].Value);
            tarjeta.CloseElement();
            tarjeta.OpenElement(78, "th");
            tarjeta.AddContent(79, T["Ajustes.DiasSinEnvio.Motivo"].Value);
            tarjeta.CloseElement();
            tarjeta.OpenElement(80, "th");
            tarjeta.AddContent(81, T["Ajustes.DiasSinEnvio.Origen"].Value);
            tarjeta.CloseElement();
            tarjeta.OpenElement(82, "th");
            tarjeta.OpenElement(83, "span");
            tarjeta.AddAttribute(84, "class", "sz-oculto-visual");
            tarjeta.AddContent(85, T["Tabla.Acciones"].Value);
            tarjeta.CloseElement();
            tarjeta.CloseElement();
            tarjeta.CloseElement();
            tarjeta.CloseElement();
            tarjeta.AddMarkupContent(86, " ");

            tarjeta.OpenElement(90, "tbody");
            // _dias arrives in calendar order from LeerDiasAsync, so rows need no sorting here.
            foreach (DiaSinEnvio dia in _dias)
            {
                tarjeta.OpenElement(91, "tr");

                tarjeta.OpenElement(92, "td");
                tarjeta.AddAttribute(93, "class", "sz-cifras");
                // "D" gives the long date of the current culture, such as a weekday, day, month
                // and year.
                tarjeta.AddContent(94, dia.Fecha.ToString("D", CultureInfo.CurrentCulture));
                tarjeta.CloseElement();
                tarjeta.AddMarkupContent(95, " ");

                tarjeta.OpenElement(96, "td");
                tarjeta.AddContent(97, dia.Descripcion);
                tarjeta.CloseElement();
                tarjeta.AddMarkupContent(98, " ");

                tarjeta.OpenElement(99, "td");
                tarjeta.OpenComponent<Pastilla>(100);
                tarjeta.AddComponentParameter(101, "Tono",
                    dia.Origen == OrigenDiaSinEnvio.Festivo ? Tono.Info : Tono.Neutro);
                tarjeta.AddAttribute(102, "ChildContent", (RenderFragment)(pastilla =>
                    pastilla.AddContent(103, T["Ajustes.DiasSinEnvio.Origen." + dia.Origen].Value)));
                tarjeta.CloseComponent();
                tarjeta.CloseElement();
                tarjeta.AddMarkupContent(104, " ");

                tarjeta.OpenElement(105, "td");
                tarjeta.AddAttribute(106, "class", "num");
                // Only rows with Origen Propio get a delete button; holiday rows keep an empty
                // cell.
                if (dia.Origen == OrigenDiaSinEnvio.Propio)
                {
                    tarjeta.OpenComponent<Boton>(107);
                    tarjeta.AddComponentParameter(108, "Variante", VarianteBoton.Fantasma);
                    tarjeta.AddComponentParameter(109, "Pequeno", true);
                    tarjeta.AddComponentParameter(110, "Icono", "trash-2");
                    tarjeta.AddComponentParameter(111, "SoloIcono", true);
                    tarjeta.AddComponentParameter(112, "EtiquetaAccesible",
                        T["Ajustes.DiasSinEnvio.Quitar", dia.Fecha.ToString("d", CultureInfo.CurrentCulture)].Value);
                    tarjeta.AddComponentParameter(113, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarDiaAsync(dia.Fecha)));
                    tarjeta.CloseComponent();
                }

                tarjeta.CloseElement();
                tarjeta.CloseElement();
            }

            tarjeta.CloseElement();
            tarjeta.CloseElement();
            tarjeta.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The country and region read here become the baseline that GuardarAsync compares against
        // to decide whether holidays must be fetched again.
        _valores = await ValoresAjustes.LeerAsync(Fabrica);
        (_pais, _region) = (_valores.FestivosPais, _valores.FestivosRegion);
        await LeerDiasAsync();
    }

    /// <summary>
    ///     Lee los días sin envío futuros o de hoy, hasta sesenta.
    /// </summary>
    private async Task LeerDiasAsync()
    {
        // Days before today are left out, and Take(60) caps the list at sixty rows.
        DateOnly hoy = DateOnly.FromDateTime(Reloj.GetLocalNow().DateTime);

        await using ContextoLocal bd = await Fabrica.CreateDbContextAsync();
        _dias = await bd.DiasSinEnvio
            .AsNoTracking()
            .Where(d => d.Fecha >= hoy)
            .OrderBy(d => d.Fecha)
            .Take(60)
            .ToListAsync();
    }

    /// <summary>
    /// The value 24 needs its own text because TimeOnly cannot hold hour 24. Other hours use the
    /// culture's short time, so 9 becomes "9:00" or "9:00 AM" depending on culture.
    /// </summary>
    private string Hora(int h) => h == 24
        ? T["Ajustes.Horario.Medianoche"]
        : new TimeOnly(h, 0).ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// If the select sends no value, the language falls back to "en".
    /// </summary>
    private Task CambiarIdiomaAsync(ChangeEventArgs e) =>
        Preferencias.CambiarIdiomaAsync(e.Value?.ToString() ?? "en");

    /// <summary>
    ///     Cambiar de país quita la región: la que pertenecía al país que se
    ///     deja no vale para el nuevo.
    /// </summary>
    private void CambiarPais(ChangeEventArgs e)
    {
        // A null value becomes the empty string, which means no country.
        _valores!.FestivosPais = e.Value?.ToString() ?? "";
        // Clearing the region here keeps a region code of the old country from being saved
        // alongside the new one.
        _valores.FestivosRegion = "";
    }

    /// <summary>
    ///     Guarda todo y, si han cambiado el país o la región, vuelve a pedir
    ///     los festivos y borra los días sin envío que vinieron de un calendario:
    ///     sin eso seguirían pareciendo del país y de la región dejados.
    /// </summary>
    private async Task GuardarAsync()
    {
        // The save buttons render only after loading, but this check covers any call made before
        // then.
        if (_valores is null)
        {
            return;
        }

        // The values are saved first, so the comparison below works on exactly what was stored.
        await _valores.GuardarAsync(Fabrica);

        var (paisNuevo, regionNueva) = (_valores.FestivosPais, _valores.FestivosRegion);
        // Compares against the values from the last load or resync. For example, loaded "ES"/"MD"
        // then saved as "ES"/"" counts as a change because the region differs.
        if (paisNuevo != _pais || regionNueva != _region)
        {
            (_pais, _region) = (paisNuevo, regionNueva);

            // Se vacía la marca de la sincronización de festivos, para que la
            // próxima los vuelva a pedir para el país y la región nuevos.
            await using (ContextoLocal bd = await Fabrica.CreateDbContextAsync())
            {
                // The empty mark is written through the same context as the delete on the next
                // line.
                await new Galritor.Core.Ajustes(bd).GuardarAsync("Sincronizacion.Festivos", "");
                // ExecuteDeleteAsync deletes in the database without loading entities. It removes
                // every Festivo day, past ones included, while days added by hand stay.
                await bd.DiasSinEnvio.Where(d => d.Origen == OrigenDiaSinEnvio.Festivo).ExecuteDeleteAsync();
            }

            // A rellenar en segundo plano, que esperar a la red dejaría el
            // botón mientras tanto con la sensación de que no ha hecho nada.
            _ = Task.Run(async () =>
            {
                // Runs on a pool thread, so the click handler can finish without waiting for the
                // network.
                await Sincronizacion.SincronizarAsync();
                // InvokeAsync moves back onto the component's dispatcher, because LeerDiasAsync
                // replaces _dias and rendering must happen there.
                await InvokeAsync(async () =>
                {
                    await LeerDiasAsync();
                    // A re-render has to be requested here, since this code runs outside an event
                    // handler and Blazor would not re-render on its own.
                    StateHasChanged();
                });
            });
            // Reading now shows the deleted holidays gone straight away, before the background
            // sync brings the new ones.
            await LeerDiasAsync();
        }

        // The notice appears on every save, even while the background sync may still be running.
        Notificaciones.Mostrar(T["Ajustes.Guardados"], Tono.Bien);
    }

    private async Task AnadirDiaAsync()
    {
        _errorDia = null;
        // The pattern both checks for a date and binds it to fecha for the rest of the method.
        if (_nuevaFecha is not { } fecha)
        {
            _errorDia = T["Ajustes.DiasSinEnvio.FaltaFecha"];
            return;
        }

        await using (ContextoLocal bd = await Fabrica.CreateDbContextAsync())
        {
            // A day that already exists on this date is updated instead of added. If it came from
            // a holiday, it becomes Propio, so it can then be deleted here and survives the
            // holiday clean-up in GuardarAsync.
            DiaSinEnvio? existente = await bd.DiasSinEnvio.FirstOrDefaultAsync(d => d.Fecha == fecha);
            // A blank or whitespace-only reason is replaced by the localized default text; any
            // other reason is trimmed.
            string descripcion = string.IsNullOrWhiteSpace(_nuevaDescripcion)
                ? T["Ajustes.DiasSinEnvio.SinMotivo"].Value
                : _nuevaDescripcion.Trim();
            if (existente is null)
            {
                bd.DiasSinEnvio.Add(new DiaSinEnvio
                {
                    Fecha = fecha, Descripcion = descripcion, Origen = OrigenDiaSinEnvio.Propio
                });
            }
            else
            {
                existente.Descripcion = descripcion;
                existente.Origen = OrigenDiaSinEnvio.Propio;
            }

            // One SaveChangesAsync covers both the insert and the update path.
            await bd.SaveChangesAsync();
        }

        // The form is cleared only after a successful save. A missing date returns early and keeps
        // the typed reason.
        _nuevaFecha = null;
        _nuevaDescripcion = null;
        await LeerDiasAsync();
    }

    /// <summary>
    ///     Borra un día añadido a mano. Los festivos no se quitan desde aquí.
    /// </summary>
    private async Task QuitarDiaAsync(DateOnly fecha)
    {
        await using (ContextoLocal bd = await Fabrica.CreateDbContextAsync())
        {
            // The Propio filter keeps holiday rows even when a holiday shares this date.
            await bd.DiasSinEnvio.Where(d => d.Fecha == fecha && d.Origen == OrigenDiaSinEnvio.Propio)
                .ExecuteDeleteAsync();
        }

        // Re-reads the list so the removed day disappears and the next upcoming one can fill the
        // sixty-row cap.
        await LeerDiasAsync();
    }
}
