/*
 * A Blazor dialog that applies one bulk action to a selection of contact ids. When `Accion`
 * changes, `OnParametersSetAsync` resets the dialog, fetches the ids through the `Ids` callback
 * and loads candidate destinations from `ServicioContactos`: lists, tags or campaigns. For
 * `DarDeBaja`, which needs no destination, it also loads a preview immediately. `PreverAsync`
 * refreshes the preview once a destination is chosen. `AplicarAsync` resolves the destination,
 * creating a tag or list when asked, applies the action, and passes the changed count to
 * `OnHecho`. Validation and repeated-name failures are shown through `_error` as localized text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// Una acción sobre la selección entera: elige el destino, destino nuevo incluido. Avisa
/// antes de aplicar, sobre todo lo que no va a cambiar.
/// </summary>
public partial class DialogoAccionMasiva : ComponentBase
{
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    /// <summary>Los ids de la selección; se piden al abrir el diálogo.</summary>
    [Parameter, EditorRequired]
    public Func<Task<IReadOnlyCollection<int>>> Ids { get; set; } =
        () => Task.FromResult<IReadOnlyCollection<int>>([]);

    /// <summary>La acción que se aplica; null cierra el diálogo.</summary>
    [Parameter] public AccionMasiva? Accion { get; set; }

    /// <summary>Al aplicar; con lo que cambió, para que se vea confirmado.</summary>
    [Parameter] public EventCallback<int> OnHecho { get; set; }

    /// <summary>Al cerrar sin aplicar.</summary>
    [Parameter] public EventCallback OnCancelar { get; set; }

    /// <summary>
    /// Stays null until loaded for the current action. While it is null, previews stay empty and
    /// applying does nothing.
    /// </summary>
    private IReadOnlyCollection<int>? _ids;
    private List<(int Id, string Nombre)> _opciones = [];
    /// <summary>
    /// Holds 0 when nothing is chosen, -1 to create a new destination named by `_nuevoNombre`, and
    /// a positive id for an existing destination.
    /// </summary>
    private int _destino;
    private string _nuevoNombre = "";
    private string _motivo = "";
    private string? _error;
    private PrevisionAccion? _prevision;
    private bool _aplicando;
    /// <summary>
    /// Remembers the action the dialog was last reset for. Re-renders that pass the same `Accion`
    /// therefore keep what the user has typed.
    /// </summary>
    private AccionMasiva? _abierta;

    private static bool NecesitaDestino(AccionMasiva a) => a != AccionMasiva.DarDeBaja;

    /// <summary>
    /// Every action other than the four list and tag ones, `DarDeBaja` included, maps to
    /// `"Campana"`. The result also builds localization keys, such as
    /// `"Masiva.Error.Destino.Lista"`.
    /// </summary>
    private static string Tipo(AccionMasiva a) => a switch
    {
        AccionMasiva.AnadirALista or AccionMasiva.QuitarDeLista => "Lista",
        AccionMasiva.Etiquetar or AccionMasiva.QuitarEtiqueta => "Etiqueta",
        _ => "Campana",
    };

    /// <summary>
    /// Con cada acción abre el diálogo puesto a cero, y mira los destinos posibles.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Accion == _abierta)
        {
            return;
        }
        _abierta = Accion;
        _destino = 0;
        _nuevoNombre = _motivo = "";
        _error = null;
        _prevision = null;
        _ids = null;

        if (Accion is not { } a)
        {
            return;
        }
        // Ids are requested once per opening, so later changes to the selection are not seen until
        // `Accion` changes.
        _ids = await Ids();
        _opciones = Tipo(a) switch
        {
            "Lista" => (await Contactos.ListasAsync())
                .Select(l => (l.Id, l.Nombre)).ToList(),
            "Etiqueta" => (await Contactos.EtiquetasAsync())
                .Select(e => (e.Id, e.Nombre)).ToList(),
            _ => (await Contactos.CampanasAsync())
                .Select(c => (c.Id, c.Nombre)).ToList(),
        };
        if (!NecesitaDestino(a))
        {
            _prevision = await Contactos.PreverAsync(a, _ids, null);
        }
    }

    private async Task PreverAsync()
    {
        _error = null;
        // A preview exists only for a positive destination. Choosing -1 (new) or 0 clears it.
        _prevision = Accion is { } a && _ids is not null && _destino > 0
            ? await Contactos.PreverAsync(a, _ids, _destino)
            : null;
    }

    private async Task AplicarAsync()
    {
        // `_aplicando` blocks a second submit while the first is still awaiting.
        if (Accion is not { } a || _ids is null || _aplicando)
        {
            return;
        }
        _aplicando = true;
        try
        {
            int? destino = null;
            if (NecesitaDestino(a))
            {
                if (_destino == -1)
                {
                    if (string.IsNullOrWhiteSpace(_nuevoNombre))
                    {
                        _error = T["Masiva.Error.Nombre"].Value;
                        return;
                    }
                    // With 8 existing tags the third argument is 8 % 6 + 1 = 3, so it always lies
                    // between 1 and 6. Any action other than `Etiquetar` creates a list instead.
                    destino = a == AccionMasiva.Etiquetar
                        ? await Contactos.GuardarEtiquetaAsync(null, _nuevoNombre, _opciones.Count % 6 + 1)
                        : await Contactos.GuardarListaAsync(null, _nuevoNombre, null);
                }
                else if (_destino <= 0)
                {
                    _error = T["Masiva.Error.Destino." + Tipo(a)];
                    return;
                }
                else
                {
                    destino = _destino;
                }
            }
            // A blank or whitespace-only reason is sent as null; otherwise it is trimmed.
            var cuantos = await Contactos.AplicarAsync(a, _ids, destino,
                string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim());
            await OnHecho.InvokeAsync(cuantos);
        }
        catch (NombreRepetidoException)
        {
            // Caught from any step inside the try, so `OnHecho` is not invoked and the dialog
            // stays open with the message.
            _error = T["Masiva.Error.Repetido"].Value;
        }
        finally
        {
            // Also runs on the validation early returns, so the dialog can be submitted again.
            _aplicando = false;
        }
    }
}
