using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Core.Contactos;
using Galritor.Core.Importacion;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Contactos;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Contactos;

/// <summary>
/// Importar un fichero de contactos.
/// </summary>
[Route("/contactos/importar")]
public partial class PaginaImportar : ComponentBase, IDisposable
{
    [Inject] IStringLocalizer<Textos.Comun> C { get; set; } = default!;
    [Inject] IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] Preferencias Preferencias { get; set; } = default!;
    [Inject] OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] NavigationManager Navegacion { get; set; } = default!;
    [Inject] IEscritorio Escritorio { get; set; } = default!;
    [Inject] ServicioContactos Contactos { get; set; } = default!;
    [Inject] ServicioImportacion Importacion { get; set; } = default!;

    /// <summary>Sin él, la página va por su ruta propia y al terminar enlaza con la relación de contactos; con
    /// él, sale dentro de otra pantalla y al terminar se le avisa con la lista a la que se importó.</summary>
    [Parameter] public EventCallback<int?> OnTerminado { get; set; }

    bool _titulos = true, _comprobarDominios = true, _corregir = true, _dudosas, _declara, _ocupado;
    string _pegado = "", _destino = "nueva", _nuevaLista = "", _origen = "", _base = "", _idioma = "";
    Dictionary<int, string> _mapeo = [];
    List<CampoPersonalizado> _campos = [];
    List<ResumenLista> _listas = [];
    int _paso;
    bool _errorDeclaracion;
    int _idLista;
    string? _error, _errorLista, _errorOrigen, _errorBase;
    int? _progreso;
    TablaImportada? _tabla;
    AnalisisImportacion? _analisis;
    InformeImportacion? _informe;
    CancellationTokenSource? _cancelar;

    static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    protected override async Task OnInitializedAsync()
    {
        _campos = await Contactos.CamposAsync();
        _listas = await Contactos.ListasAsync();
    }

    /// <summary>El nombre de lo leído (el del fichero): para el contador de los textos.</summary>
    string Nombre() => _tabla?.Origen is { Length: > 0 } n ? n : T["Importar.Pegado"];

    /// <summary>Una palabra según el separador, para el resumen «6 leídos · coma · UTF-8».</summary>
    static string NombreSeparador(char s) => s switch
    {
        ',' => "Coma",
        '\t' => "Tabulador",
        ';' => "PuntoYComa",
        _ => "Barra"
    };

    /// <summary>Elegir el fichero y leerlo.</summary>
    async Task ElegirAsync()
    {
        _error = null;
        var ruta = await Escritorio.ElegirFicheroAsync(TipoFichero.Tabla);
        if (ruta is null)
        {
            return;
        }

        _ocupado = true;
        try
        {
            await PrepararAsync(await Importacion.LeerFicheroAsync(ruta));
        }
        catch (FicheroNoValidoException e)
        {
            _error = e.Message;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _error = T["Importar.Error.NoSeLee", e.Message];
        }
        finally
        {
            _ocupado = false;
        }
    }

    /// <summary>Los textos pegados en el recuadro: de ahí, el mismo camino que un fichero.</summary>
    async Task UsarPegado()
    {
        _error = null;
        try
        {
            await PrepararAsync(ServicioImportacion.LeerTexto(_pegado));
        }
        catch (FicheroNoValidoException e)
        {
            _error = e.Message;
        }
    }

    /// <summary>Lo leído a mano: decide si lleva títulos la primera línea, adivina qué columna es qué y le pone
    /// un nombre a la lista que se crearía por si se importa a una nueva (el nombre del fichero, sin la
    /// extensión; el de los textos pegados, con la fecha de hoy).</summary>
    async Task PrepararAsync(TablaImportada t)
    {
        _tabla = t;
        _titulos = t.PareceConTitulos;
        _mapeo = await Importacion.AdivinarAsync(t, _titulos);
        if (_nuevaLista.Length == 0)
        {
            _nuevaLista = Path.GetFileNameWithoutExtension(t.Origen) is { Length: > 0 } n
                ? n
                : T["Importar.ListaPegada", DateTime.Now.ToString("d", CultureInfo.CurrentCulture)];
        }

        _paso = 1;
    }

    /// <summary>La casilla «La primera línea son los títulos» del paso de las columnas: puede cambiarse aquí, sin
    /// volver atrás, y se adivina el mapeo de nuevo con ella.</summary>
    async Task CambiarTitulosAsync(ChangeEventArgs e)
    {
        _titulos = e.Value is true;
        if (_tabla is not null)
        {
            _mapeo = await Importacion.AdivinarAsync(_tabla, _titulos);
        }
    }

    /// <summary>Poner un campo en una columna lo quita de la columna en que estuviera (un campo va a una sola
    /// columna) y vacía la columna si se elige «No importar».</summary>
    void Asignar(int columna, string? campo)
    {
        _error = null;
        foreach (var c in _mapeo.Where(m => m.Value == campo && m.Key != columna).Select(m => m.Key).ToList())
        {
            _mapeo.Remove(c);
        }

        if (string.IsNullOrEmpty(campo))
        {
            _mapeo.Remove(columna);
            return;
        }

        _mapeo[columna] = campo;
    }

    /// <summary>Adelante del mapeo: el correo es la llave y sin una columna para él no se sigue.</summary>
    void SeguirAOrigen()
    {
        if (!_mapeo.ContainsValue("Email"))
        {
            _error = T["Importar.Error.SinEmail"];
            return;
        }

        _error = null;
        _paso = 2;
    }

    OpcionesImportacion OpcionesImportar() => new()
    {
        Mapeo = new Dictionary<int, string>(_mapeo),
        PrimeraLineaTitulos = _titulos,
        IdLista = _destino == "existente" && _idLista > 0 ? _idLista : null,
        NuevaLista = _destino == "nueva" ? _nuevaLista.Trim() : null,
        Origen = _origen.Trim(),
        BaseLegal = _base,
        DeclaraBaseLegal = _declara,
        ComprobarDominios = _comprobarDominios,
        CorregirErratas = _corregir,
        ImportarDudosas = _dudosas,
        IdiomaPorDefecto = _idioma.Length > 0 ? _idioma : null
    };

    async Task AnalizarAsync()
    {
        // Los avisos del formulario antes de revisar: el origen y la base son obligatorios, y la declaración, lo
        // que deja constancia de la base legal de lo que se va a meter.
        _errorOrigen = string.IsNullOrWhiteSpace(_origen) ? T["Importar.Error.Origen"].Value : null;
        _errorBase = string.IsNullOrEmpty(_base) ? T["Importar.Error.Base"].Value : null;
        _errorLista = _destino switch
        {
            "existente" when _idLista <= 0 => T["Masiva.Error.Destino.Lista"].Value,
            "nueva" when string.IsNullOrWhiteSpace(_nuevaLista) => T["Masiva.Error.Nombre"].Value,
            _ => null
        };
        _errorDeclaracion = !_declara;
        if (_errorOrigen != null || _errorBase != null || _errorLista != null || _errorDeclaracion || _tabla is null)
        {
            return;
        }

        await EnSegundoPlanoAsync(async (progreso, ct) =>
        {
            _analisis = await Importacion.AnalizarAsync(_tabla, OpcionesImportar(), progreso, ct);
            _paso = 3;
        });
    }

    /// <summary>Cambiar las casillas de las erratas o de las dudosas solo repinta: lo que se ve es lo que se va
    /// a meter.</summary>
    Task RecontarAsync()
    {
        StateHasChanged();
        return Task.CompletedTask;
    }

    int Entrarian(AnalisisImportacion a) => a.Cuantas(ClaseFila.Nueva)
                                          + (_corregir ? a.Cuantas(ClaseFila.Errata) : 0)
                                          + (_dudosas ? a.Dudosas.Count(f => f.Clase != ClaseFila.Errata || !_corregir) : 0);

    static int NoEntran(AnalisisImportacion a) => a.Cuantas(ClaseFila.Suprimida) + a.Cuantas(ClaseFila.Vetada)
                                                + a.Cuantas(ClaseFila.Invalida) + a.Cuantas(ClaseFila.Duplicada)
                                                + a.Cuantas(ClaseFila.DominioSinCorreo);

    async Task ImportarAsync()
    {
        if (_analisis is null)
        {
            return;
        }

        await EnSegundoPlanoAsync(async (progreso, ct) =>
        {
            _informe = await Importacion.ImportarAsync(_analisis, OpcionesImportar(), progreso, ct);
            _paso = 4;
        });
    }

    /// <summary>Los trabajos largos en un hilo del pool, con el avance en pantalla; el botón <c>×</c> y el cerrar
    /// el componente van al mismo <c>CancellationTokenSource</c>.</summary>
    async Task EnSegundoPlanoAsync(Func<IProgress<int>, CancellationToken, Task> trabajo)
    {
        _ocupado = true;
        _error = null;
        _progreso = 0;
        _cancelar = new CancellationTokenSource();
        var cancelar = _cancelar.Token;
        var progreso = new Progress<int>(n => InvokeAsync(() => { _progreso = n; StateHasChanged(); }));
        try
        {
            await Task.Run(() => trabajo(progreso, cancelar));
        }
        catch (OperationCanceledException)
        {
            _error = T["Importar.Cancelado"];
        }
        catch (ImportacionSinBaseLegalException e)
        {
            _error = e.Message;
        }
        catch (LimiteDelPlanException e)
        {
            _error = TextosCore.Interfaz($"Plan.Limite.{e.Que}", e.Limite);
        }
        finally
        {
            _ocupado = false;
            _progreso = null;
        }
    }

    void Cancelar() => _cancelar?.Cancel();

    /// <summary>La clave y el número de cada apartado del informe, para la lista de lo que no entró o se
    /// corrigió.</summary>
    static IEnumerable<(string Clave, int N)> Detalle(InformeImportacion i) =>
    [
        ("SaltadosPorBaja", i.SaltadosPorBaja),
        ("Vetados", i.Vetados),
        ("Invalidas", i.Invalidas),
        ("Duplicadas", i.Duplicadas),
        ("SinCorreo", i.SinCorreo),
        ("DudosasApartadas", i.DudosasApartadas),
        ("ErratasCorregidas", i.ErratasCorregidas),
        ("NoCaben", i.NoCaben)
    ];

    /// <summary>Volver al principio para importar otro fichero, borrando lo del anterior.</summary>
    void Reiniciar()
    {
        _paso = 0;
        _tabla = null;
        _analisis = null;
        _informe = null;
        _pegado = "";
        _declara = false;
        _nuevaLista = _origen = "";
    }

    public void Dispose()
    {
        _cancelar?.Cancel();
        _cancelar?.Dispose();
    }
}
