/*
 * Looks up a domain's mail servers in the Thunderbird autoconfiguration database with a GET
 * request to the base URL plus the lowercased, escaped domain. The XML reply is parsed into an
 * SMTP server, an optional IMAP server, a display name and whether the username is only the local
 * part. Network errors, timeouts, non-success statuses, malformed XML and documents without a
 * usable SMTP server all yield null.
 */
using System.Xml.Linq;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>
/// Consulta la base de autoconfiguración de Thunderbird (autoconfig.thunderbird.net) para
/// obtener los servidores de correo de un dominio.
/// </summary>
public sealed class AutoconfiguracionThunderbird : IAutoconfiguracionCorreo
{
    public const string Base = "https://autoconfig.thunderbird.net/v1.1/";

    private readonly HttpClient http;

    public AutoconfiguracionThunderbird(HttpClient http)
    {
        this.http = http;
    }

    public async Task<(ServidorCorreo Smtp, ServidorCorreo? Imap, string Nombre, bool SoloParteLocal)?>
        BuscarAsync(string dominio, CancellationToken ct)
    {
        try
        {
            using var respuesta =
                await http.GetAsync(Base + Uri.EscapeDataString(dominio.ToLowerInvariant()), ct);
            // Any non-success status, such as an unknown domain, is treated as no result rather
            // than an error.
            return respuesta.IsSuccessStatusCode
                ? Leer(await respuesta.Content.ReadAsStringAsync(ct))
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Xml.XmlException)
        {
            // Caller cancellation through ct also ends up here, as a TaskCanceledException, and
            // returns null instead of propagating.
            return null;
        }
    }

    /// <summary>Interpreta el documento de Thunderbird. Público para poder probarlo sin red.</summary>
    public static (ServidorCorreo Smtp, ServidorCorreo? Imap, string Nombre, bool SoloParteLocal)?
        Leer(string xml)
    {
        var provider = XDocument.Parse(xml).Root?.Element("emailProvider");
        if (provider == null)
        {
            return null;
        }

        // Only the first outgoing server of type smtp is used. Without one, the whole result is
        // null.
        var smtp = provider.Elements("outgoingServer")
            .FirstOrDefault(e => (string?)e.Attribute("type") == "smtp");
        if (smtp == null)
        {
            return null;
        }

        // IMAP is optional, so a provider that lists only POP yields a null IMAP server.
        var imap = provider.Elements("incomingServer")
            .FirstOrDefault(e => (string?)e.Attribute("type") == "imap");

        var servidorSmtp = Servidor(smtp);
        if (servidorSmtp == null)
        {
            return null;
        }

        // A username template such as %EMAILLOCALPART% means login uses the part before '@'. A
        // missing username element gives false.
        var soloLocal = (string?)smtp.Element("username") is { } usuario &&
                        usuario.Contains("%EMAILLOCALPART%", StringComparison.Ordinal);
        return (servidorSmtp, imap == null ? null : Servidor(imap),
            (string?)provider.Element("displayName") ?? "", soloLocal);
    }

    private static ServidorCorreo? Servidor(XElement e)
    {
        var host = ((string?)e.Element("hostname"))?.Trim();
        // An empty hostname or a non-integer port gives null. For SMTP that voids the whole
        // result, while for IMAP it only drops the IMAP server.
        if (string.IsNullOrEmpty(host) ||
            !int.TryParse((string?)e.Element("port"), out var puerto))
        {
            return null;
        }

        // socketType is compared case-insensitively. Any other value, including "plain" or a
        // missing element, maps to Ninguna.
        var seguridad = ((string?)e.Element("socketType"))?.ToUpperInvariant() switch
        {
            "SSL" => SeguridadConexion.SslImplicito,
            "STARTTLS" => SeguridadConexion.StartTls,
            _ => SeguridadConexion.Ninguna
        };
        return new ServidorCorreo(host, puerto, seguridad);
    }
}
