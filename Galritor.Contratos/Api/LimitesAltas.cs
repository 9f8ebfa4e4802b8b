using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace Galritor.Contratos.Api;

/// <summary>
/// Los topes del registro de asistentes desde la página. Viven en el contrato
/// porque la cuenta los aplica al reclamar el paquete y el servidor los aplica
/// al recibirlo, y un tope que no fuera igual en los dos lugares dejaría pasar
/// paquetes que el lado contrario no sabría guardar.
/// </summary>
public static class LimitesAltas
{
    /// <summary>Lo que vale el código de campaña: diez caracteres de un alfabeto sin confusiones.</summary>
    public const int LargoCodigo = 10;

    /// <summary>Lo que precede a la clave; la clave entera es siempre de 51 caracteres.</summary>
    public const string PrefijoClave = "sz_alta_";

    /// <summary>
    /// LargoEmail bounds EmailAceptable and LargoCampo is the default cut in Limpio.
    /// </summary>
    public const int LargoEmail    = 254;
    public const int LargoCampo    = 200;
    public const int LargoPagina   = 300;

    /// <summary>Los campos propios visibles existen para guardar, no para acoger un formulario entero.</summary>
    public const int CamposPropiosMaximos = 20;

    /// <summary>Las pendientes guardadas por cuenta, cuántas van por página y los días que duran.</summary>
    public const int PendientesMaximas = 5_000;
    /// <summary>
    /// At 500 per page, a full queue of 5,000 pending entries takes ten pages.
    /// </summary>
    public const int PorPagina = 500;
    public const int DiasPendientes = 30;

    /// <summary>
    /// El prefijo que separa los campos <em>propios</em> de la instalación
    /// de los fijos del registro cuando los dos van en un mismo paquete.
    /// </summary>
    public const string PrefijoCampoPropio = "campo_";
    public const string CampoTrampa = "sitio_web_empresa";

    /// <summary>
    /// Thirty-one characters with no i, l, o, 0 or 1; ten positions give 31^10, about 8.2×10^14
    /// codes. EsCodigo checks against this alphabet, so changing it rejects codes already issued.
    /// </summary>
    private const string Alfabeto = "abcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>
    /// El identificador corto de una campaña: el que cabe en la dirección de la
    /// página y el que el formulario nombra. Con treinta y un caracteres y
    /// diez posiciones adivinar uno cuesta lo mismo que adivinar otro.
    /// </summary>
    public static string NuevoCodigo() => string.Create(LargoCodigo, 0, (destino, _) =>
    {
        // GetInt32 draws uniformly from [0, 31), so every character is equally likely.
        for (var i = 0; i < destino.Length; i++)
            destino[i] = Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)];
    });

    /// <summary>
    /// Null or any length other than ten fails; the check is ordinal, so capital letters are
    /// rejected.
    /// </summary>
    public static bool EsCodigo(string? codigo) =>
        codigo is { Length: LargoCodigo } && codigo.All(c => Alfabeto.Contains(c, StringComparison.Ordinal));

    /// <summary>La clave de ingesta entera: su prefijo fijo y treinta y dos bytes aleatorios.</summary>
    public static string NuevaClave() =>
        PrefijoClave + TokensSeguimiento.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// 51 is the 8-character prefix plus 43 base64url characters from 32 bytes; it must change if
    /// either does.
    /// </summary>
    public static bool EsClave(string? clave) =>
        clave is { Length: 51 } && clave.StartsWith(PrefijoClave, StringComparison.Ordinal) &&
        clave.AsSpan(PrefijoClave.Length).IndexOfAnyExcept(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_".AsSpan()) < 0;

    /// <summary>
    /// Lo que el servidor guarda de la clave y lo que reconoce el paquete
    /// firmado: SHA-256 en hexadecimal.
    /// </summary>
    public static string Huella(string clave) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(clave)));

    /// <summary>
    /// Una dirección de correo <em>de contacto</em>: de largo razonable, sin
    /// espacios, que se lea tal cual como dirección y con un punto en el dominio.
    /// </summary>
    public static bool EmailAceptable(string? email)
    {
        if (email is not { Length: > 5 } or { Length: > LargoEmail })
            return false;
        if (email.Any(char.IsWhiteSpace))
            return false;
        if (!MailAddress.TryCreate(email, out var direccion) || direccion.Address != email)
            return false;
        // A host without a dot, such as "localhost", fails.
        return direccion.Host.Contains('.', StringComparison.Ordinal);
    }

    /// <summary>
    /// Recorta un campo del formulario y lo deja en el largo que cabe; lo vacío
    /// queda en nada.
    /// </summary>
    public static string? Limpio(string? valor, int largo = LargoCampo)
    {
        var recortado = valor?.Trim();
        // "  hola  " becomes "hola", blank input becomes null, and a 250-character value is cut to
        // 200.
        return recortado is { Length: > 0 } ? recortado[..Math.Min(recortado.Length, largo)] : null;
    }

    /// <summary>Los campos fijos del registro, en su orden.</summary>
    public static readonly IReadOnlyList<string> Campos =
        ["nombre", "apellidos", "empresa", "cargo", "telefono", "ciudad", "pais", "web", "idioma"];
}
