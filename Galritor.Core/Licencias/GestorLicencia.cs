using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.Contratos.Api;
using Galritor.Contratos.Licencias;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;

namespace Galritor.Core.Licencias;

/// <summary>Lo que el programa dice de sí al registrarse, al comprobar la licencia y en la telemetría.</summary>
public sealed record InformacionPrograma(string Version, string Windows, string Idioma, string? Pais, string HuellaPc);

/// <summary>La huella de este PC: el identificador de la máquina pasado por SHA-256, que así no sale de ella.</summary>
public static class HuellaPc
{
    public static string Calcular(string idMaquina) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("galritor:" + idMaquina.Trim().ToLowerInvariant())));
}

/// <summary>
/// La licencia de esta instalación: el registro en la API con su prueba de trabajo, la comprobación del estado, activar,
/// mover y liberar, y las credenciales que firman las peticiones. El plan sale solo del token de licencia verificado con
/// la clave pública: sin un token válido, de este PC y vigente, el plan es Gratis.
/// </summary>
public sealed class GestorLicencia(IDbContextFactory<ContextoLocal> fabrica, IProtectorSecretos secretos, TimeProvider reloj,
    ECDsa clavePublica, InformacionPrograma programa) : IPlanActual
{
    private CredencialesApi? _credenciales;

    /// <summary>Lo que dice el token de licencia verificado; <c>null</c> si no hay uno válido.</summary>
    public DatosLicencia? Datos { get; private set; }

    public bool Registrada => _credenciales is not null;

    public TipoLicencia Tipo => Datos is { } d && (d.HuellaPc is null || d.HuellaPc == programa.HuellaPc)
        ? d.PlanEfectivo(reloj.GetUtcNow()) : TipoLicencia.Gratis;

    /// <summary>Lee de la base el token y las credenciales de la instalación.</summary>
    public async Task CargarAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        Datos = TokenLicencia.Verificar(await ajustes.TextoAsync(ClavesAjustes.LicenciaToken, ct), clavePublica);
        _credenciales = Guid.TryParse(await ajustes.TextoAsync(ClavesAjustes.InstalacionGuid, ct), out var id)
            ? new CredencialesApi(id, await ajustes.SecretoAsync(ClavesAjustes.ApiSecreto, secretos, ct)) : null;
    }

    /// <summary>Las credenciales con que <see cref="ClienteApi"/> firma; <c>null</c> sin registrar.</summary>
    public async Task<CredencialesApi?> CredencialesAsync(CancellationToken ct = default)
    {
        if (_credenciales is null) await CargarAsync(ct);
        return _credenciales;
    }

    /// <summary>Registra la instalación: pide el reto, lo resuelve y da de alta la instalación; guarda lo que devuelve.</summary>
    public async Task<RespuestaRegistro> RegistrarAsync(ClienteApi api, string email, string versionCondiciones, DatosAlta alta,
        string? codigoTraspaso, CancellationToken ct = default)
    {
        var reto = Exigir(await api.GetAsync<RetoRegistro>(RutasApi.Reto, ct, firmar: false));
        var solucion = await Task.Run(() => PruebaTrabajo.Resolver(reto, ct), ct);
        var r = Exigir(await api.PostAsync<RespuestaRegistro>(RutasApi.Instalaciones, new PeticionRegistro(email.Trim(),
            programa.Idioma, alta.Pais ?? programa.Pais ?? "", programa.Version, programa.Windows, programa.HuellaPc, reto.Reto,
            solucion, versionCondiciones, alta, codigoTraspaso), ct, firmar: false));

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        foreach (var (clave, valor) in new[]
        {
            (ClavesAjustes.InstalacionGuid, r.Instalacion.ToString()), (ClavesAjustes.Instalacion, r.Instalacion.ToString()),
            (ClavesAjustes.PrefijoInstalacion, r.PrefijoTokens), (ClavesAjustes.SeguimientoUrlBase, r.UrlSeguimiento),
            (ClavesAjustes.CuentaEmail, ValidadorEmail.Normalizar(email)),
            (ClavesAjustes.InstalacionFecha, reloj.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture)),
        })
            await ajustes.GuardarAsync(clave, valor, ct);
        await ajustes.GuardarSecretoAsync(ClavesAjustes.ApiSecreto, r.Secreto, secretos, ct);
        await ajustes.GuardarSecretoAsync(ClavesAjustes.SeguimientoClave, r.ClaveFirma, secretos, ct);
        await GuardarLicenciaAsync(ajustes, r.TokenLicencia, r.CodigoLicencia, false, ct);
        _credenciales = new CredencialesApi(r.Instalacion, r.Secreto);
        return r;
    }

    /// <summary>Pregunta el estado de la licencia; <c>null</c> si no hay conexión. Los errores de la API llegan como <see cref="ErrorApiException"/>.</summary>
    public async Task<RespuestaEstadoLicencia?> ComprobarAsync(ClienteApi api, CancellationToken ct = default)
    {
        try
        {
            return await AplicarAsync(await api.PostAsync<RespuestaEstadoLicencia>(RutasApi.LicenciaEstado,
                new PeticionEstadoLicencia(programa.Version, programa.Windows, programa.HuellaPc), ct), ct);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<RespuestaEstadoLicencia> ActivarAsync(ClienteApi api, string codigo, bool traspasar, CancellationToken ct = default)
        => await AplicarAsync(await api.PostAsync<RespuestaEstadoLicencia>(RutasApi.LicenciaActivar,
            new PeticionActivar(codigo.Trim(), traspasar), ct), ct);

    public async Task<RespuestaEstadoLicencia> MoverAEstePcAsync(ClienteApi api, CancellationToken ct = default)
        => await AplicarAsync(await api.PostAsync<RespuestaEstadoLicencia>(RutasApi.InstalacionMover,
            new PeticionMover(programa.HuellaPc, programa.Version, programa.Windows), ct), ct);

    public async Task<RespuestaEstadoLicencia> LiberarAsync(ClienteApi api, CancellationToken ct = default)
        => await AplicarAsync(await api.PostAsync<RespuestaEstadoLicencia>(RutasApi.LicenciaLiberar, null, ct), ct);

    /// <summary>El código de licencia guardado, en claro; vacío si no hay.</summary>
    public async Task<string> CodigoAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await new Ajustes(bd).SecretoAsync(ClavesAjustes.LicenciaCodigo, secretos, ct);
    }

    private async Task<RespuestaEstadoLicencia> AplicarAsync(RespuestaEstadoLicencia? r, CancellationToken ct)
    {
        var estado = Exigir(r);
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await GuardarLicenciaAsync(new Ajustes(bd), estado.TokenLicencia, estado.CodigoLicencia, true, ct);
        return estado;
    }

    private async Task GuardarLicenciaAsync(Ajustes ajustes, string token, string? codigo, bool comprobada, CancellationToken ct)
    {
        await ajustes.GuardarAsync(ClavesAjustes.LicenciaToken, token, ct);
        if (!string.IsNullOrEmpty(codigo))
            await ajustes.GuardarSecretoAsync(ClavesAjustes.LicenciaCodigo, codigo, secretos, ct);
        if (comprobada)
            await ajustes.GuardarAsync(ClavesAjustes.LicenciaComprobada,
                reloj.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture), ct);
        Datos = TokenLicencia.Verificar(token, clavePublica);
    }

    private static T Exigir<T>(T? respuesta) where T : class =>
        respuesta ?? throw new ErrorApiException(HttpStatusCode.BadGateway, "respuesta");
}
