using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galritor.Contratos.Api;
using Galritor.Core.Seguridad;

namespace Galritor.Core.Sincronizacion;

/// <summary>Credenciales con las que se firma cada petición: el identificador de la instalación y su secreto en claro.</summary>
public sealed record CredencialesApi(Guid Instalacion, string Secreto);

/// <summary>El servidor respondió con un error: el código sale tal cual para mostrarlo traducido.</summary>
public sealed class ErrorApiException(HttpStatusCode estado, string codigo)
    : Exception(codigo)
{
    public HttpStatusCode Estado { get; } = estado;
    public string Codigo { get; } = codigo;
}

/// <summary><see cref="HttpClient"/> tipado de la API de sincronización: cada petición firmada lleva la firma de <c>FirmaPeticiones</c> y los errores llegan tipados, con su <see cref="ErrorApi.Codigo"/>.</summary>
public sealed class ClienteApi
{
    /// <summary>JSON de los contratos: opciones web (camelCase).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly TimeProvider reloj;
    private readonly Func<CancellationToken, Task<CredencialesApi?>> credenciales;

    public ClienteApi(
        HttpClient http,
        TimeProvider reloj,
        Func<CancellationToken, Task<CredencialesApi?>> credenciales)
    {
        this.http = http;
        this.reloj = reloj;
        this.credenciales = credenciales;
    }

    /// <summary>Petición GET sin cuerpo, firmada salvo que se pida lo contrario.</summary>
    public async Task<T?> GetAsync<T>(
        string ruta, CancellationToken ct = default, bool firmar = true) =>
        await LeerAsync<T>(await EnviarAsync(HttpMethod.Get, ruta, null, firmar, ct), ct);

    /// <summary>Petición JSON. El cuerpo se serializa con su tipo EN TIEMPO DE EJECUCIÓN, no con el declarado.</summary>
    public async Task<T?> PostAsync<T>(
        string ruta, object? cuerpo, CancellationToken ct = default, bool firmar = true) =>
        await LeerAsync<T>(
            await EnviarAsync(HttpMethod.Post, ruta, Serializar(cuerpo), firmar, ct), ct);

    /// <summary>Petición sin respuesta útil: solo comprueba el estado.</summary>
    public async Task EnviarAsync(
        HttpMethod metodo, string ruta, object cuerpo, CancellationToken ct = default) =>
        (await EnviarAsync(metodo, ruta, Serializar(cuerpo), true, ct)).Dispose();

    /// <summary>Cuerpo binario, sin JSON, con el tipo de contenido indicado. Siempre firmado.</summary>
    public async Task<T?> PostBytesAsync<T>(
        string ruta, byte[] cuerpo, string tipo, CancellationToken ct = default) =>
        await LeerAsync<T>(
            await EnviarAsync(HttpMethod.Post, ruta, (cuerpo, tipo), true, ct), ct);

    /// <summary>
    /// The runtime type is used so properties of a derived body are sent too; a null body means no
    /// content at all.
    /// </summary>
    private static (byte[] Cuerpo, string Tipo)? Serializar(object? cuerpo) =>
        cuerpo is null ? null : (JsonSerializer.SerializeToUtf8Bytes(cuerpo, cuerpo.GetType(), Json),
            "application/json");

    private async Task<HttpResponseMessage> EnviarAsync(
        HttpMethod metodo, string ruta, (byte[] Cuerpo, string Tipo)? cuerpo,
        bool firmar, CancellationToken ct)
    {
        using var peticion = new HttpRequestMessage(metodo, ruta);
        // A request without a body is signed over an empty array, and a request with one is signed
        // over the same bytes that are sent.
        var bytes = cuerpo?.Cuerpo ?? [];
        if (cuerpo is var (datos, tipo))
        {
            peticion.Content = new ByteArrayContent(datos);
            peticion.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue(tipo);
        }
        if (firmar)
        {
            // With no credentials this fails before any network call, with status 401 and code
            // "firma".
            var credencial = await credenciales(ct)
                ?? throw new ErrorApiException(HttpStatusCode.Unauthorized, "firma");
            var fecha = FirmaPeticiones.Fecha(reloj.GetUtcNow());
            var nonce = FirmaPeticiones.NuevoNonce();
            peticion.Headers.Add("X-Galritor-Instalacion", credencial.Instalacion.ToString());
            peticion.Headers.Add("X-Galritor-Fecha", fecha);
            peticion.Headers.Add("X-Galritor-Nonce", nonce);
            // The signature covers the route string exactly as passed, so signer and request must
            // see the same text.
            peticion.Headers.Add(
                "X-Galritor-Firma",
                FirmaPeticiones.Firmar(
                    credencial.Secreto, metodo.Method, ruta, fecha, nonce, bytes));
        }
        // A successful response is returned undisposed; the caller owns it, and every public
        // method disposes it.
        var respuesta = await http.SendAsync(peticion, ct);
        if (respuesta.IsSuccessStatusCode)
            return respuesta;
        using (respuesta)
        {
            // Un 404/500 sin cuerpo de la API valdría igual: el código es el estado.
            ErrorApi? error = null;
            // An error body that isn't JSON of the expected shape is ignored, and the code falls
            // back to the numeric status, e.g. 404 gives "404".
            try { error = await respuesta.Content.ReadFromJsonAsync<ErrorApi>(Json, ct); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { }
            throw new ErrorApiException(
                respuesta.StatusCode,
                error?.Codigo ?? ((int)respuesta.StatusCode).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static async Task<T?> LeerAsync<T>(
        HttpResponseMessage respuesta, CancellationToken ct)
    {
        using (respuesta)
        {
            // With T as object, or on 204, the body is never read and the result is default.
            if (typeof(T) == typeof(object) || respuesta.StatusCode == HttpStatusCode.NoContent)
                return default;
            return await respuesta.Content.ReadFromJsonAsync<T>(Json, ct);
        }
    }
}
