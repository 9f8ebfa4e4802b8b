using System.Text.RegularExpressions;

using MimeKit;

namespace Galritor.Core.Rebotes;

/// <summary>
/// Reconocimiento de informes de entrega, que es un DSN (RFC 3464) cuando el servidor
/// lo ha hecho bien y prosa con un código SMTP cuando no.
/// </summary>
/// <remarks>
/// <para>
/// Va primero por la parte del DSN y, si no la hay, por el texto del mensaje, que es
/// lo único que traen los informes sin estructura.
/// </para>
/// <para>
/// La clasificación mira antes el texto que el código, porque un mismo código genérico
/// describe casos distintos: «does not exist» es un inexistente, «over quota» un buzón
/// lleno y «access denied» un rechazo.
/// </para>
/// </remarks>
public static partial class InterpretadorRebotes
{
    /// <param name="fueEnviadaA">
    /// Confirma que una dirección sí recibió mensajes nuestros: entre las direcciones del
    /// texto de un informe sin estructura solo se toma una que la cumpla.
    /// </param>
    /// <param name="dominiosPropios">
    /// Los dominios propios, cuyas direcciones nunca se toman como la rechazada.
    /// </param>
    public static Rebote? Interpretar(
        MimeMessage mensaje,
        Func<string, bool> fueEnviadaA,
        IEnumerable<string>? dominiosPropios = null)
    {
        var rebote = new Rebote
        {
            Fecha = mensaje.Date.UtcDateTime,
            Asunto = mensaje.Subject ?? "",
            Remitente = mensaje.From.Mailboxes.FirstOrDefault()?.Address ?? "",
        };

        if (mensaje.Body is MultipartReport informe)
        {
            var ndr = informe.OfType<MessageDeliveryStatus>().FirstOrDefault();
            var accionElegida = "";
            if (ndr is not null)
            {
                foreach (var grupo in ndr.StatusGroups)
                {
                    var accion = grupo["Action"] ?? "";
                    var destino = grupo["Final-Recipient"] ?? grupo["Original-Recipient"] ?? "";

                    var codigo = grupo["Status"] ?? "";
                    var diagnostico = grupo["Diagnostic-Code"] ?? "";
                    if (destino.Length == 0) continue;

                    // Solo cuentan los grupos fallidos o retrasados; sin acción se toman también.
                    if (accion.Length > 0
                        && !accion.Contains("failed", StringComparison.OrdinalIgnoreCase)
                        && !accion.Contains("delayed", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var direccion = PatronEmail().Match(destino);
                    if (!direccion.Success) continue;

                    rebote.Email = direccion.Value;
                    rebote.Codigo = codigo;
                    rebote.Diagnostico = Recortar(diagnostico, 400);
                    rebote.Tipo = Clasificar(codigo, diagnostico, accion);
                    accionElegida = accion;
                    break;
                }
            }

            // Sin Diagnostic-Code el motivo se busca en el cuerpo de texto del informe.
            if (rebote.Email.Length > 0 && rebote.Diagnostico.Length == 0)
            {
                var motivo = MotivoEnElCuerpo(mensaje.TextBody ?? "");
                if (motivo.Length > 0)
                {
                    rebote.Diagnostico = Recortar(motivo, 400);
                    rebote.Tipo = Clasificar(rebote.Codigo, motivo, accionElegida);
                }
            }

            rebote.MessageIdOriginal = MessageIdOriginal(informe);

            // En un informe con DSN de verdad ya está todo: caer al genérico aquí es
            // cambiar un dato preciso por una suposición.
            if (rebote.Email.Length > 0) return rebote;
        }

        bool pareceInforme =
            AsuntoRebote().IsMatch(rebote.Asunto)
            || rebote.Remitente.Contains("mailer-daemon", StringComparison.OrdinalIgnoreCase)
            || rebote.Remitente.Contains("postmaster", StringComparison.OrdinalIgnoreCase);

        if (!pareceInforme) return null;

        var cuerpo = (mensaje.TextBody ?? "") + "\n" + (mensaje.HtmlBody ?? "");
        if (cuerpo.Trim().Length == 0) return null;

        var codigoEnTexto = PatronCodigo().Match(cuerpo);
        rebote.Codigo = codigoEnTexto.Success ? codigoEnTexto.Value.Trim() : "";
        rebote.Diagnostico = Recortar(PrimeraLineaUtil(cuerpo), 400);
        rebote.Tipo = Clasificar(rebote.Codigo, cuerpo, "");

        var propios = (dominiosPropios ?? []).Select(d => d.ToLowerInvariant()).ToList();
        foreach (Match dir in PatronEmail().Matches(cuerpo))
        {
            var candidata = dir.Value.ToLowerInvariant();

            if (propios.Any(d => candidata.EndsWith("@" + d, StringComparison.Ordinal)
                              || candidata.EndsWith("." + d, StringComparison.Ordinal))) continue;

            if (!fueEnviadaA(candidata)) continue;

            rebote.Email = candidata;
            break;
        }

        return rebote.Email.Length > 0 ? rebote : null;
    }

    /// <summary>
    /// Busca el motivo del rechazo en el <i>cuerpo de texto</i> del informe, cuando el DSN
    /// no trae <c>Diagnostic-Code</c>.
    /// </summary>
    private static string MotivoEnElCuerpo(string cuerpo)
    {
        if (cuerpo.Length == 0) return "";

        foreach (var patron in new[] { MotivoSmtp(), MotivoFailed(), MotivoCodigo() })
        {
            var m = patron.Match(cuerpo);
            if (m.Success) return m.Value;
        }
        return "";
    }

    /// <summary>
    /// Los problemas de configuración reconocibles en el diagnóstico, como identificador
    /// y sin el texto.
    /// </summary>
    public static IEnumerable<AvisoRebote> AvisosDeConfiguracion(Rebote rebote)
    {
        var t = (rebote.Diagnostico ?? "").ToLowerInvariant();

        if (Contiene(t, "ptr record", "reverse dns", "no rdns", "does not have a ptr"))
            yield return AvisoRebote.Ptr;

        if (Contiene(t, "received-spf: fail", "spf check failed", "spf fail", "is not allowed to send mail", "sender policy framework"))
            yield return AvisoRebote.Spf;

        if (Contiene(t, "dkim"))
            yield return AvisoRebote.Dkim;

        if (Contiene(t,
            "blacklisted domain", "blacklisted in", "is blacklisted", "spamhaus", "dnsbl", "zen.", "barracuda", "sorbs", "uceprotect",
            "poor reputation", "ip reputation", "bad reputation", "recipient's blacklist", "banned sending ip"))
            yield return AvisoRebote.ListaNegra;
    }

    /// <summary>
    /// El Message-Id del envío original, tomado del adjunto <c>message/rfc822</c> o de
    /// las cabeceras <c>text/rfc822-headers</c> del informe. Sin él el rebote no se ata
    /// a su envío.
    /// </summary>
    private static string MessageIdOriginal(MultipartReport informe)
    {
        foreach (var parte in informe)
        {
            if (parte is MessagePart { Message.MessageId: { Length: > 0 } id }) return id;

            if (parte is TextRfc822Headers cabeceras)
            {
                var idCabecera = cabeceras.Headers["Message-Id"];
                if (!string.IsNullOrEmpty(idCabecera)) return idCabecera.Trim('<', '>', ' ');
            }
        }
        return "";
    }

    /// <summary>
    /// El tipo del rebote a partir del código y del texto del informe.
    /// </summary>
    public static TipoRebote Clasificar(string codigo, string texto, string accion)
    {
        // Un «Delayed» es un rebote temporal sin más.
        if (accion.Contains("delayed", StringComparison.OrdinalIgnoreCase)) return TipoRebote.Temporal;

        var s = Espacios().Replace(texto ?? "", " ").ToLowerInvariant();

        if (codigo.Length == 0 || codigo is "5.0.0" or "4.0.0")
        {
            // Del texto, que es donde están la mayoría de los NDR mal hechos.
            var enTexto = CodigoEnTexto().Match(s);
            if (enTexto.Success) codigo = enTexto.Groups[1].Value;
        }

        // Buzón lleno, por el texto o por el código.
        if (Contiene(s,
            "mailbox is full", "mailbox full", "over quota", "quotaexceeded", "storage shutoff", "buzón lleno", "buzon lleno",
            "insufficient storage", "mailbox is over", "quota exceeded", "boîte pleine", "boite pleine", "casella piena",
            "postfach voll", "quota dépassé")
            || codigo is "5.2.2" or "4.2.2")
            return TipoRebote.BuzonLleno;

        if (Contiene(s, "hop count exceeded", "mail loop", "forwarding loop", "too many hops", "routing loop", "loop detected")
            || codigo is "5.4.14" or "5.4.6")
            return TipoRebote.BucleDeCorreo;

        if (Contiene(s,
            "host or domain name not found", "name service error", "domain not found", "unrouteable address", "unroutable address",
            "no route to host", "domain does not exist", "dominio no existe"))
            return TipoRebote.DominioSinCorreo;

        if (Contiene(s,
            "connection timed out", "connection refused", "network is unreachable", "host is down", "lost connection",
            "connection reset", "could not connect", "no se pudo conectar"))
            return TipoRebote.ServidorNoResponde;

        // Destinatario rechazado sin rastro de política: inexistente, salvo con un 4.x.
        if (Contiene(s, "recipient address rejected", "recipient rejected", "recipient not found", "address rejected", "disabled recipient")
            && !Contiene(s, "spam", "blacklist", "reputation", "banned", "i=ip", "sender"))
            return codigo.StartsWith('4') ? TipoRebote.ServidorNoResponde : TipoRebote.BuzonInexistente;

        if (Contiene(s, "relay access denied", "unable to relay", "relaying denied"))
            return codigo.StartsWith('4') ? TipoRebote.ServidorNoResponde : TipoRebote.BuzonInexistente;

        // Las razones de política ganan a las de inexistente que vienen detrás.
        if (Contiene(s,
            "access denied", "blocked", "blacklist", "black list", "spam", "reputation", "policy", "not authorized",
            "banned", "rate limit", "i=ip", "denied by", "rejected due to", "sender verify", "external forwarding",
            "command rejected"))
            return TipoRebote.RechazoDelServidor;

        if (Contiene(s,
            "user unknown", "unknown user", "no such user", "no such recipient", "no such person",
            "no such address", "does not exist", "recipnotfound", "recipientnotfound", "not found by smtp address lookup",
            "address unknown", "unknown address", "invalid recipient", "no mailbox", "mailbox not found",
            "mailbox disabled", "mailbox is disabled", "mailbox unavailable", "mailbox inactive",
            "account disabled", "account has been disabled", "account is disabled", "user disabled", "no longer in use", "mailbox not available",
            "s2017062302", "usuario desconocido", "no existe", "dirección no válida", "mail action aborted",
            "invalid address", "no hay tal usuario", "no such mailbox", "address does not exist", "cuenta no existe",
            "doesn't have a", "utilisateur inconnu", "destinataire inconnu", "destinataire invalide", "utente sconosciuto",
            "utente inesistente", "indirizzo inesistente", "benutzer unbekannt", "unbekannter empfänger",
            "empfänger unbekannt", "existiert nicht"))
            return TipoRebote.BuzonInexistente;

        if (Codigo51().IsMatch(codigo) && codigo != "5.1.8")
            return TipoRebote.BuzonInexistente;

        if (codigo is "5.4.4" or "5.2.1") return TipoRebote.BuzonInexistente;

        // 5.7.x sin más: un rechazo de seguridad del servidor.
        if (codigo.StartsWith("5.7.", StringComparison.Ordinal)) return TipoRebote.RechazoDelServidor;

        // 4.x sin más: un fallo temporal.
        if (codigo.StartsWith('4')) return TipoRebote.Temporal;

        return TipoRebote.Indeterminado;
    }

    public static string DominioDe(string email)
    {
        var at = (email ?? "").LastIndexOf('@');
        return at < 0 ? "" : email![(at + 1)..].ToLowerInvariant();
    }

    private static bool Contiene(string texto, params string[] agujas)
        => agujas.Any(a => texto.Contains(a, StringComparison.Ordinal));

    /// <summary>
    /// La primera línea de más de 25 caracteres que no sea una cita.
    /// </summary>
    private static string PrimeraLineaUtil(string texto)
    {
        foreach (var linea in texto.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var t = linea.Trim();
            if (t.Length > 25 && !t.StartsWith('>')) return t;
        }
        return texto.Trim();
    }

    internal static string Recortar(string texto, int maximo)
    {
        texto = Espacios().Replace(texto ?? "", " ").Trim();
        return texto.Length <= maximo ? texto : texto[..maximo];
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex PatronEmail();

    [GeneratedRegex(@"\b([45]\.\d{1,3}\.\d{1,3})\b|\b([45]\d{2})\s")]
    private static partial Regex PatronCodigo();

    [GeneratedRegex(@"(undeliver|undelivered|returned mail|delivery status notification|failure notice|mail delivery fail|delivery has failed|no se ha podido entregar|no entregado|devuelto|mensaje no entregado|error de entrega)", RegexOptions.IgnoreCase)]
    private static partial Regex AsuntoRebote();

    [GeneratedRegex(@"(?:SMTP|LMTP) error[^\r\n]{0,300}", RegexOptions.IgnoreCase)]
    private static partial Regex MotivoSmtp();

    [GeneratedRegex(@"failed:\s*(?:.|\r|\n){0,300}", RegexOptions.IgnoreCase)]
    private static partial Regex MotivoFailed();

    [GeneratedRegex(@"\b[45]\d{2}[ \-][^\r\n]{0,200}", RegexOptions.IgnoreCase)]
    private static partial Regex MotivoCodigo();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Espacios();

    [GeneratedRegex(@"([45]\.\d{1,3}\.\d{1,3})")]
    private static partial Regex CodigoEnTexto();

    [GeneratedRegex(@"^5\.1\.[0-9]+$")]
    private static partial Regex Codigo51();
}
