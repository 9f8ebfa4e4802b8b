using System.Security.Cryptography;
using System.Text;

namespace Galritor.Contratos.Api;

/// <summary>
/// La firma de cada petición de una instalación al servidor.
/// <para/>
/// Una firma es la autenticación de esa petición concreta: el secreto de la
/// instalación, la marca del tiempo, un número de un solo uso, el método, la
/// ruta y una huella del cuerpo, firmadas con HMAC-SHA256.
/// <para/>
/// Acotar la ruta acota la capacidad: un mensaje firmado para una ruta no le
/// sirve a otra.
/// </summary>
/// <remarks>
/// El canónico une el método, la ruta, la marca, el nonce y el SHA-256 del
/// cuerpo en hexadecimal con un salto de línea entre cada uno.
/// </remarks>
public static class FirmaPeticiones
{
    /// <summary>
    /// Header names for the installation, the timestamp from Fecha, the nonce and the signature;
    /// both sides must use the same strings.
    /// </summary>
    public const string CabeceraInstalacion = "X-Galritor-Instalacion";
    public const string CabeceraFecha = "X-Galritor-Fecha";
    public const string CabeceraNonce = "X-Galritor-Nonce";
    public const string CabeceraFirma = "X-Galritor-Firma";

    /// <summary>La holgura con que se acepta una marca del tiempo ajena al reloj propio.</summary>
    public static readonly TimeSpan Margen = TimeSpan.FromMinutes(5);

    /// <summary>Un secreto nuevo de instalación: treinta y dos bytes aleatorios.</summary>
    public static string NuevoSecreto() => TokensSeguimiento.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>Un número de un solo uso por petición: lo que volvería inservible una captura.</summary>
    public static string NuevoNonce() => TokensSeguimiento.Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>La marca del tiempo en segundos Unix, escrita con la cultura invariable.</summary>
    public static string Fecha(DateTimeOffset ahora) =>
        ahora.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <param name="rutaYConsulta">El destino local tal como sale en la línea de petición: la ruta y, si la hay, la consulta.</param>
    public static string Canonico(string metodo, string rutaYConsulta, string fecha, string nonce, ReadOnlySpan<byte> cuerpo) =>
        string.Join('\n', metodo.ToUpperInvariant(), rutaYConsulta, fecha, nonce,
            Convert.ToHexStringLower(SHA256.HashData(cuerpo)));

    /// <summary>
    /// The HMAC key is the decoded bytes of the secret, not its text, so a secret that is not
    /// base64url makes Bytes throw instead of signing.
    /// </summary>
    public static string Firmar(string secreto, string metodo, string rutaYConsulta, string fecha, string nonce, ReadOnlySpan<byte> cuerpo) =>
        TokensSeguimiento.Base64Url(
            HMACSHA256.HashData(Bytes(secreto), Encoding.UTF8.GetBytes(Canonico(metodo, rutaYConsulta, fecha, nonce, cuerpo))));

    /// <summary>
    /// Tiempo constante: nada se adivina midiendo dónde empieza a fallar la
    /// comparación.
    /// </summary>
    public static bool FirmaCorrecta(string secreto, string metodo, string rutaYConsulta, string fecha, string nonce,
        ReadOnlySpan<byte> cuerpo, string? firma) =>
        !string.IsNullOrEmpty(firma)
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Firmar(secreto, metodo, rutaYConsulta, fecha, nonce, cuerpo)), Encoding.ASCII.GetBytes(firma));

    /// <summary>
    /// Si la marca del tiempo es un número sin signo que cae dentro del margen.
    /// </summary>
    public static bool FechaAceptable(string fecha, DateTimeOffset ahora) =>
        long.TryParse(fecha, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var marca)
        && Math.Abs(ahora.ToUnixTimeSeconds() - marca) <= Margen.TotalSeconds;

    /// <summary>
    /// Turns base64url back into standard base64 so Convert.FromBase64String accepts it.
    /// </summary>
    private static byte[] Bytes(string base64Url)
    {
        var sinRelleno = base64Url.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 43-character secret from 32 bytes gets one '=', and a
        // length already divisible by four gets none.
        sinRelleno = sinRelleno.PadRight(sinRelleno.Length + ((4 - sinRelleno.Length % 4) % 4), '=');
        return Convert.FromBase64String(sinRelleno);
    }
}
