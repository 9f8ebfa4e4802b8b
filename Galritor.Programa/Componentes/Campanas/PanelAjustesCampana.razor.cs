using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Campanas;

/// <summary>
/// Los ajustes de una campaña: lo que decide cómo y a quién se le envía.
/// </summary>
public partial class PanelAjustesCampana
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private ServicioCampanas Campanas { get; set; } = default!;

    /// <summary>La campaña que se edita, con su horario.</summary>
    [Parameter, EditorRequired] public FichaCampana Ficha { get; set; } = default!;

    /// <summary>
    /// Quien guarda se entera de que los ajustes están en sitio y
    /// elige ese momento para recargar.
    /// </summary>
    [Parameter] public EventCallback OnGuardado { get; set; }

    private Campana _datos = new();
    private List<HorarioCampana> _horario = new();
    private List<Remitente> _buzones = new();
    private (int desde, int hasta) _general = (8, 17);
    private int _buzon;
    private string? _errorNombre;
    private string? _errorHorario;

    protected override async Task OnInitializedAsync()
    {
        _buzones = await Campanas.BuzonesAsync();
        _general = await Campanas.HorarioGeneralAsync();

        var c = Ficha.Campana;
        // Edits go to this new Campana, so Ficha.Campana keeps its loaded fields while the panel
        // is open.
        _datos = new Campana
        {
            Id = c.Id,
            Nombre = c.Nombre,
            IdRemitente = c.IdRemitente,
            Prioridad = c.Prioridad,
            TrackearAperturas = c.TrackearAperturas,
            TrackearClics = c.TrackearClics,
            IdiomaPorDefecto = c.IdiomaPorDefecto,
            AlResponder = c.AlResponder,
            Notas = c.Notas
        };
        // Zero stands for no sender mailbox. GuardarAsync turns it back into null.
        _buzon = c.IdRemitente ?? 0;

        // Siempre los siete días. Los que no tenga la campana se calzan
        // por defecto: lunes a viernes enviando, fin de semana no.
        _horario = Enumerable.Range(1, 7)
            .Select(d =>
            {
                // If a day appears twice, the first entry wins.
                var h = c.Horarios.FirstOrDefault(x => x.DiaSemana == d);
                return h is null
                    ? new HorarioCampana { DiaSemana = d, Envia = d <= 5 }
                    : new HorarioCampana
                    {
                        DiaSemana = d,
                        Envia = h.Envia,
                        HoraInicio = h.HoraInicio,
                        HoraFin = h.HoraFin
                    };
            })
            .ToList();

        // Las tres marcas de siempre; lo que el usuario ya hubiera
        // escrito a mano cae en la más cercana, que es de donde viene.
        _datos.Prioridad = _datos.Prioridad <= 3 ? 2
            : _datos.Prioridad >= 7 ? 8 : 5;
    }

    /// <summary>
    /// El nombre de la posición, en orden ISO (1=lunes … 7=domingo).
    /// </summary>
    private static string NombreDia(int iso)
    {
        // DayOfWeek counts from Sunday as 0, so iso % 7 maps 7 to Sunday and 1–6 straight onto
        // Monday–Saturday.
        string d = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)(iso % 7));
        // An empty day name is returned as is, since d[0] would throw on it.
        return d.Length == 0 ? d : char.ToUpper(d[0], System.Globalization.CultureInfo.CurrentCulture) + d[1..];
    }

    /// <summary>Una hora redonda, como 08:00.</summary>
    private static string Hora(int h) => $"{h:00}:00";

    /// <summary>
    /// Cambiar a "su horario" parte de la franja general, que es la que
    /// se está usando: cambiar de regla no tiene que costar una hora.
    /// </summary>
    private void CambiarTipo(HorarioCampana dia, string? tipo)
    {
        if (tipo == "general")
        {
            // Null hours mark the day as following the general range.
            dia.HoraInicio = dia.HoraFin = null;
        }
        else
        {
            dia.HoraInicio = _general.desde;
            dia.HoraFin = _general.hasta;
        }
    }

    private async Task GuardarAsync()
    {
        _errorNombre = string.IsNullOrWhiteSpace(_datos.Nombre)
            ? T["Campana.Error.Nombre"].Value : null;
        // A comparison with a null hour is false, so a day missing either hour raises no error
        // here. Equal hours, such as 9 to 9, do.
        _errorHorario = _horario.Any(h => h.Envia && !h.UsaHorarioGeneral
                && h.HoraFin <= h.HoraInicio)
            ? T["Campana.Error.Horas"].Value
            : !_horario.Any(h => h.Envia) ? T["Campana.Error.SinDias"].Value : null;

        if (_errorNombre is not null || (_errorHorario != null && _horario.Any(h => h.Envia)))
        {
            return;
        }

        // Any value of 0 or below is saved as no sender.
        _datos.IdRemitente = _buzon > 0 ? _buzon : null;
        try
        {
            await Campanas.GuardarAjustesAsync(_datos, _horario);
            Notificaciones.Mostrar(T["Campana.Guardada"]);
            // Reached only after a successful save. A repeated name shows its error without the
            // notice or the callback.
            await OnGuardado.InvokeAsync();
        }
        catch (NombreCampanaRepetidoException)
        {
            // Any other exception propagates out of GuardarAsync.
            _errorNombre = T["Campana.Error.NombreRepetido"].Value;
        }
    }
}
