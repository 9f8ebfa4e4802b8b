using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Galritor.Core.Seguridad;

/// <summary>Cifrado <b>atado a la cuenta del usuario y a esta máquina</b> (DPAPI, <see cref="DataProtectionScope.CurrentUser"/>): el valor
/// cifrado no vale en otra máquina ni en perfil ajeno, y nadie lo descifra sin ejecutar el programa como ese usuario. Va precedido de
/// <c>ENC:</c> + base64; así un valor en blanco sigue siendo «no guardado» (no se cifra la cadena vacía). Si no puede descifrar (otro
/// equipo, o perfil borrado) devuelve vacío — nunca lanza.</summary>
[SupportedOSPlatform("windows")]
public static class Cifrado
{
    /// <summary>
    /// Only values starting with this prefix, compared ordinally, are treated as encrypted by
    /// Descifrar and EstaCifrada.
    /// </summary>
    private const string Prefijo = "ENC:";

    /// <summary>Entropía fija que se suma a la del usuario en DPAPI.</summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Galritor");

    /// <summary>Entropía de MailAutomation3. Hay que mantenerla <b>idéntica</b> a la que usa MA3 para seguir descifrando su misma
    /// cuenta: cambiarla haría ilegible lo ya guardado.</summary>
    public static readonly byte[] EntropiaMailAutomation3 = Encoding.UTF8.GetBytes("MailAutomation3");

    /// <summary>Cifra con la entropía de Galritor. <c>""</c> si está en blanco.</summary>
    public static string Cifrar(string textoPlano)
    {
        // Null or empty input is stored as "" instead of being encrypted, so a blank value still
        // reads as not saved.
        if (string.IsNullOrEmpty(textoPlano))
            return "";
        // Descifrar must receive this same Entropia. Changing its bytes makes every value already
        // stored decrypt to "".
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(textoPlano), Entropia, DataProtectionScope.CurrentUser);
        return Prefijo + Convert.ToBase64String(cifrado);
    }

    /// <summary>Descifra lo producido por <see cref="Cifrar(string)"/>; <c>""</c> si no es nuestro, está corrupto o no puede descifrarse aquí.</summary>
    public static string Descifrar(string almacenado) => Descifrar(almacenado, Entropia);

    /// <summary>Como <see cref="Descifrar(string)"/>, pero con la entropía indicada: la de MA3 para leer credenciales dejadas en su base.</summary>
    public static string Descifrar(string almacenado, byte[] entropia)
    {
        // Values without the prefix, plain text included, return "" instead of coming back
        // unchanged.
        if (string.IsNullOrEmpty(almacenado) || !almacenado.StartsWith(Prefijo, StringComparison.Ordinal))
            return "";
        try
        {
            // Only the part after the prefix is base64. A malformed tail ends in the
            // FormatException branch.
            var cifrado = Convert.FromBase64String(almacenado[Prefijo.Length..]);
            var claro = ProtectedData.Unprotect(cifrado, entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(claro);
        }
        catch (CryptographicException) // otro equipo/usuario, o datos manipulados
        {
            return "";
        }
        catch (FormatException) // base64 corrupto
        {
            return "";
        }
    }

    /// <summary>¿El valor ya va cifrado? Sirve para no volver a cifrar lo que ya lo está.</summary>
    public static bool EstaCifrada(string valor) => valor is not null && valor.StartsWith(Prefijo, StringComparison.Ordinal);
}
