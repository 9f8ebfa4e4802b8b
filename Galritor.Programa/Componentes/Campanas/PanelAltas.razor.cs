using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Contratos.Api;
using Galritor.Core.Altas;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Campanas;

/// <summary>
/// Sección «Altas»: activar el formulario, copiar el código, configurarlo y ver las últimas altas recibidas.
/// </summary>
public partial class PanelAltas : ComponentBase
{
    private const string Metodo = "POST";

    private EstadoAltas? _estado;

    /// <summary>Configuración mostrada y editada.</summary>
    private OpcionesFormulario _opciones = new();

    /// <summary>Página de gracias tal cual se escribió.</summary>
    private string? _gracias;

    private bool _sinConexion;
    private bool _verClave;
    private bool _cambiarClave;

    /// <summary>Campaña de la que se habla.</summary>
    [Parameter, EditorRequired]
    public FichaCampana Ficha { get; set; } = default!;

    private int IdCampana => Ficha.Campana.Id;

    /// <summary>Dirección del envío, tal cual la verá el sistema que lo reciba.</summary>
    private string UrlApi => Opciones.UrlApi.TrimEnd('/') + "/v1/altas";

    protected override async Task OnParametersSetAsync()
    {
        if (_estado is null) await CargarAsync();
    }

    /// <summary>Lee el estado.</summary>
    private async Task CargarAsync()
    {
        _estado = await Altas.LeerAsync(IdCampana);
        if (_estado is { } estado)
        {
            (_opciones, _gracias) = (estado.Opciones, estado.UrlGracias);
        }
    }

    /// <summary>Activa o desactiva el formulario.</summary>
    private async Task ActivarAsync(bool activas)
    {
        bool listo = await Altas.ActivarAsync(IdCampana, activas);
        _sinConexion = !listo;
        await CargarAsync();
    }

    /// <summary>Marca o desmarca un campo; al desmarcarlo deja también de ser obligatorio.</summary>
    private Task CambiarCampoAsync(string campo, bool pide)
    {
        var nuevo = _opciones with
        {
            Campos = pide
                ? [.. _opciones.Campos.Append(campo).Distinct()]
                : [.. _opciones.Campos.Where(x => x != campo)],
            Obligatorios = pide ? _opciones.Obligatorios : [.. _opciones.Obligatorios.Where(x => x != campo)],
        };
        return GuardarAsync(nuevo);
    }

    /// <summary>Marca o desmarca un campo como obligatorio.</summary>
    private Task CambiarObligatorioAsync(string campo, bool obligatorio)
    {
        var nuevo = _opciones with
        {
            Obligatorios = obligatorio
                ? [.. _opciones.Obligatorios.Append(campo).Distinct()]
                : [.. _opciones.Obligatorios.Where(x => x != campo)],
        };
        return GuardarAsync(nuevo);
    }

    /// <summary>Guarda las opciones si la página de privacidad es aceptable; la página de gracias solo se envía
    /// si también lo es.</summary>
    private async Task GuardarAsync(OpcionesFormulario opciones)
    {
        _opciones = opciones;
        if (ErrorUrl(_opciones.Privacidad) is not null) return;
        bool guardado = await Altas.GuardarAsync(IdCampana, _opciones, ServicioAltas.UrlAceptable(_gracias) ? _gracias : null);
        _sinConexion = !guardado;
    }

    /// <summary>Guarda la página de gracias, si es aceptable, y vuelve a leer el estado.</summary>
    private async Task GuardarGraciasAsync(string? url)
    {
        _gracias = LimitesAltas.Limpio(url, 500);
        if (ErrorUrl(_gracias) is not null) return;
        bool guardado = await Altas.GuardarAsync(IdCampana, _opciones, _gracias);
        _sinConexion = !guardado;
        await CargarAsync();
    }

    /// <summary>Crea la clave y la enseña.</summary>
    private async Task NuevaClaveAsync()
    {
        _cambiarClave = false;
        (_, bool listo) = await Altas.NuevaClaveAsync();
        _sinConexion = !listo;
        _verClave = true;
        await CargarAsync();
    }

    /// <summary>Copia al portapapeles.</summary>
    private async Task CopiarAsync(string texto)
    {
        try { await JS.InvokeAsync<bool>("galritor.copiar", texto); }
        catch (JSException) { }
        Notificaciones.Mostrar(C["Accion.Copiado"]);
    }

    /// <summary>Aviso si el enlace no es aceptable.</summary>
    private string? ErrorUrl(string? url) => string.IsNullOrWhiteSpace(url) || ServicioAltas.UrlAceptable(url) ? null : T["Altas.UrlNoValida"].Value;

    /// <summary>El código de un estado concreto.</summary>
    private string Html(EstadoAltas e, string codigo) => GeneradorFormulario.Html(_opciones, e.UrlSeguimiento, codigo, e.NombreCampana, e.Empresa.Length > 0 ? e.Empresa : e.NombreCampana, e.Color);

    /// <summary>Página mínima para enseñar cómo se verá el formulario en un sitio.</summary>
    private string Vista(EstadoAltas e, string codigo) => $"<!DOCTYPE html><html lang=\"{_opciones.Idioma}\"><head><meta charset=\"utf-8\"><style>body{{font-family:system-ui,sans-serif;margin:16px;color:#1d2433;background:#fff}}</style></head><body>{Html(e, codigo)}</body></html>";

    /// <summary>Clave recortada para no llenar la pantalla.</summary>
    private static string Oculta(string clave) => clave[..("sz_alta_".Length + 4)] + "…" + clave[^4..];

    /// <summary>Primera letra en mayúscula, para formar la clave de la etiqueta de un campo.</summary>
    private static string Mayuscula(string campo) => char.ToUpperInvariant(campo[0]) + campo[1..];

    /// <summary>Página donde se envía, sin el protocolo ni lo que sigue a la dirección.</summary>
    private static string Pagina(string url) => Uri.TryCreate(url, UriKind.Absolute, out var enlace) ? enlace.Host + enlace.AbsolutePath.TrimEnd('/') : url;

    private IEnumerable<(string Campo, string Que)> CamposApi()
    {
        yield return ("campana", T["Altas.Api.Campo.Campana"]);
        yield return ("email", T["Altas.Api.Campo.Email"]);
        foreach (var campo in OpcionesFormulario.CamposVisibles)
            yield return (campo, T["Contacto.Campo." + Mayuscula(campo)]);
        yield return ("idioma", T["Altas.Api.Campo.Idioma", string.Join(", ", Idiomas.Todos)]);
        yield return ("consentimiento", T["Altas.Api.Campo.Consentimiento"]);
        yield return ("campos", T["Altas.Api.Campo.Campos"]);
    }

    /// <summary>Tono de la pastilla según lo que pasó con la alta.</summary>
    private static Tono TonoDe(ResultadoAlta resultado) => resultado switch
    {
        ResultadoAlta.Nuevo or ResultadoAlta.YaEstaba => Tono.Bien,
        ResultadoAlta.YaEraContacto => Tono.Cuidado,
        ResultadoAlta.Vetado or ResultadoAlta.NoSeLePuedeEscribir or ResultadoAlta.EmailNoValido => Tono.Peligro,
        _ => Tono.Neutro,
    };
}
