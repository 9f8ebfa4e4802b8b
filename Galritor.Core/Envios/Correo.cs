using MimeKit;

using Galritor.Core.Buzones;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core.Envios;

/// <summary>
/// El resultado de probar los parámetros de un buzón. No es una excepción —que la
/// prueba falle es un resultado esperado—, así que se devuelve, y el llamador decide
/// qué hacer con él.
/// </summary>
/// <param name="Fallo">Por qué ha fallado, clasificado.</param>
public sealed record PruebaConexion(
    bool Correcta,
    bool Cifrada,
    bool Autenticada,
    string? Error,
    FalloConexion Fallo = FalloConexion.Ninguno);

/// <summary>
/// Clasifica un fracaso según el tipo de excepción: sesión de Microsoft caducada,
/// cifrado, autenticación, conexión u otro.
/// </summary>
public static class Fallos
{
    public static FalloConexion De
        (Exception ex) => ex switch {
            SesionMicrosoftCaducadaException => FalloConexion.SesionMicrosoft,
            MailKit.Security.SslHandshakeException => FalloConexion.Cifrado,
            MailKit.Security.AuthenticationException => FalloConexion.Autenticacion,
            System.Net.Sockets.SocketException or TimeoutException or IOException
                => FalloConexion.Conexion,
            _ => FalloConexion.Otro
        };
}

/// <summary>
/// El envío por <c>MailKit</c>. Abre y cierra una conexión SMTP por cada correo.
/// </summary>
public sealed class EntregaMailKit : IEntregaCorreo
{
    public async Task EnviarAsync
        (Remitente remitente, string contrasena, MimeMessage mensaje, CancellationToken ct)
    {
        using var cliente = Cliente(remitente, 60_000);
        await cliente.ConnectAsync(remitente.Servidor, remitente.Puerto, Seguridad(remitente.Seguridad), ct);
        await AutenticarAsync(cliente, remitente, contrasena, ct);

        try {
            await cliente.SendAsync(mensaje, ct);
        }
        finally {
            try { await cliente.DisconnectAsync(true); }
            catch (Exception ex) when (ex is IOException or MailKit.Net.Smtp.SmtpProtocolException
                or OperationCanceledException)
            {
                // Un fallo al cerrar la conexión no cambia el resultado del envío.
            }
        }
    }

    /// <summary>El botón «Comprobar la conexión»: que el buzón responde y que sus datos valen, <i>sin enviar</i> nada.</summary>
    public async Task<PruebaConexion> ProbarAsync
        (Remitente remitente, string contrasena, CancellationToken ct)
    {
        try {
            using var cliente = Cliente(remitente, 30_000);
            await cliente.ConnectAsync(remitente.Servidor, remitente.Puerto, Seguridad(remitente.Seguridad), ct);

            var cifrada = cliente.IsSecure;
            await AutenticarAsync(cliente, remitente, contrasena, ct);
            var autenticada = cliente.IsAuthenticated;

            await cliente.DisconnectAsync(true, ct);
            return new PruebaConexion(true, cifrada, autenticada, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PruebaConexion(false, false, false, ex.Message, Fallos.De(ex));
        }
    }

    private static async Task AutenticarAsync
        (MailKit.Net.Smtp.SmtpClient cliente, Remitente remitente, string contrasena,
        CancellationToken ct)
    {
        if (remitente.Autenticacion == AutenticacionBuzon.Microsoft365)
        {
            await cliente.AuthenticateAsync(
                new MailKit.Security.SaslMechanismOAuth2(remitente.Usuario ?? remitente.EmailDe, contrasena),
                ct);
        }
        else if (!string.IsNullOrWhiteSpace(remitente.Usuario))
        {
            await cliente.AuthenticateAsync(remitente.Usuario, contrasena, ct);
        }
        // Sin usuario no se autentica.
    }

    private static MailKit.Net.Smtp.SmtpClient Cliente(Remitente remitente, int timeout)
        => new() { Timeout = timeout, LocalDomain = remitente.Dominio };

    public static MailKit.Security.SecureSocketOptions
        Seguridad(SeguridadConexion s) => s switch {
            SeguridadConexion.StartTls => MailKit.Security.SecureSocketOptions.StartTls,
            SeguridadConexion.SslImplicito => MailKit.Security.SecureSocketOptions.SslOnConnect,
            _ => MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable
        };
}
