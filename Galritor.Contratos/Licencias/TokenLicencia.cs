using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galritor.Contratos.Licencias;

/// <summary>
/// El token de licencia: <c>base64url(cuerpo JSON) "." base64url(firma)</c>,
/// todo en UTF-8; la firma es ECDSA con SHA-256 sobre los bytes del cuerpo.
/// </summary>
/// <remarks>
/// Se verifica con la clave pública; la privada solo hace falta para emitir.
/// </remarks>
public static class TokenLicencia
{
    public static readonly TimeSpan ValidezPro = TimeSpan.FromDays(14);
    public static readonly TimeSpan ValidezGratis = TimeSpan.FromDays(365);

    /// <summary>
    /// Enums are written as names, not numbers, and Verificar reads with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Firmar(DatosLicencia datos, ECDsa clavePrivada)
        => Firmar(datos, cuerpo => clavePrivada.SignData(cuerpo, HashAlgorithmName.SHA256));

    /// <summary>
    /// La variante por delegado: quien tenga la clave firma los bytes del cuerpo.
    /// </summary>
    public static string Firmar(DatosLicencia datos, Func<byte[], byte[]> firmar)
    {
        byte[] cuerpo = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(datos, Json));

        return TokensSeguimiento.Base64Url(cuerpo) + "." + TokensSeguimiento.Base64Url(firmar(cuerpo));
    }

    /// <summary>Los datos del token, o <c>null</c> si el token no vale.</summary>
    public static DatosLicencia? Verificar(string? token, ECDsa clavePublica)
    {
        // Anything other than exactly one dot is rejected before any decoding.
        if (string.IsNullOrEmpty(token) || token.Split('.') is not [var cuerpo, var firma])
            return null;

        try
        {
            byte[] bytes = Bytes(cuerpo);

            // The signature is checked on the received bytes before parsing, so JSON from an
            // unsigned body is never read.
            if (!clavePublica.VerifyData(bytes, Bytes(firma), HashAlgorithmName.SHA256))
                return null;

            return JsonSerializer.Deserialize<DatosLicencia>(bytes, Json);
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <param name="spkiBase64">DER de <c>SubjectPublicKeyInfo</c>, en base64.</param>
    public static ECDsa ClavePublica(string spkiBase64)
    {
        // The caller owns the returned key and must dispose it.
        var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return ecdsa;
    }

    /// <param name="pkcs8Base64">DER de <c>PrivateKeyInfo</c>, en base64.</param>
    public static ECDsa ClavePrivada(string pkcs8Base64)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8Base64), out _);
        return ecdsa;
    }

    /// <summary>Un par P-256 nuevo, las dos claves en base64.</summary>
    public static (string PrivadaBase64, string PublicaBase64) NuevoPar()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
                Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    private static byte[] Bytes(string base64Url)
    {
        string s = base64Url.Replace('-', '+').Replace('_', '/');

        // This restores padding: 22 characters get two '=', and 24 get none thanks to the outer %
        // 4. A length of 4n+1 throws FormatException, which Verificar catches.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
