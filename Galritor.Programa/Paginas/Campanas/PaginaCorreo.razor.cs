/*
 * Supplies the page's injected services and the actions behind its buttons and dialogs: saving,
 * the tracking filter, copy and export, the test send, saving as a template, applying AI results
 * and the guard against leaving with unsaved changes. The handlers share the editor state with the
 * render code: they change _edicion and _version in place and call Cambio, or flip the flags that
 * open dialogs. Saving writes the whole edition, reloads it through CargarAsync and then returns
 * to the language that was on screen.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Core.Correo;
using Galritor.Programa.Componentes.Resultados;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Campanas;

// Una carta de una campaña: su contenido, sus versiones en cada idioma y cómo ha ido
public partial class PaginaCorreo
{
    [Inject] IStringLocalizer<Textos.Comun> C { get; set; } = null!;
    [Inject] IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] Preferencias Preferencias { get; set; } = null!;
    [Inject] OpcionesPrograma Opciones { get; set; } = null!;
    [Inject] NavigationManager Navegacion { get; set; } = null!;
    [Inject] ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] Servicios.ServicioCampanas Campanas { get; set; } = null!;
    [Inject] Servicios.ServicioPlantillas Plantillas { get; set; } = null!;
    [Inject] Servicios.ServicioCorreos Correos { get; set; } = null!;

    /// <summary>
    /// Set while GuardarAsync runs. It disables the save button and blocks a second run.
    /// </summary>
    bool _guardando;

    /// <summary>
    /// Saves every version of the edition in one call, then reloads so the page shows stored data
    /// and _cambios is reset.
    /// </summary>
    async Task GuardarAsync()
    {
        if (_edicion is null || _guardando)
        {
            return;
        }

        _guardando = true;
        try
        {
            await Correos.GuardarAsync(_edicion);
            // En lo que se acaba de ver, no en el idioma al que se ha saltado
            var idioma = _version?.Idioma;
            // CargarAsync resets _version to the first version, so the language captured above is
            // looked up again in the fresh list. If it is gone, the reloaded first version stays.
            await CargarAsync();
            _version = _edicion?.Versiones.FirstOrDefault(v => v.Idioma == idioma) ?? _version;
            Recomponer();
            // The notice includes the fresh report's score, or a dash when there is no report.
            Notificaciones.Mostrar(T["Correo.GuardadoCon", _informe?.Puntuacion.ToString("0.#", CultureInfo.CurrentCulture) ?? "—"]);
        }
        finally
        {
            // Reset even when saving throws, so the button works again. In that case _cambios
            // stays true because CargarAsync did not run.
            _guardando = false;
        }
    }

    // ---- Resultados ---- //

    FiltroSeguimiento _filtro = FiltroSeguimiento.Todos;

    /// <summary>
    /// Builds the export table from the rows already loaded for the current filter, with no new
    /// query. Boolean columns become the yes text or an empty cell through Si.
    /// </summary>
    Task<TablaExportable> SeguimientoExportableAsync() =>
        Task.FromResult(Columnas.Exportable(T["Correo.Titulo", _edicion?.Posicion ?? 0, _edicion?.Total ?? 0].Value,
            new List<Columna<FilaSeguimiento>>
            {
                new(T["Contacto.Campo.Email"], default, f => f.Email),
                new(T["Contacto.Campo.Nombre"], default, f => f.Nombre),
                new(T["Resultados.Col.Cuando"], TipoColumna.Fecha, f => f.Fecha),
                new(T["Resultados.Col.Aperturas"], TipoColumna.Numero, f => f.Aperturas),
                new(T["Resultados.Col.Clics"], TipoColumna.Numero, f => f.Clics),
                new(T["Resultados.Col.Devueltos"], TipoColumna.Texto, f => Si(f.Rebotado)),
                new(T["Resultados.Col.Bajas"], TipoColumna.Texto, f => Si(f.Baja)),
                new(T["Resultados.Col.Respondio"], TipoColumna.Texto, f => Si(f.Respondio))
            }, _seguimiento ?? new()));

    string Si(bool b) => b ? T["Seguimiento.Si"] : "";

    /// <summary>
    /// The filter is set before the query, so the chosen button lights up at once while the old
    /// rows stay until the new ones arrive.
    /// </summary>
    async Task FiltrarAsync(FiltroSeguimiento f)
    {
        _filtro = f;
        _seguimiento = await Correos.SeguimientoAsync(Id, f);
    }

    /// <summary>
    /// For example, a row with 2 opens, 0 clicks and a reply gives the plural open text and the
    /// reply text joined by " · ". A row with nothing recorded gives the Contacto.Hizo.Nada text.
    /// </summary>
    string QueHizo(FilaSeguimiento s)
    {
        var hizo = new List<string>();
        if (s.Aperturas > 0)
        {
            hizo.Add(T.Plural("Contacto.Hizo.Abrio", s.Aperturas));
        }

        if (s.Clics > 0)
        {
            hizo.Add(T.Plural("Contacto.Hizo.Clics", s.Clics));
        }

        if (s.Respondio)
        {
            hizo.Add(T["Contacto.Hizo.Respondio"]);
        }

        if (s.Baja)
        {
            hizo.Add(T["Contacto.Hizo.Baja"]);
        }

        if (s.Rebotado)
        {
            hizo.Add(T["Contacto.Envio.Rebotado"]);
        }

        return hizo.Count > 0 ? string.Join(" · ", hizo) : T["Contacto.Hizo.Nada"];
    }

    [Inject] IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Copies the addresses of the current rows, one per line, through the galritor.copiar script
    /// function.
    /// </summary>
    async Task CopiarDireccionesAsync()
    {
        try
        {
            await JS.InvokeAsync<bool>("galritor.copiar",
                string.Join(Environment.NewLine, (_seguimiento ?? new()).Select(s => s.Email)));
        }
        catch (JSException)
        {
            // El portapapeles necesita un contexto seguro
        }

        // Placed after the try, so the notice appears whether or not the script call threw.
        Notificaciones.Mostrar(C["Accion.Copiado"]);
    }

    // ---- Enviar una prueba ---- //

    bool _enviandoPrueba, _plantilla, _quitarVersion;
    /// <summary>
    /// Inputs of the test-send and template dialogs. They are kept as empty text rather than null.
    /// </summary>
    string _destinoPrueba = "", _nombrePlantilla = "";
    /// <summary>
    /// Errors shown under those inputs. They are cleared when a dialog opens.
    /// </summary>
    string? _errorPrueba, _errorPlantilla;

    /// <summary>
    /// Fills the address from Correos.DireccionPruebasAsync only when it is empty, so an address
    /// typed earlier is kept across openings.
    /// </summary>
    async Task AbrirPruebaAsync()
    {
        _errorPrueba = null;
        if (_destinoPrueba.Length == 0)
        {
            _destinoPrueba = await Correos.DireccionPruebasAsync();
        }

        _prueba = true;
    }

    async Task EnviarPruebaAsync()
    {
        // Ignores the call when nothing is loaded or a send is already running. The flag also
        // switches the confirm button's text.
        if (_edicion is null || _version is null || _enviandoPrueba)
        {
            return;
        }

        if (_edicion.Campana.Remitente is null)
        {
            _prueba = false;
            return;
        }

        // An invalid address shows an error and keeps the dialog open.
        if (!ValidadorEmail.EsValida(_destinoPrueba))
        {
            _errorPrueba = T["Ajustes.Error.Email"];
            return;
        }

        _enviandoPrueba = true;
        try
        {
            // On success the dialog closes with a notice. On failure it stays open and shows the
            // service's reason, or an empty reason when none is given.
            var (ok, pega) = await Correos.EnviarPruebaAsync(_edicion, _version, _destinoPrueba);
            if (ok)
            {
                _prueba = false;
                Notificaciones.Mostrar(T["Buzon.PruebaCorreo.Enviada", _destinoPrueba.Trim()]);
            }
            else
            {
                _errorPrueba = T["Buzon.PruebaCorreo.NoSalio", pega ?? ""];
            }
        }
        finally
        {
            _enviandoPrueba = false;
        }
    }

    void AbrirPlantilla()
    {
        // Suggests the subject, passed through Personalizacion.SinCampos, as the template name.
        _nombrePlantilla = Personalizacion.SinCampos(_version?.Asunto);
        _errorPlantilla = null;
        _plantilla = true;
    }

    async Task GuardarPlantillaAsync()
    {
        if (_edicion is null || _version is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_nombrePlantilla))
        {
            _errorPlantilla = T["Masiva.Error.Nombre"];
            return;
        }

        // The template gets the version's language, subject, preheader and block content, plus
        // HTML built the way the HTML tab builds it. The dialog closes only after the save
        // finishes.
        await Plantillas.GuardarAsync(_nombrePlantilla, null, _version.Idioma,
            _version.Asunto, _version.Preheader, _version.Contenido,
            Servicios.ServicioCorreos.Html(_version, _edicion.Ficha));
        _plantilla = false;
        Notificaciones.Mostrar(T["Correo.PlantillaGuardada", _nombrePlantilla.Trim()]);
    }

    // ---- La IA ---- //

    bool _ia;
    /// <summary>
    /// Language picked in the add-language select, or null when the panel was opened from the
    /// header.
    /// </summary>
    string? _traducirA;

    /// <summary>
    /// El texto de la carta, sin las marcas.
    /// </summary>
    string? TextoActual()
    {
        if (_version is null)
        {
            return null;
        }

        // For block content, joins the texts of title, subtitle, text, highlight and button blocks
        // with a blank line between them, skipping empty ones. For example, a title "Hi" and a
        // text "Thanks" give "Hi", a blank line and "Thanks". HTML versions have the body of their
        // HTML turned into plain text.
        return _version.Contenido is { } c
            ? string.Join(Environment.NewLine + Environment.NewLine,
                c.Bloques.Where(static b => b.Tipo is Core.Plantillas.TipoBloque.Titulo
                    or Core.Plantillas.TipoBloque.Subtitulo
                    or Core.Plantillas.TipoBloque.Texto or Core.Plantillas.TipoBloque.Destacado
                    or Core.Plantillas.TipoBloque.Boton).Select(static b => b.Texto)
                    .Where(static t => !string.IsNullOrWhiteSpace(t)))
            : HtmlATexto.Convertir(PlantillaCorreo.ExtraerContenido(_version.Html));
    }

    IReadOnlyList<string> HallazgosTexto()
    {
        // Finding descriptions in the user's language, or an empty list when there is no report.
        return [.. (_informe?.Hallazgos ?? new()).Select(h => h.Descripcion(Preferencias.Idioma))];
    }

    /// <summary>
    /// Applies a whole mail from the AI panel. With no language it goes into the current version.
    /// With a language it goes into that language's version, which is created from the current
    /// version's content and HTML if it does not exist yet.
    /// </summary>
    void AplicarCorreo((Core.Plantillas.CorreoIa Correo, string? Idioma) r)
    {
        if (_edicion is null || _version is null)
        {
            return;
        }

        var destino = _version;
        if (r.Idioma is { } idioma)
        {
            destino = _edicion.Versiones.FirstOrDefault(v => v.Idioma == idioma);
            if (destino is null)
            {
                destino = new Servicios.EdicionVersion { Idioma = idioma, Contenido = _version.Contenido, Html = _version.Html };
                _edicion.Versiones.Add(destino);
            }
        }

        // An empty subject or a null preheader from the AI keeps the existing value.
        if (r.Correo.Asunto.Length > 0)
        {
            destino.Asunto = r.Correo.Asunto;
        }

        if (r.Correo.Preheader is { } preheader)
        {
            destino.Preheader = preheader;
        }

        // Existing blocks keep their layout, and ConTexto replaces only the paragraph text. An
        // HTML version becomes a block version built from the text with the "carta" design.
        destino.Contenido = destino.Contenido is { } contenido
            ? ConTexto(contenido, r.Correo.Cuerpo)
            : Core.Plantillas.ContenidoCorreo.DeTexto(r.Correo.Cuerpo, "carta");
        // The target version becomes current and goes through Cambio like any other edit.
        _version = destino;
        CerrarIa();
        Notificaciones.Mostrar(T["Ia.Aplicado"]);
        Cambio();
    }

    /// <summary>El primer párrafo lleva el texto nuevo; los demás párrafos se quitan.</summary>
    static Core.Plantillas.ContenidoCorreo ConTexto(Core.Plantillas.ContenidoCorreo c, string texto)
    {
        // For example, blocks Titulo, Texto A, Imagen, Texto B become Titulo, Texto with the new
        // text, Imagen. Blocks of other types keep their place, and with no Texto block the new
        // one goes at the end.
        var bloques = new List<Core.Plantillas.Bloque>();
        var puesto = false;
        foreach (var b in c.Bloques)
        {
            if (b.Tipo != Core.Plantillas.TipoBloque.Texto)
            {
                bloques.Add(b);
                continue;
            }

            if (!puesto)
            {
                bloques.Add(b with { Texto = texto });
            }

            puesto = true;
        }

        if (!puesto)
        {
            bloques.Add(new Core.Plantillas.Bloque(Core.Plantillas.TipoBloque.Texto, texto, null, null, null));
        }

        return c with { Bloques = bloques };
    }

    void AplicarAsunto(Core.Plantillas.AsuntoIa a)
    {
        if (_version is null)
        {
            return;
        }

        _version.Asunto = a.Asunto;
        if (a.Preheader is not null)
        {
            _version.Preheader = a.Preheader;
        }

        // Hides the panel without clearing _traducirA and sets the active tab index to 0.
        _ia = false;
        _pestana = 0;
        Notificaciones.Mostrar(T["Ia.Aplicado"]);
        Cambio();
    }

    async Task AplicarSecuenciaAsync(IReadOnlyList<Core.Plantillas.CorreoIa> correos)
    {
        if (_edicion is null || _version is null)
        {
            return;
        }

        // Adds the AI messages to the campaign through ServicioCampanas, in the current version's
        // language. The message being edited is not changed and nothing is marked unsaved.
        var anadidos = await Campanas.AnadirCorreosAsync(IdCampana, _version.Idioma, correos);
        _ia = false;
        Notificaciones.Mostrar(T.Plural("Ia.SecuenciaAnadida", anadidos));
    }

    // ---- Salir sin guardar ---- //

    void AntesDeSalir(LocationChangingContext contexto)
    {
        // Lets navigation pass when nothing is unsaved, or when the user has already confirmed
        // leaving through SalirSinGuardar.
        if (!_cambios || _saliendo)
        {
            return;
        }

        // Stores the target and cancels the navigation. The non-null _salirA opens the leave
        // dialog.
        _salirA = contexto.TargetLocation;
        contexto.PreventNavigation();
    }

    void SalirSinGuardar()
    {
        if (_salirA is not { } destino)
        {
            return;
        }

        // _saliendo must be set before NavigateTo, because that navigation passes through
        // AntesDeSalir again while _cambios is still true.
        _saliendo = true;
        _salirA = null;
        Navegacion.NavigateTo(destino);
    }

    public void Dispose()
    {
        // Cancels a pending delayed recomposition so it never runs after the page is removed, then
        // disposes the token source.
        _espera?.Cancel();
        _espera?.Dispose();
    }
}
