using System.Security.Cryptography;
using System.Text;

namespace Galritor.Contratos;

/// <summary>
/// Token identificador de un envío individual, y URLs de seguimiento.
/// </summary>
public static class TokensSeguimiento
{
    /// <summary>El prefijo de la instalación.</summary>
    public const int LargoPrefijo = 6;

    /// <summary>Los caracteres aleatorios del token: base64url de 12 bytes.</summary>
    public const int LargoAleatorio = 16;

    /// <summary>El token entero, prefijo incluido.</summary>
    public const int Largo = LargoPrefijo + LargoAleatorio;

    /// <summary>
    /// base32 en minúsculas: 32 símbolos que codifican 5 bits cada uno.
    /// </summary>
    private const string AlfabetoBase32 = "abcdefghijklmnopqrstuvwxyz234567";

    /// <summary>
    /// Un token aleatorio de envío individual, ya con su prefijo.
    /// </summary>
    public static string NuevoToken(string prefijoInstalacion)
    {
        if (!EsPrefijoValido(prefijoInstalacion))
            throw new ArgumentException("El prefijo de la instalación son 6 caracteres base32 en minúsculas.", nameof(prefijoInstalacion));

        return prefijoInstalacion + Base64Url(RandomNumberGenerator.GetBytes(12));
    }

    /// <summary>Un prefijo nuevo: 5 bits de <see cref="RandomNumberGenerator"/> por símbolo.</summary>
    public static string NuevoPrefijo()
    {
        uint n = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4)) & 0x3FFFFFFF;   // 30 bits: 6 símbolos.

        var sb = new StringBuilder(LargoPrefijo);

        for (int i = 0; i < LargoPrefijo; i++)
        {
            sb.Insert(0, AlfabetoBase32[(int)(n & 0x1F)]);
            n >>= 5;
        }

        return sb.ToString();
    }

    public static bool EsPrefijoValido(string? prefijo)
        => prefijo is { Length: LargoPrefijo } && prefijo.All(c => AlfabetoBase32.Contains(c, StringComparison.Ordinal));

    public static bool EsTokenValido(string? token)
        => token is { Length: Largo }
           && EsPrefijoValido(token[..LargoPrefijo])
           && token[LargoPrefijo..].All(c => Char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>Los primeros caracteres del token: la instalación.</summary>
    public static string PrefijoDe(string token) => token[..LargoPrefijo];

    /// <summary>
    /// La firma de un enlace: token y destino, con la clave.
    /// </summary>
    public static string Firmar(string token, string destino, string clave)
        => FirmarDatos(token + "|" + destino, clave);

    /// <summary>La firma cruda: HMAC-SHA256 en base64url, recortada a 16 caracteres.</summary>
    public static string FirmarDatos(string datos, string clave)
        => Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(clave), Encoding.UTF8.GetBytes(datos))).Substring(0, LargoAleatorio);

    public static bool FirmaCorrecta(string token, string destino, string clave, string? firma)
    {
        if (firma is not { Length: LargoAleatorio })
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Firmar(token, destino, clave)),
            Encoding.ASCII.GetBytes(firma));
    }

    public static string UrlPixel(string urlBase, string token)
        => Base(urlBase) + "/a/" + token + ".gif";

    /// <summary>
    /// El mensaje de una instalación, en un idioma, abierto en el navegador.
    /// </summary>
    public static string UrlVerEnNavegador(string urlBase, string instalacion, int idMensaje, string idioma)
        => $"{Base(urlBase)}/v/{instalacion}/{idMensaje}/{idioma}";

    /// <summary>Con el token del envío y el idioma.</summary>
    public static string UrlBaja(string urlBase, string token, string idioma)
        => $"{Base(urlBase)}/b/{token}?l={idioma}";

    /// <summary>
    /// La imagen de una plantilla, con la extensión que corresponde a su tipo.
    /// </summary>
    public static string UrlImagen(string urlBase, string id, string tipo)
        => $"{Base(urlBase)}/i/{id}.{Galritor.Contratos.Api.LimitesImagenes.Extension(tipo)}";

    /// <summary>El pie gratuito no lleva token ni firma.</summary>
    public static string UrlPieGratis(string urlBase)
        => Base(urlBase) + "/sz";

    public static string UrlClic(string urlBase, string token, string destino, string clave)
        => $"{Base(urlBase)}/c/{token}?u={Base64Url(destino)}&f={Firmar(token, destino, clave)}";

    public static string UrlAlta(string urlBase, string codigo)
        => Base(urlBase) + "/alta/" + codigo;

    public static string Base64Url(string texto) => Base64Url(Encoding.UTF8.GetBytes(texto));

    public static string Base64Url(this byte[] datos)
        => Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string DesdeBase64Url(string texto)
    {
        string s = texto.Replace('-', '+').Replace('_', '/');

        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };

        return Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }

    private static string Base(string urlBase) => urlBase.TrimEnd('/');
}
