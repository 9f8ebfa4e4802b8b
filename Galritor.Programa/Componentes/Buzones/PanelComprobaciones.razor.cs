using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Core.Buzones;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Dns;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using Galritor.UI.Componentes;
using Galritor.Programa.Servicios;
using Galritor.Contratos.Api;

namespace Galritor.Programa.Componentes.Buzones;

public partial class PanelComprobaciones : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;
    [Inject] private ServicioLicencia Licencia { get; set; } = default!;

    [Inject] private ServicioComprobaciones Comprobaciones { get; set; } = default!;

    private InformeRemitente? _informe;
    private InformePruebaEnvio? _prueba;
    private RespuestaListasNegras? _listas;
    private bool _comprobando;
    private bool _probando;
    private bool _consultando;
    private string? _errorPrueba;
    private string? _errorListas;

    /// <summary>Lo que exige cada proveedor, y si este cumple.</summary>
    private IReadOnlyList<RequisitoGrandes> _requisitos = [];
    /// <summary>Lo último que se le mandó, con su puntuación de spam.</summary>
    private IReadOnlyList<ContenidoRepasado> _contenido = [];
    private string _empresa = "";

    [Parameter, EditorRequired] public Remitente Remitente { get; set; } = new();
    /// <summary>Comprueba al abrir cuando no hay ninguna hecha. En cuanto hay una ya no, a no ser que se le pida.</summary>
    [Parameter] public bool ComprobarSiNoHay { get; set; } = true;

    /// <summary>Lo que cada resultado le quiere DECIR a la persona, no solo el nombre del registro. "SPF ausente" no significa
    /// nada a quien no sabe lo que es; "no hay ninguna lista de envíos autorizados para este dominio" sí.</summary>

    private static readonly Dictionary<string, string[]> Argumentos = new() {
        ["spf.no-existe"]           = ["dominio"],
        ["spf.varios"]              = ["dominio"],
        ["spf.demasiadas-consultas"]= ["consultas"],
        ["spf.falta-proveedor"]     = ["include"],
        ["spf.servidor-sin-confirmar"] = ["dominio"],
        ["dkim.no-encontrada"]      = ["dominio"],
        ["dkim.clave-corta"]        = ["selector", "bits"],
        ["dkim.revocada"]           = ["selector"],
        ["dmarc.no-existe"]         = ["dominio"],
        ["mx.no-existe"]            = ["dominio"],
        ["ptr.no-existe"]           = ["ip", "servidor"],
        ["ptr.no-coincide"]         = ["ip", "ptr"],
        ["ptr.sin-ip"]              = ["servidor"],
        ["ptr.proveedor"]           = ["proveedor"],
        ["cifrado.no"]              = ["servidor", "puerto"],
        ["proveedor"]               = ["proveedor"],
    };

    /// <summary>Lo que cada resultado BUENO le cuenta, no solo "Correcto": qué comprobó, con qué detalle. Porque una
    /// comprobación que acaba en verde sin decir nada no enseña a nadie dónde mirará un experto si falla.</summary>
    private static readonly Dictionary<TipoComprobacion, string[]> ArgumentosBien = new() {
        [TipoComprobacion.Cifrado]=   ["servidor"],
        [TipoComprobacion.Spf]=       ["dominio"],
        [TipoComprobacion.Dkim]=      ["selector", "bits"],
        [TipoComprobacion.Dmarc]=     ["politica"],
        [TipoComprobacion.Mx]=        ["mx"],
        [TipoComprobacion.Ptr]=       ["ptr"],
        [TipoComprobacion.ReputacionIp]=["nombre"],
        [TipoComprobacion.ReputacionDominio]=["nombre"],
    };

    private async Task CopiarAsync(string texto)
    {
        try { await JS.InvokeAsync<bool>("galritor.copiar", texto); } catch (JSException) { }
        Notificaciones.Mostrar(C["Accion.Copiado"]);
    }

    /// <summary>El nombre de cada proveedor de DNS, para decírselo a la IA en el prompt.</summary>

    private static readonly Dictionary<string, string> NombresDns = new() {
        ["ionos"]      = "IONOS",
        ["arsys"]      = "Arsys",
        ["dinahosting"]= "Dinahosting",
        ["godaddy"]    = "GoDaddy",
        ["cloudflare"] = "Cloudflare",
        ["ovh"]        = "OVHcloud",
        ["hostinger"]  = "Hostinger",
        ["strato"]     = "STRATO",
        ["aruba"]      = "Aruba",
        ["gandi"]      = "Gandi",
        ["namecheap"]  = "Namecheap",
        ["microsoft365"]= "Microsoft 365",
        ["google"]     = "Google",
    };

    protected override async Task OnParametersSetAsync()
    {
        _informe = await Comprobaciones.UltimoAsync(Remitente.Id);
        _prueba = await Comprobaciones.UltimaPruebaAsync(Remitente.Id);
        _listas = await Comprobaciones.UltimasListasAsync(Remitente.Id);
        _contenido = await Comprobaciones.ContenidoAsync(Remitente);
        await using var bd = await Fabrica.CreateDbContextAsync();
        var empresa = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync();
        _empresa = empresa?.RazonSocial ?? "";
        await RequisitosAsync();
        if (_informe is null && ComprobarSiNoHay) _ = InvokeAsync(ComprobarAsync);
    }

    /// <summary>Lo que le hace falta a este envío para no caer. Puede no haber informe ni prueba y se puede decir igual.</summary>

    private async Task RequisitosAsync() =>
        _requisitos = await Comprobaciones.RequisitosAsync(Remitente, _informe, _prueba);

    private async Task ComprobarAsync()
    {
        _comprobando = true;
        StateHasChanged();
        try { _informe = await Comprobaciones.ComprobarAsync(Remitente); await RequisitosAsync(); }
        finally { _comprobando = false; StateHasChanged(); }
    }

    private async Task PruebaRealAsync()
    {
        _probando = true;
        _errorPrueba = null;
        try
        {
            _prueba = await Comprobaciones.PruebaRealAsync(Remitente);
            _informe = await Comprobaciones.ComprobarAsync(Remitente);
            await RequisitosAsync();
        }
        catch (Exception ex) when (ErroresApi.EsDeLaApi(ex)) { _errorPrueba = ErroresApi.Texto(T, ex); }
        catch (Exception ex) when (ex is MailKit.Net.Smtp.SmtpCommandException
                                       or MailKit.Security.AuthenticationException
                                       or IOException
                                       or System.Net.Sockets.SocketException
                                       or SesionMicrosoftCaducadaException)
        {
            _errorPrueba = T["PruebaReal.NoSalio", ex.Message];
        }
        finally { _probando = false; }
    }

    private async Task ListasAsync()
    {
        _consultando = true;
        _errorListas = null;
        try { _listas = await Comprobaciones.ListasNegrasAsync(Remitente); }
        catch (Exception ex) when (ErroresApi.EsDeLaApi(ex)) { _errorListas = ErroresApi.Texto(T, ex); }
        finally { _consultando = false; }
    }

    private string Bien(ResultadoRemitente r) =>
        T["Comprobacion." + r.Tipo + ".Bien", Args(ArgumentosBien.GetValueOrDefault(r.Tipo, []), r)];

    private string Hallazgo(string h, ResultadoRemitente r) =>
        T["Hallazgo." + h, Args(Argumentos.GetValueOrDefault(h, []), r)];

    /// <summary>El detalle traducido si hay texto para él; si no, tal cual llega.</summary>
    private string Detalle(string d)
    {
        var texto = T["PruebaReal.Detalle." + d];
        return texto.ResourceNotFound ? d : texto.Value;
    }

    private static object[] Args(string[] claves, ResultadoRemitente r) =>
        claves.Select(c => (object)r.Datos.GetValueOrDefault(c, "—")).ToArray();

    /// <summary>La frase entera, ya rellena, para pegarla en una IA y que explique cómo arreglarlo.</summary>
    private string Prompt(ResultadoRemitente r) => T["Comprobacion.Prompt",
        T["Comprobacion." + r.Tipo + ".Titulo"],
        _informe!.Dominio,
        Proveedores.PorId(Remitente.Proveedor)?.Nombre ?? Remitente.Servidor,
        NombresDns.GetValueOrDefault(_informe.ProveedorDns) ?? T["Dns.Nombre.otro"],
        string.Join(" ", r.Hallazgos.Select(h => Hallazgo(h, r))),
        r.RegistroActual ?? T["Comprobacion.Ninguno"],
        r.RegistroPropuesto ?? "—",
        // La razón social de la ficha de la empresa; si todavía no está, el dominio.
        _empresa.Length > 0 ? _empresa : _informe.Dominio];

    /// <summary>El nombre como lo pide el proveedor: sin el dominio detrás, porque ahí no va.</summary>
    private string? Relativo(string? nombre) =>
        nombre is null || _informe is null ? "@"
        : nombre.Equals(DominioOrganizativo.De(_informe.Dominio), StringComparison.OrdinalIgnoreCase) ? "@"
        : nombre.EndsWith("." + DominioOrganizativo.De(_informe.Dominio), StringComparison.OrdinalIgnoreCase)
            ? nombre[..^(DominioOrganizativo.De(_informe.Dominio).Length + 1)] : nombre;

    private static Tono TonoDe(ResultadoComprobacion r) => r switch
    {
        ResultadoComprobacion.Cumple => Tono.Bien,
        ResultadoComprobacion.Aviso => Tono.Cuidado,
        ResultadoComprobacion.Critico => Tono.Peligro,
        _ => Tono.Neutro
    };

    private static string IconoDe(ResultadoRemitente r) => r.Informativo ? "info" : IconoDe(r.Resultado);

    private static string ClaseDe(ResultadoRemitente r) => r.Informativo ? "esc-tenue" : ClaseDe(r.Resultado);

    private static string IconoDe(ResultadoComprobacion r) => r switch
    {
        ResultadoComprobacion.Cumple => "circle-check",
        ResultadoComprobacion.Aviso => "triangle-alert",
        ResultadoComprobacion.Critico => "octagon-x",
        _ => "circle"
    };

    private static string ClaseDe(ResultadoComprobacion r) => r switch
    {
        ResultadoComprobacion.Cumple => "esc-si",
        ResultadoComprobacion.Aviso => "esc-cuidado",
        ResultadoComprobacion.Critico => "esc-peligro",
        _ => "esc-tenue"
    };
}
