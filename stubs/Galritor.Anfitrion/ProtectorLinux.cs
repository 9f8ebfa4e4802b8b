// Sustituto de ProtectorDpapi (Galritor.Core.Seguridad, DPAPI de Windows) para arrancar el programa aquí:
// AES-GCM con una clave de 256 bits guardada en la carpeta de datos («clave-secretos», solo para el usuario).
using System.Security.Cryptography;
using System.Text;
using Galritor.Core.Seguridad;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Galritor.Anfitrion;

/// <summary>
/// Cifrado autenticado de los secretos con la clave de la carpeta de datos. Como <see cref="Cifrado"/>: <c>ENC:</c> + base64,
/// <c>""</c> para lo que está en blanco, y <c>""</c> si no puede descifrarse aquí.
/// </summary>
public sealed class ProtectorLinux(string carpetaDatos) : IProtectorSecretos
{
    private const string Prefijo = "ENC:";
    private const int Nonce = 12, Etiqueta = 16;

    private readonly Lazy<byte[]> _clave = new(() => LeerOCrearClave(Path.Combine(carpetaDatos, "clave-secretos")));

    public string Proteger(string textoPlano)
    {
        if (string.IsNullOrEmpty(textoPlano))
            return "";
        var claro = Encoding.UTF8.GetBytes(textoPlano);
        var datos = new byte[Nonce + Etiqueta + claro.Length];
        var nonce = datos.AsSpan(0, Nonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_clave.Value, Etiqueta);
        aes.Encrypt(nonce, claro, datos.AsSpan(Nonce + Etiqueta), datos.AsSpan(Nonce, Etiqueta));
        return Prefijo + Convert.ToBase64String(datos);
    }

    public string Desproteger(string almacenado)
    {
        if (string.IsNullOrEmpty(almacenado) || !almacenado.StartsWith(Prefijo, StringComparison.Ordinal))
            return "";
        try
        {
            var datos = Convert.FromBase64String(almacenado[Prefijo.Length..]);
            if (datos.Length < Nonce + Etiqueta)
                return "";
            var claro = new byte[datos.Length - Nonce - Etiqueta];
            using var aes = new AesGcm(_clave.Value, Etiqueta);
            aes.Decrypt(datos.AsSpan(0, Nonce), datos.AsSpan(Nonce + Etiqueta), datos.AsSpan(Nonce, Etiqueta), claro);
            return Encoding.UTF8.GetString(claro);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return "";
        }
    }

    private static byte[] LeerOCrearClave(string ruta)
    {
        if (File.Exists(ruta))
            return File.ReadAllBytes(ruta);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        var clave = RandomNumberGenerator.GetBytes(32);
        using (var fichero = new FileStream(ruta, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
            fichero.Write(clave);
        return clave;
    }
}
