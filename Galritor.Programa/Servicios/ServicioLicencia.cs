using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Galritor.Contratos;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Licencias;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

// Para la interfaz, qué es esta instalación y cuándo se comprobó por última vez. Cada base de datos guarda el último estado en Ajustes.
public sealed class ServicioLicencia
{
    // Cada cuánto toca volver a preguntar al servidor.
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(6);

    private readonly GestorLicencia Gestor;
    private readonly ClienteApi Api;
    private readonly IDbContextFactory<ContextoLocal> Fabrica;
    private readonly TimeProvider Reloj;
    private readonly OpcionesPrograma Opciones;
    private readonly ILogger<ServicioLicencia> Log;

    public ServicioLicencia(GestorLicencia gestor, ClienteApi api, IDbContextFactory<ContextoLocal> fabrica,
        TimeProvider reloj, OpcionesPrograma opciones, ILogger<ServicioLicencia> log)
    {
        Gestor = gestor; Api = api; Fabrica = fabrica; Reloj = reloj; Opciones = opciones; Log = log;
    }

    public TipoLicencia Tipo => Gestor.Tipo;
    public bool EsPro => Gestor.Tipo == TipoLicencia.Pro;
    public bool Registrada => Gestor.Registrada;

    // Galritor no tiene periodo de prueba: el plan gratis no caduca y el Pro se compra.
    public EstadoPlan Estado => new(EnPrueba: false);

    // Las cuentas de Microsoft 365 y la revisión de los buzones (rebotes y respuestas) van con el plan Pro.
    public bool PuedeUsarMicrosoft => EsPro;
    public bool PuedeComprobarBuzones => EsPro;

    // Lo último que dijo el servidor, ahora o antes.
    public RespuestaEstadoLicencia? UltimoEstado { get; private set; }
    public DateTime? UltimaComprobacion { get; private set; }

    public string? Email { get; private set; }
    public bool SinConexion { get; private set; }
    public bool EnOtroPc { get; private set; }
    public bool Bloqueada { get; private set; }
    public bool Retirada { get; private set; }

    public event Action? Cambio;

    public async Task CargarAsync(CancellationToken ct = default)
    {
        await Gestor.CargarAsync(ct);
        await using var bd = await Fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        Email = NullSiVacio(await ajustes.TextoAsync("Cuenta.Email", ct));
        UltimaComprobacion = Fecha(await ajustes.TextoAsync("Licencia.Comprobada", ct));
        try
        {
            var estado = await ajustes.TextoAsync("Licencia.Estado", ct);
            UltimoEstado = estado.Length == 0 ? null : JsonSerializer.Deserialize<RespuestaEstadoLicencia>(estado, ClienteApi.Json);
        }
        catch (System.Text.Json.JsonException) { UltimoEstado = null; }
    }

    // Crea la cuenta en el servidor y deja instalada la licencia. Guarda también la empresa y el NIF.
    public async Task<RespuestaRegistro> RegistrarAsync(DatosRegistro d, CancellationToken ct = default)
    {
        var datos = new DatosAlta(Limpio(d.Nombre), Limpio(d.Empresa), Limpio(d.Nif), d.Comunicaciones, Limpio(d.Pais));
        var r = await Gestor.RegistrarAsync(Api, d.Email, Opciones.VersionCondiciones, datos, Limpio(d.CodigoTraspaso), ct);
        Retirada = EnOtroPc = false;
        Email = Core.Correo.ValidadorEmail.Normalizar(d.Email);
        SinConexion = false;
        await using (var bd = await Fabrica.CreateDbContextAsync(ct))
            await new Ajustes(bd).GuardarAsync("Registro.Datos", JsonSerializer.Serialize(new EmpresaRegistrada(Limpio(d.Empresa), Limpio(d.Nif), Limpio(d.Pais))), ct);
        Cambio?.Invoke();
        return r;
    }

    // Empresa y NIF de la última alta.
    public async Task<EmpresaRegistrada?> EmpresaRegistradaAsync(CancellationToken ct = default)
    {
        await using var bd = await Fabrica.CreateDbContextAsync(ct);
        var b = await new Ajustes(bd).TextoAsync("Registro.Datos", ct);
        try { return b.Length == 0 ? null : JsonSerializer.Deserialize<EmpresaRegistrada>(b); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // Pregunta por la licencia. Si no hay respuesta, lo marca como sin conexión.
    public async Task ComprobarAsync(CancellationToken ct = default)
    {
        if (!Gestor.Registrada) return;
        try
        {
            var estado = await Gestor.ComprobarAsync(Api, ct);
            if (estado is null) { SinConexion = true; }
            else { Bloqueada = Retirada = EnOtroPc = SinConexion = false; await GuardarEstadoAsync(estado, ct); }
        }
        catch (ErrorApiException e)
        {
            SinConexion = false;
            EnOtroPc = e.Codigo == "licencia-en-otro-pc";
            Bloqueada = e.Codigo == "bloqueada";
            Retirada = e.Codigo == "retirada";
            Log.LogWarning("La comprobación de la licencia ha devuelto {Codigo}", e.Codigo);
        }
        Cambio?.Invoke();
    }

    public async Task<RespuestaEstadoLicencia> ActivarAsync(string codigo, bool traspasar, CancellationToken ct = default)
    {
        var r = await Gestor.ActivarAsync(Api, codigo, traspasar, ct);
        await GuardarEstadoAsync(r, ct);
        Cambio?.Invoke();
        return r;
    }

    // Se lleva la licencia a este PC si se ha quedado instalada en otro.
    public async Task<RespuestaEstadoLicencia> MoverAEstePcAsync(CancellationToken ct = default)
    {
        var r = await Gestor.MoverAEstePcAsync(Api, ct);
        EnOtroPc = false;
        await GuardarEstadoAsync(r, ct);
        Cambio?.Invoke();
        return r;
    }

    // Libera la licencia en el servidor y pone la caché al día.
    public async Task<RespuestaEstadoLicencia> LiberarAsync(CancellationToken ct = default)
    {
        var r = await Gestor.LiberarAsync(Api, ct);
        await GuardarEstadoAsync(r, ct);
        Cambio?.Invoke();
        return r;
    }

    public Task<string> CodigoAsync(CancellationToken ct = default) => Gestor.CodigoAsync(ct);

    public Guid? Instalacion => Gestor.Datos?.Instalacion;

    public bool TocaComprobar => UltimaComprobacion is null
        || Reloj.GetUtcNow().UtcDateTime - UltimaComprobacion.Value >= Intervalo;

    // Cuántos días quedan hasta la caducidad de la licencia Pro.
    public int? DiasSinConexionRestantes
    {
        get
        {
            if (!EsPro || Gestor.Datos is not { } d) return null;
            return Math.Max(0, (int)Math.Ceiling((d.Caduca - Reloj.GetUtcNow()).TotalDays));
        }
    }

    private async Task GuardarEstadoAsync(RespuestaEstadoLicencia r, CancellationToken ct)
    {
        UltimoEstado = r;
        UltimaComprobacion = Reloj.GetUtcNow().UtcDateTime;
        await using var bd = await Fabrica.CreateDbContextAsync(ct);
        await new Ajustes(bd).GuardarAsync("Licencia.Estado", JsonSerializer.Serialize(r, ClienteApi.Json), ct);
    }

    private static string? NullSiVacio(string s) => s.Length == 0 ? null : s;
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static DateTime? Fecha(string s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var f) ? f : null;
}

public sealed record EstadoPlan(bool EnPrueba);
