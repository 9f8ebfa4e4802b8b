namespace Galritor.Datos.Modelo;

// Modo de cifrado de la conexión SMTP. Configuración por cuenta:
// cada cuenta manda sus mensajes desde un dominio y su propio servidor,
// así que el cifrado es por cuenta también.
public enum SeguridadConexion : byte
{
    Ninguna = 0,        // Auto (comportamiento antiguo): STARTTLS si el servidor lo anuncia, si no va en claro
    StartTls = 1,       // exigir STARTTLS: falla si no se negocia el cifrado
    SslImplicito = 2    // SMTPS: TLS desde el primer byte (puerto 465)
}
