/*
 * Code-behind for the Blazor page of one campaign, which takes the campaign number and the open
 * tab from the route. When the campaign changes, OnParametersSetAsync reads the general schedule
 * and then CargarAsync loads the campaign record and its forecast. Resumen and Arreglo turn that
 * loaded state into summary text and fix-it routes. Each action calls the campaign service and
 * then reloads through CargarAsync or navigates away. Starting is a two-step flow: ComprobarAsync
 * stores a check in _arranque, and ConfirmarArranqueAsync acts only on a check that allows
 * starting.
 */
using Microsoft.AspNetCore.Components;
using Galritor.Core.Campanas;
using Galritor.Core.Envios;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Campanas;
using Galritor.Programa.Marco;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Campanas;

/// <summary>
/// La campaña: los números grandes, el resumen, los avisos y las pestañas con sus paneles.
/// </summary>
public partial class PaginaCampana
{
    /// <summary>El orden de las pestañas, en la ruta y en los enlaces.</summary>
    private static readonly string[] Nombres = ["correos", "recibe", "altas", "ajustes"];

    /// <summary>El número de la campaña, del enlace.</summary>
    [Parameter] public int Id { get; set; }

    /// <summary>La pestaña abierta, del enlace. Sin ella, la primera.</summary>
    [Parameter] public string? Pestana { get; set; }

    private FichaCampana? _ficha;
    /// <summary>
    /// Default start and end hours, shown until HorarioGeneralAsync replaces them on the first
    /// load.
    /// </summary>
    private (int Inicio, int Fin) _general = (8, 17);
    private Prevision? _prevision;
    private ComprobacionArranque? _arranque;
    /// <summary>
    /// Holds a refused deletion so the page can offer to stop the campaign instead.
    /// </summary>
    private CampanaConEnviosException? _eliminarConEnvios;
    private bool _eliminar;
    private bool _archivar;

    /// <summary>
    /// A missing tab resolves to "correos" and index 0, and an unknown name gives -1, which is
    /// clamped to 0; for example, "altas" gives 2.
    /// </summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? Nombres[0]));

    private static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    private static string Pct(double? t) =>
        t is { } v ? v.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) : "—";

    protected override async Task OnParametersSetAsync()
    {
        // A new tab under the same campaign only changes Pestana, so nothing is fetched again.
        if (_ficha?.Campana.Id == Id) { return; }
        _general = await Campanas.HorarioGeneralAsync();
        await CargarAsync();
    }

    private async Task CargarAsync()
    {
        _ficha = await Campanas.LeerAsync(Id);
        if (_ficha is null)
        {
            Navegacion.NavigateTo(Secciones.Campanas.Ruta);
            return;
        }
        // When the forecast throws SoloProException, it is cleared to null rather than left from
        // an earlier campaign.
        try { _prevision = await Campanas.PrevisionAsync(Id); }
        catch (Core.Seguridad.SoloProException) { _prevision = null; }
    }

    /// <summary>
    /// The first tab uses the bare route and the others append their name, so i = 2 gives
    /// campanas/{Id}/altas.
    /// </summary>
    private void Cambiar(int i) =>
        Navegacion.NavigateTo(i == 0 ? $"campanas/{Id}" : $"campanas/{Id}/{Nombres[i]}");

    /// <summary>Los días y la hora, el quién envía y el buzón: lo que la comprobación tacharía.</summary>
    private string Resumen()
    {
        var ficha = _ficha;
        if (ficha is null) { return ""; }

        // Days sort by their raw DiaSemana value, and the modulo below maps a value of 7 to
        // Sunday, which is DayOfWeek 0.
        var dias = ficha.Campana.Horarios.Where(h => h.Envia).OrderBy(h => h.DiaSemana).ToList();
        var remitente = ficha.Campana.Remitente?.NombreDe;

        if (dias.Count == 0) { return T["Campana.Resumen.SinDias"]; }

        var cuando = string.Join(", ", dias.Select(h =>
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(h.DiaSemana % 7))));

        // General hours, such as 8 to 17, are shown only if every sending day uses them; a single
        // day with its own hours switches the text.
        var horas = dias.FirstOrDefault(h => !h.UsaHorarioGeneral) is null
            ? T["Campana.Resumen.Horas", _general.Inicio, _general.Fin].Value
            : T["Campana.Resumen.HorasPropias"].Value;

        return remitente is null
            ? T["Campana.Resumen.SinBuzon", cuando, horas]
            : T["Campana.Resumen", cuando, horas, remitente];
    }

    /// <summary>Adónde llevar al que la comprobación ha parado.</summary>
    private string Arreglo(ProblemaArranque p) => p switch
    {
        ProblemaArranque.SinRemitente or ProblemaArranque.SinDiasDeEnvio     => $"campanas/{Id}/ajustes",
        ProblemaArranque.RemitenteInactivo         => _ficha?.Campana.IdRemitente is { } r ? $"quien-envia/{r}" : "quien-envia",
        ProblemaArranque.CampanaArchivada          => $"campanas/{Id}",
        ProblemaArranque.SinPersonas               => $"campanas/{Id}/recibe",
        ProblemaArranque.SinMensajes               => $"campanas/{Id}",
        _                                          => "mi-licencia",
    };

    // === Acciones =========================================================

    private async Task ComprobarAsync() => _arranque = await Campanas.ComprobarAsync(Id);

    private async Task ConfirmarArranqueAsync()
    {
        // Confirming without a prior successful check only closes the dialog.
        if (_arranque is not { PuedeArrancar: true }) { _arranque = null; return; }

        var arrancada = await Campanas.PonerEnMarchaAsync(Id);
        // A failed start keeps its result so its problems stay visible, while a successful start
        // clears the dialog.
        _arranque = arrancada.PuedeArrancar ? null : arrancada;
        if (arrancada.PuedeArrancar)
        {
            Notificaciones.Mostrar(T["Campana.EnMarcha", arrancada.Mensaje(Preferencias.Idioma)]);
        }
        await CargarAsync();
    }

    private async Task PararAsync()
    {
        await Campanas.PararAsync(Id);
        Notificaciones.Mostrar(T["Campana.Parada"]);
        await CargarAsync();
    }

    private async Task ArchivarAsync(bool archivar)
    {
        _archivar = false;
        await Campanas.ArchivarAsync(Id, archivar);
        Notificaciones.Mostrar(archivar ? T["Campana.Archivada.Hecho"] : T["Campana.Desarchivada.Hecho"]);
        await CargarAsync();
    }

    private async Task ReanudarAsync()
    {
        await Campanas.ReanudarAsync(Id);
        await CargarAsync();
    }

    private async Task CopiarAsync()
    {
        var copia = await Campanas.CopiarAsync(Id);
        Notificaciones.Mostrar(T["Campana.Copiada"]);
        Navegacion.NavigateTo($"campanas/{copia}");
    }

    private async Task EliminarAsync(bool confirmado)
    {
        // An unconfirmed delete with zero sends only opens the confirmation. If no record is
        // loaded, null is not equal to 0, so the call goes straight to the service.
        if (!confirmado && _ficha?.Total.Enviados == 0) { _eliminar = true; return; }

        try
        {
            await Campanas.EliminarAsync(Id, confirmado);
            Notificaciones.Mostrar(T["Campana.Eliminada"]);
            Navegacion.NavigateTo(Secciones.Campanas.Ruta);
        }
        catch (CampanaConEnviosException e)
        {
            _eliminarConEnvios = e;
        }
    }

    private async Task PararEnLugarDeBorrarAsync()
    {
        // Closes the refusal dialog before stopping, which then notifies and reloads.
        _eliminarConEnvios = null;
        await PararAsync();
    }
}
