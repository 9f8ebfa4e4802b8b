using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Componentes.Contactos;
using Galritor.Programa.Componentes.Resultados;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Campanas;

/// <summary>
/// A quién va la campaña: los contactos vinculados, desde qué listas se recibe,
/// y el panel para verlos y sacar alguno si hay que retirarlo.
/// </summary>
public partial class PanelDestinatarios
{
    [Parameter, EditorRequired] public FichaCampana Ficha { get; set; } = null!;

    /// <summary>Se pide otra vez la ficha tras apuntar, para que se vea al volver.</summary>
    [Parameter] public EventCallback OnCambio { get; set; }

    /// <summary>
    /// Los que pasan el filtro, en el mismo orden y con las mismas columnas que la tabla y
    /// el CSV: el botón de exportar de arriba también exporta esto y no lo que hay debajo.
    /// </summary>
    private async Task<TablaExportable> TablaAsync()
    {
        var (_, filas) = await Contactos.PaginaAsync(new FiltroContactos { IdCampana = Ficha.Campana.Id, Sacados = _sacados },
            OrdenContactos.Email, false, 0, int.MaxValue);
        var columnas = new List<Columna<FilaContacto>>(8)
        {
            new(T["Contacto.Campo.Email"],     TipoColumna.Texto, f => f.Email),
            new(T["Contacto.Campo.Nombre"],    TipoColumna.Texto, f => f.Nombre),
            new(T["Contacto.Campo.Apellidos"], TipoColumna.Texto, f => f.Apellidos),
            new(T["Contacto.Campo.Empresa"],   TipoColumna.Texto, f => f.Empresa),
            new(T["Contactos.Columna.Estado"], TipoColumna.Texto, f => C[EstadosContacto.Clave(f.Estado)].Value),
            new(T["Resultados.Col.Enviados"],  TipoColumna.Numero, f => f.Envios),
            new(T["Contactos.Columna.Actividad"], TipoColumna.FechaHora, f => f.UltimaActividad),
            new(T["Contactos.Columna.Alta"],  TipoColumna.FechaHora, f => f.Alta),
        };
        return Columnas.Exportable(Ficha.Campana.Nombre, columnas, filas);
    }

    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;
    [Inject] private ServicioCampanas Campanas { get; set; } = null!;

    [Parameter] public bool Virtualizar { get; set; } = true;

    private bool _sacados;
    private bool _apuntando;
    private string? _error;

    /// <summary>
    /// Desde dónde: «todos los contactos» o un grupo de origen —lista, segmento o etiqueta—.
    /// </summary>
    private string _desde = "";
    private List<ResumenLista> _listas = [];
    private List<ResumenSegmento> _segmentos = [];
    private List<ResumenEtiqueta> _etiquetas = [];

    private async Task AbrirAsync()
    {
        _listas = await Contactos.ListasAsync();
        _segmentos = await Contactos.SegmentosAsync();
        _etiquetas = await Contactos.EtiquetasAsync();
        _desde = "";
        _error = null;
        _apuntando = true;
    }

    private async Task ApuntarAsync()
    {
        if (_desde.Length == 0) { _error = T["Recibe.Error.Desde"]; return; }

        int apuntados = _desde == "todos"
            ? await Campanas.ApuntarAsync(Ficha.Campana.Id, null, null, null)
            : await Campanas.ApuntarAsync(Ficha.Campana.Id,
                  idLista: Id('l'), idSegmento: Id('s'), idEtiqueta: Id('e'));
        _apuntando = false;
        Notificaciones.Mostrar(T.Plural("Masiva.Hecho", apuntados));
        await OnCambio.InvokeAsync();
    }

    /// <summary>El id de una lista o segmento o etiqueta, cuando es ese el elegido.</summary>
    private int? Id(char tipo) =>
        _desde[0] == tipo && int.TryParse(_desde[1..], CultureInfo.InvariantCulture, out int id) ? id : null;
}
