using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>Datos de conexión IMAP autónoma de un remitente persistido.</summary>
/// <param name="OAuth2">
/// Si el buzón usa OAuth2/XOAUTH2. En ese caso la autenticación se
/// hace con un token Bearer (<c>Contrasena</c> viaja el token) en lugar de con clave.
/// </param>
public sealed record ConexionImap(
    string Servidor,
    int Puerto,
    SeguridadConexion Seguridad,
    string Usuario,
    string Contrasena,
    string Carpeta = "INBOX",
    bool OAuth2 = false)
{
    /// <summary>Deriva la conexión de un remitente persistido. Si IMAP no usa un usuario propio, reutiliza el usuario de envío.</summary>
    public static ConexionImap De(Remitente r, string contrasena)
        => new(r.ImapServidor ?? "", r.ImapPuerto, r.ImapSeguridad,
               r.ImapUsuario ?? r.Usuario ?? r.EmailDe, contrasena,
               string.IsNullOrWhiteSpace(r.ImapCarpeta) ? "INBOX" : r.ImapCarpeta,
               CredencialesBuzon.UsaOAuthEnImap(r));
}
