using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Core.Plantillas;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.Textos.Prompts;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Plantillas;

/// <summary>
/// Crear con IA sin que el programa hable con ningún modelo: esta
/// ventana compone el prompt, el usuario lo pega en el asistente que
/// prefiera y trae aquí la respuesta, que se usa solo si se entiende.
///
/// Si además pasan TraducirA y OnSinTraducir, la misma ventana se
/// convierte en el traductor del correo.
/// </summary>
public partial class PanelIa
{
    [Inject] private IStringLocalizer<Textos.Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IEscritorio Escritorio { get; set; } = null!;
    [Inject] private ServicioIa Ia { get; set; } = null!;

    private static readonly string[] Tonos =
        ["Cercano", "Profesional", "Formal", "Directo"];

    private PerfilIa? _perfil;
    private bool _editandoPerfil;
    private bool _errorPerfil;
    private bool _abierto;
    private bool _traduciendo;
    private TipoPrompt _tipo;
    private string? _error;
    private AsuntoIa? _asuntoElegido;

    // El perfil, copiado a los campos editables de ahí abajo.
    private string _empresa = "";
    private string _producto = "";
    private string _destinatarios = "";
    private string _tono = "";
    private string _objetivo = "";
    private string _llamada = "";
    private int _correos = 4;

    // A qué idioma se traduce, y el prompt ya compuesto: al cambiar
    // cualquier cosa se recompone.
    private string _destino = "en";
    private string _prompt = "";
    private string _respuesta = "";
    private List<AsuntoIa> _asuntos = [];

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public EventCallback OnCerrar { get; set; }

    [Parameter]
    public string? Asunto { get; set; }

    [Parameter]
    public string? Cuerpo { get; set; }

    [Parameter]
    public EventCallback<(CorreoIa, string?)> OnCorreo { get; set; }

    [Parameter]
    public EventCallback<IReadOnlyList<CorreoIa>> OnSecuencia { get; set; }

    [Parameter]
    public EventCallback<AsuntoIa> OnAsunto { get; set; }

    /// <summary>El idioma del correo</summary>
    [Parameter]
    public string IdiomaCorreo { get; set; } = "es";

    /// <summary>En qué puesto de la secuencia está, para el prompt</summary>
    [Parameter]
    public int Puesto { get; set; } = 1;

    /// <summary>De cuántos es, en total</summary>
    [Parameter]
    public int Total { get; set; } = 1;

    /// <summary>Hallazgos que se le pasan al prompt</summary>
    [Parameter]
    public IReadOnlyList<string> Hallazgos { get; set; } = [];

    // Si llega, la ventana traduce en vez de escribir
    [Parameter]
    public string? TraducirA { get; set; }

    [Parameter]
    public EventCallback<string> OnSinTraducir { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        if (Visible == _abierto) return;

        _abierto = Visible;

        if (!Visible) return;

        _perfil = await Ia.PerfilAsync();

        _empresa = _perfil.Empresa;
        _producto = _perfil.Producto;
        _destinatarios = _perfil.Destinatarios;
        _tono = _perfil.Tono;
        _objetivo = _perfil.Objetivo;
        _llamada = _perfil.Llamada;

        // Sin perfil completo no toca prompt: primero hay que
        // escribir quién es la empresa y a quién le llega.
        _editandoPerfil = !_perfil.Completo;

        _respuesta = "";
        _error = null;
        _asuntos = [];
        _asuntoElegido = null;

        _traduciendo = TraducirA is not null;

        if (_traduciendo)
        {
            _tipo = TipoPrompt.Traducir;
            _destino = TraducirA!;
            _editandoPerfil = false;

            Componer();

            // El prompt va al portapapeles al abrir, y se avisa si se
            // ha copiado
            try
            {
                if (await JS.InvokeAsync<bool>("galritor.copiar", _prompt))
                    Notificaciones.Mostrar(T["Ia.Copiado"], Tono.Bien);
            }
            catch (JSException)
            {
                // Sin portapapeles no se avisa
            }
        }
        else
        {
            // Fuera del traductor se vuelve a empezar por un correo.
            if (_tipo == TipoPrompt.Traducir) _tipo = TipoPrompt.EscribirCorreo;

            // El destino no puede ser el idioma del correo: el menú
            // no lo ofrece.
            if (_destino == IdiomaCorreo)
                _destino = IdiomaCorreo == "en" ? "es" : "en";

            Componer();
        }
    }

    private void Elegir(TipoPrompt t)
    {
        _tipo = t;
        // Los asuntos leídos del turno anterior no sirven ya
        _asuntos = [];
        _asuntoElegido = null;
        _error = null;
        Componer();
    }

    private void Componer()
    {
        if (_perfil is null) return;

        _prompt = CatalogoPrompts.Componer(
            new DatosPrompt(_tipo, _perfil, IdiomaCorreo)
            {
                Puesto = Puesto,
                Total = Math.Max(Puesto, Total),
                Correos = _correos,
                Asunto = Asunto,
                Cuerpo = Cuerpo,
                Hallazgos = Hallazgos,
                IdiomaDestino = _destino
            },
            Preferencias.Idioma);
    }

    private async Task GuardarPerfilAsync()
    {
        PerfilIa perfil = new()
        {
            Empresa = _empresa.Trim(),
            Producto = _producto.Trim(),
            Destinatarios = _destinatarios.Trim(),
            Tono = _tono,
            Objetivo = _objetivo.Trim(),
            Llamada = _llamada.Trim()
        };

        _errorPerfil = !perfil.Completo;
        if (_errorPerfil) return;

        await Ia.GuardarAsync(perfil);

        _perfil = perfil;
        _editandoPerfil = false;

        Componer();
    }

    private async Task CopiarAsync()
    {
        try
        {
            await JS.InvokeAsync<bool>("galritor.copiar", _prompt);
        }
        catch (JSException)
        {
            // Sin portapapeles
        }

        // Siempre se avisa.
        Notificaciones.Mostrar(T["Ia.Copiado"], Tono.Bien);
    }

    private async Task UsarAsync()
    {
        _error = null;

        // Los asuntos se leen aparte, y luego se elige uno
        if (_tipo == TipoPrompt.Asuntos)
        {
            if (_asuntos.Count == 0)
            {
                _asuntos = [.. RespuestaIa.LeerAsuntos(_respuesta)];

                if (_asuntos.Count == 0)
                    _error = T["Ia.NoSeEntiende"];

                return;
            }

            if (_asuntoElegido is null)
            {
                _error = T["Ia.Asuntos.Falta"];
                return;
            }

            await OnAsunto.InvokeAsync(_asuntoElegido);
            return;
        }

        IReadOnlyList<CorreoIa> correos = RespuestaIa.Leer(_respuesta);

        if (correos.Count == 0
            || correos.All(c => c.Cuerpo.Length == 0))
        {
            _error = T["Ia.NoSeEntiende"];
            return;
        }

        if (_tipo == TipoPrompt.SecuenciaCompleta)
        {
            await OnSecuencia.InvokeAsync(correos);
            return;
        }

        // Solo el traductor lleva destino
        await OnCorreo.InvokeAsync(
            (correos[0], _tipo == TipoPrompt.Traducir ? _destino : null));
    }
}
