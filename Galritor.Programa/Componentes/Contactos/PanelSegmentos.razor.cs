/*
 * Blazor component code that lists contact segments with their match counts, edits one segment's
 * conditions, and deletes a segment. Loading fetches the segments and then counts each one in
 * turn. Editing copies a segment into an Edicion draft made of FilaCondicion rows and counts that
 * draft. Each change to the draft goes through Recontar, which delays a recount and cancels any
 * pending one through the shared _espera source. Saving or deleting reloads the list and its
 * counts.
 */
using Galritor.Core.Contactos;
using Galritor.Textos;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;
using Galritor.Programa;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>Segmentos de contactos: lista, editor y borrado.</summary>
public partial class PanelSegmentos : ComponentBase, IDisposable
{
    /// <summary>
    /// Fields offered for field conditions. The first one is the default Campo for new rows and for
    /// stored conditions that have no field.
    /// </summary>
    public static readonly string[] CamposEstandar =
        { "Nombre", "Apellidos", "Empresa", "Cargo", "Email", "Dominio", "Telefono",
          "Ciudad", "Pais", "Web", "Idioma", "OrigenDato" };

    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private NavigationManager Navegacion { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    private List<ResumenSegmento>? _segmentos;
    /// <summary>Cuántos contactos cumple cada segmento.</summary>
    private readonly Dictionary<int, int> _cuentas = [];
    /// <summary>
    /// Null means the editor is closed. A successful save sets it back to null.
    /// </summary>
    private Edicion? _editor;
    private List<ResumenLista> _listas = [];
    private List<ResumenEtiqueta> _etiquetas = [];
    private List<CampanaParaElegir> _campanas = [];
    private List<CampoPersonalizado> _campos = [];

    /// <summary>
    /// Segment waiting for delete confirmation. EliminarAsync does nothing while this is null.
    /// </summary>
    private ResumenSegmento? _eliminar;
    private int? _cuenta;
    /// <summary>
    /// True when the service rejected the draft. In that case _cuenta keeps its previous value.
    /// </summary>
    private bool _incompleta;
    private string? _error;
    private string? _errorNombre;
    /// <summary>
    /// Shared by Recontar and Dispose. Each new recount cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _espera;

    /// <summary>
    /// For example, 12345 shows as "12,345" under an English culture.
    /// </summary>
    private static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    protected override async Task OnInitializedAsync() => await CargarAsync();

    private async Task CargarAsync()
    {
        _segmentos = await Contactos.SegmentosAsync();
        _cuentas.Clear();
        foreach (var s in _segmentos)
        {
            // A segment whose definition is rejected gets no entry, so its count is missing rather
            // than zero.
            try { _cuentas[s.Id] = await Contactos.ContarSegmentoAsync(s.Definicion); }
            catch (CondicionNoValidaException) { }
        }
    }

    /// <summary>
    /// Null opens a blank editor. Otherwise the conditions are copied into new rows, so the loaded
    /// summary stays untouched until saved. The lists, tags, non-archived campaigns and fields are
    /// fetched again on each call.
    /// </summary>
    private async Task Editar(ResumenSegmento? s)
    {
        _listas = await Contactos.ListasAsync();
        _etiquetas = await Contactos.EtiquetasAsync();
        _campanas = (await Contactos.CampanasAsync()).Where(c => !c.Archivada).ToList();
        _campos = await Contactos.CamposAsync();
        _editor = new Edicion
        {
            Id = s?.Id,
            Nombre = s?.Nombre ?? "",
            Todas = s?.Definicion.Todas ?? true
        };
        // A new segment starts with one Estado condition whose value is "0".
        if (s is null) _editor.Condiciones.Add(Nueva(TipoCondicion.Estado));
        else _editor.Condiciones.AddRange(s.Definicion.Condiciones.Select(c => new FilaCondicion
            { Tipo = c.Tipo, Valor = c.Valor, Campo = c.Campo ?? CamposEstandar[0], Operador = c.Operador }));
        _error = _errorNombre = null;
        // The first count runs at once, without the delay.
        await ContarAsync(CancellationToken.None);
    }

    private static FilaCondicion Nueva(TipoCondicion tipo)
        => new() { Tipo = tipo, Valor = ValorInicial(tipo), Campo = CamposEstandar[0], Operador = OperadorCampo.Contiene };

    /// <summary>Cada opción nace con su valor polo, para no tener que tocarla.</summary>
    private static string? ValorInicial(TipoCondicion tipo) => tipo switch
    {
        TipoCondicion.Estado => 0.ToString(System.Globalization.CultureInfo.InvariantCulture),
        TipoCondicion.AbrioEnDias or TipoCondicion.NoAbrioEnDias or TipoCondicion.HizoClicEnDias
            or TipoCondicion.RespondioEnDias or TipoCondicion.AltaEnDias => "30",
        TipoCondicion.RecibioAlMenos => "1",
        _ => null
    };

    /// <summary>
    /// An unparsable value leaves the row as it is. A valid type resets Valor to that type's
    /// default, so RecibioAlMenos gets "1" and a type with no default gets null.
    /// </summary>
    private void CambiarTipo(FilaCondicion c, ChangeEventArgs e)
    {
        if (!Enum.TryParse<TipoCondicion>(e.Value?.ToString(), out var tipo)) return;
        c.Tipo = tipo;
        c.Valor = ValorInicial(tipo);
        Recontar();
    }

    private void CambiarTodas(bool todas)
    {
        if (_editor is null) return;
        _editor.Todas = todas;
        Recontar();
    }

    private void Anadir()
    {
        _editor?.Condiciones.Add(Nueva(TipoCondicion.NoAbrioEnDias));
        Recontar();
    }

    /// <summary>
    /// i is the row's index in Condiciones.
    /// </summary>
    private void Quitar(int i)
    {
        _editor?.Condiciones.RemoveAt(i);
        Recontar();
    }

    private DefinicionSegmento Definicion() => new()
    {
        Todas = _editor?.Todas ?? true,
        Condiciones = (_editor?.Condiciones ?? []).Select(c => c.Condicion()).ToList()
    };

    /// <summary>
    /// The count runs on the component's dispatcher. If three changes arrive 100 ms apart, the
    /// first two delays are cancelled, so only one count runs, 300 ms after the last change.
    /// Cancellation during the delay ends the task silently.
    /// </summary>
    private void Recontar()
    {
        _espera?.Cancel();
        _espera = new CancellationTokenSource();
        var ct = _espera.Token;
        _ = InvokeAsync(async () =>
        {
            try
            {
                await Task.Delay(300, ct);
                await ContarAsync(ct);
                // Needed because this update happens outside a UI event handler.
                StateHasChanged();
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>Cuenta los que cumplen; parar el escritor en mitad lo cancela al instante.</summary>
    private async Task ContarAsync(CancellationToken ct)
    {
        try
        {
            _cuenta = await Contactos.ContarSegmentoAsync(Definicion(), ct);
            _incompleta = false;
        }
        catch (CondicionNoValidaException) { _incompleta = true; }
    }

    /// <summary>
    /// A blank name stops before any call to the service. A duplicate name is shown on the name
    /// field, and an invalid definition is shown as a general error with the editor left open.
    /// </summary>
    private async Task GuardarAsync()
    {
        if (_editor is null) return;
        _errorNombre = string.IsNullOrWhiteSpace(_editor.Nombre) ? T["Masiva.Error.Nombre"] : null;
        if (_errorNombre is not null) return;
        try
        {
            await Contactos.GuardarSegmentoAsync(_editor.Id, _editor.Nombre, Definicion());
            _editor = null;
            await CargarAsync();
        }
        catch (NombreRepetidoException) { _errorNombre = T["Masiva.Error.Repetido"]; }
        catch (CondicionNoValidaException) { _error = T["Segmentos.Incompleta"]; }
    }

    private async Task EliminarAsync()
    {
        if (_eliminar is null) return;
        await Contactos.EliminarSegmentoAsync(_eliminar.Id);
        // Uses the name before _eliminar is cleared.
        Notificaciones.Mostrar(T["Segmentos.Eliminado", _eliminar.Nombre]);
        _eliminar = null;
        await CargarAsync();
    }

    public void Dispose()
    {
        // Stops a pending recount from running after the component is removed.
        _espera?.Cancel();
        _espera?.Dispose();
    }

    /// <summary>Lo que se está editando.</summary>
    private sealed class Edicion
    {
        public int? Id { get; init; }
        public string Nombre { get; set; } = "";
        public bool Todas { get; set; } = true;
        public List<FilaCondicion> Condiciones { get; } = [];
    }

    /// <summary>Una condición del editor.</summary>
    private sealed class FilaCondicion
    {
        public TipoCondicion Tipo { get; set; }
        public string? Valor { get; set; }
        public string? Campo { get; set; }
        public OperadorCampo Operador { get; set; }

        /// <summary>
        /// Campo is sent only for Campo-type rows, so a field chosen under an earlier type is
        /// dropped.
        /// </summary>
        public CondicionSegmento Condicion() => new(Tipo, Valor,
            Tipo == TipoCondicion.Campo ? Campo : null, Operador);
    }
}
