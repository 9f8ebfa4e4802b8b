using Galritor.Core.Seguridad;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>
/// No hay sesión disponible de una cuenta de Microsoft con la que pedir un token.
/// </summary>
public sealed class SesionMicrosoftCaducadaException(string cuenta)
    : InvalidOperationException($"La sesión de {cuenta} ha caducado.")
{
    public string Cuenta { get; } = cuenta;
}

/// <summary>
/// Obtiene la credencial de un buzón para SMTP o IMAP: la contraseña guardada o, en las cuentas
/// de Microsoft, un token de acceso.
/// </summary>
public static class CredencialesBuzon
{
    /// <summary>Motivo de pausa reservado a la caducidad de la sesión de Microsoft.</summary>
    public const string MotivoPausaSesion = "sesion-microsoft";

    /// <summary>Las credenciales para hablar con el buzón por SMTP.</summary>
    public static async Task<string> SmtpAsync(Remitente r, IProtectorSecretos secretos,
        ITokensMicrosoft tokens, CancellationToken ct)
    {
        return r.Autenticacion == AutenticacionBuzon.Microsoft365
            ? await TokenAsync(r.Usuario ?? r.EmailDe, tokens, ct)
            : secretos.Desproteger(r.ContrasenaCifrada);
    }

    /// <summary>Las credenciales para hablar con el buzón por IMAP.</summary>
    public static async Task<string> ImapAsync(Remitente r, IProtectorSecretos secretos,
        ITokensMicrosoft tokens, CancellationToken ct)
    {
        return UsaOAuthEnImap(r)
            ? await TokenAsync(r.ImapUsuario ?? r.Usuario ?? r.EmailDe, tokens, ct)
            : secretos.Desproteger(r.ImapContrasenaCifrada);
    }

    /// <summary>
    /// Autenticación IMAP XOAUTH2 en las cuentas de Microsoft sin contraseña IMAP propia guardada.
    /// </summary>
    public static bool UsaOAuthEnImap(Remitente r)
    {
        return r.Autenticacion == AutenticacionBuzon.Microsoft365 &&
               string.IsNullOrEmpty(r.ImapContrasenaCifrada);
    }

    private static Task<string> TokenAsync(string cuenta, ITokensMicrosoft tokens,
        CancellationToken ct)
    {
        return tokens is { Disponible: true }
            ? tokens.TokenAsync(cuenta, ct)
            : throw new SesionMicrosoftCaducadaException(cuenta);
    }
}
