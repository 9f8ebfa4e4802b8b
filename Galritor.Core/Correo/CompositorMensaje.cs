using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Galritor.Contratos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using MimeKit;

namespace Galritor.Core.Correo;

/// <summary>
/// Toma una peticion de correo y produce el mensaje concreto que recibira
/// cada destinatario: sustituye campos, normaliza el HTML, inserta el
/// preheader y el pie de baja, reescribe enlaces y arma el MIME final.
/// Esta clase no decide nada de negocio: solo transforma.
/// </summary>
public static partial class CompositorMensaje
{
    /// <summary>Generador que se anuncia en el HTML de los correos compuestos.</summary>
    public const string Generador = "Galritor";

    /// <summary>Web de Galritor enlazada en el pie opcional "Enviado con Galritor".</summary>
    public const string UrlPieGalritor = "https://www.producto.example";

    private const string Marca = "Galritor";

    public static CorreoCompuesto Componer(PeticionCorreo p, Remitente remitente,
        OpcionesSeguimiento seguimiento, DateTimeOffset ahora)
    {
        var correo = new CorreoCompuesto();
        var email = p.Destinatario.Email;
        var hoy = DateOnly.FromDateTime(ahora.LocalDateTime);

        var campos = Personalizacion.Campos(p.Destinatario, p.Idioma, hoy, p.NombreCampana);

        // Enlace de baja: URL firmada del servicio de seguimiento si existe; en otro caso, mailto.
        var urlBaja = seguimiento.Configurado
            ? TokensSeguimiento.UrlBaja(seguimiento.UrlBase, p.Token, p.Idioma)
            : MailtoBaja(remitente, email, p.Idioma);
        // Enlace al correo en el navegador. Solo tiene sentido si hay seguimiento: sin el no se puede
        // identificar el mensaje a quien llegue a la pagina. Requiere ademas la instalacion y el id del mensaje.
        var urlNavegador = seguimiento.Configurado && seguimiento.Instalacion.Length > 0 && p.IdMensaje > 0
            ? TokensSeguimiento.UrlVerEnNavegador(seguimiento.UrlBase, seguimiento.Instalacion, p.IdMensaje, p.Idioma)
            : "";

        // Set after Campos builds the dictionary, so these values override any fields with the
        // same names.
        campos["UrlBaja"] = urlBaja;
        campos["UrlVerEnNavegador"] = urlNavegador;
        campos["Remitente"] = remitente.NombreDe;
        correo.UrlBaja = urlBaja;

        var asunto = Personalizacion.Aplicar(p.Asunto, campos);
        // Trimmed after substitution, so an empty field at either end leaves no stray spaces in
        // the Subject header.
        asunto = Personalizacion.AplicarHeredados(asunto, email).Trim();
        correo.AsuntoFinal = asunto;

        // --- HTML ---
        var html = Personalizacion.Aplicar(p.CuerpoHtml, campos);
        html = Personalizacion.AplicarHeredados(html, email);
        html = NormalizarDocumento(html, asunto, p.Idioma);

        // This runs after NormalizarDocumento, so a head element normally exists. If there is no
        // closing head tag, the meta goes right after the opening one instead.
        if (!TieneGenerador().IsMatch(html))
            html = InsertarAlFinalDelHead(html, $"<meta name=\"generator\" content=\"{Generador}\">");

        var preheader = Personalizacion.Aplicar(p.Preheader, campos);
        if (string.IsNullOrWhiteSpace(preheader))
            preheader = HtmlATexto.Preheader(html, 120);
        html = InsertarPreheader(html, preheader);

        // This check runs before the footers, rewriting and pixel are added, so it sees only the
        // template's own unsubscribe link or text. The footer inserted here uses urlBaja verbatim
        // as its href. The later rewrite compares hrefs with urlBaja exactly, so it leaves this
        // link untracked.
        if (!ContieneBaja(html, urlBaja))
        {
            html = InsertarPieDeBaja(html, urlBaja, email, remitente, p.Idioma);
            correo.Avisos.Add("Aviso.PieDeBajaAnadido");
        }

        if (p.PieGalritor)
            html = InsertarPieGalritor(html, p.Idioma);

        if (seguimiento.Configurado && p.TrackearClics)
            html = ReescribirEnlaces(html, p.Token, seguimiento, urlBaja);

        if (seguimiento.Configurado && p.TrackearAperturas)
            html = InsertarPixel(html, TokensSeguimiento.UrlPixel(seguimiento.UrlBase, p.Token));

        correo.HtmlFinal = html;

        // --- Texto ---
        var texto = Personalizacion.Aplicar(string.IsNullOrWhiteSpace(p.CuerpoTexto)
            ? HtmlATexto.Convertir(p.CuerpoHtml) : p.CuerpoTexto, campos);
        // The text body starts from the template's CuerpoHtml, not the composed html. It therefore
        // never contains the preheader, the HTML footers, rewritten links or the pixel.
        texto = Personalizacion.AplicarHeredados(texto, email);
        if (!texto.Contains(urlBaja, StringComparison.OrdinalIgnoreCase))
        {
            texto += Environment.NewLine + Environment.NewLine + "----------------------------------------"
                   + Environment.NewLine + TextosCore.En(p.Idioma, "Pie.RecibesTexto", email)
                   + Environment.NewLine + TextosCore.En(p.Idioma, "Pie.ParaNoRecibir", urlBaja);
        }
        if (p.PieGalritor)
            texto += Environment.NewLine + Environment.NewLine
                  + TextosCore.En(p.Idioma, "Pie.EnviadoConGalritor", Marca) + ": " + UrlPieGalritor;
        correo.TextoFinal = texto;

        // --- Mensaje MIME ---
        var mensaje = new MimeMessage();
        mensaje.From.Add(new MailboxAddress(remitente.NombreDe, remitente.EmailDe));
        // MailboxAddress.Parse throws on an address MimeKit cannot parse. Composition then fails
        // for this recipient.
        mensaje.To.Add(MailboxAddress.Parse(email));
        if (!string.IsNullOrWhiteSpace(remitente.EmailResponder))
            mensaje.ReplyTo.Add(MailboxAddress.Parse(remitente.EmailResponder));
        mensaje.Subject = asunto;
        mensaje.Date = ahora;

        // 32 hex digits from a new Guid, a dot, a 14-digit UTC timestamp, then "@" and the
        // sender's domain. It is stored on the result so callers can correlate the sent message.
        correo.MessageId = $"{Guid.NewGuid():N}.{ahora.UtcDateTime:yyyyMMddHHmmss}@{remitente.Dominio}";
        mensaje.MessageId = correo.MessageId;

        // With both bodies set, BodyBuilder produces a multipart/alternative with text and HTML
        // parts.
        mensaje.Body = new BodyBuilder { HtmlBody = html, TextBody = texto }.ToMessageBody();
        AnadirCabeceras(mensaje, remitente, p, urlBaja);

        correo.Mensaje = mensaje;
        return correo;
    }

    private static string MailtoBaja(Remitente remitente, string email, string idioma)
    {
        // Without a dedicated unsubscribe address, requests go to the From address.
        var destino = string.IsNullOrWhiteSpace(remitente.EmailBajas) ? remitente.EmailDe : remitente.EmailBajas;
        // Subject is the translated unsubscribe text, " - ", then the recipient address, each
        // percent-encoded.
        return $"mailto:{destino}?subject={Uri.EscapeDataString(TextosCore.En(idioma, "Pie.AsuntoBaja"))}%20-%20{Uri.EscapeDataString(email)}";
    }

    private static void AnadirCabeceras(MimeMessage mensaje, Remitente remitente, PeticionCorreo p, string urlBaja)
    {
        var mailtoBaja = MailtoBaja(remitente, p.Destinatario.Email, p.Idioma);

        // urlBaja starts with "http" only when it came from the tracking service. The mailto form
        // never gets the One-Click header.
        if (urlBaja.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // Con URL firmada, Gmail y Yahoo ofrecen un boton de baja nativo en su interfaz,
            // que EXIGE RFC 8058: One-Click en POST.
            mensaje.Headers.Add("List-Unsubscribe", $"<{urlBaja}>, <{mailtoBaja}>");
            mensaje.Headers.Add("List-Unsubscribe-Post", "List-Unsubscribe=One-Click");
        }
        else
        {
            mensaje.Headers.Add("List-Unsubscribe", $"<{mailtoBaja}>");
        }

        // The campaign name is slugged for both the label and the id. For example, "Mi Campaña 2"
        // becomes "mi-campa-a-2".
        mensaje.Headers.Add("List-Id", $"{Sanear(p.NombreCampana)} <{Sanear(p.NombreCampana)}.{remitente.Dominio}>");
        mensaje.Headers.Add("Precedence", "bulk");
        mensaje.Headers.Add("Auto-Submitted", "auto-generated");
        mensaje.Headers.Add("X-Mailer", Generador);
        // The header is added only when a token exists.
        if (p.Token.Length > 0)
            mensaje.Headers.Add("X-Entity-Ref-ID", p.Token);
    }

    private static string Sanear(string? texto)
    {
        // Runs of characters outside ASCII letters and digits collapse to one hyphen. Edge hyphens
        // are trimmed. A name with nothing left becomes "campana".
        var limpio = NoAlfanumerico().Replace(texto ?? "", "-").Trim('-').ToLowerInvariant();
        return limpio == "" ? "campana" : limpio;
    }

    // ------------------------------------------------------------------
    // Normalizacion e inyecciones
    // ------------------------------------------------------------------

    /// <summary>
    /// Garantiza que el HTML es un documento completo. Si la plantilla es un
    /// fragmento, lo envuelve. Si ya es un documento, añade solo lo que falte
    /// (doctype, charset, viewport, title, lang) sin tocar nada mas.
    /// </summary>
    public static string NormalizarDocumento(string? html, string titulo, string idioma = "es")
    {
        html ??= "";

        if (!TieneHtml().IsMatch(html))
        {
            // A fragment returns early, fully wrapped. The later doctype, charset and lang checks
            // only apply to templates that already contain an html tag.
            return "<!DOCTYPE html>\n" +
                   $"<html lang=\"{idioma}\">\n" +
                   "<head>\n" +
                   "<meta charset=\"UTF-8\">\n" +
                   "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
                   $"<title>{Escapar(titulo)}</title>\n" +
                   "</head>\n" +
                   "<body style=\"margin:0;padding:0;\">\n" +
                   html + "\n" +
                   "</body>\n" +
                   "</html>";
        }

        // Each missing tag is inserted right after the opening head tag, so later insertions end
        // up before earlier ones. When charset, viewport and title are all missing, the head reads
        // title, viewport, charset.
        if (!TieneDoctype().IsMatch(html))
            html = "<!DOCTYPE html>\n" + html;

        if (!TieneCharset().IsMatch(html))
            html = InsertarEnHead(html, "<meta charset=\"UTF-8\">");

        if (!TieneViewport().IsMatch(html))
            html = InsertarEnHead(html, "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");

        if (!TieneTitle().IsMatch(html))
            html = InsertarEnHead(html, $"<title>{Escapar(titulo)}</title>");

        // Only the "<html" token is replaced, so existing attributes remain. For example, <html
        // class="x"> becomes <html lang="es" class="x">.
        if (!TieneLang().IsMatch(html))
            html = AbreHtml().Replace(html, $"<html lang=\"{idioma}\"");

        return html;
    }

    private static string InsertarAlFinalDelHead(string html, string etiqueta)
    {
        var m = CierraHead().Match(html);
        return m.Success ? html.Insert(m.Index, etiqueta + "\n") : InsertarEnHead(html, etiqueta);
    }

    private static string InsertarEnHead(string html, string etiqueta)
    {
        var m = AbreHead().Match(html);
        // Fallbacks: insert right after an opening head tag, otherwise create a head after the
        // opening html tag, otherwise prepend the tag to the whole string.
        if (m.Success) return html.Insert(m.Index + m.Length, "\n" + etiqueta);

        m = EtiquetaHtml().Match(html);
        if (m.Success) return html.Insert(m.Index + m.Length, "\n<head>" + etiqueta + "</head>");

        return etiqueta + "\n" + html;
    }

    /// <summary>
    /// Inserta el preheader justo al principio del body con la tecnica
    /// robusta: el texto, un padding de relleno para que los clientes no
    /// cojan texto del cuerpo, y cero ancho de espacios visibles.
    /// </summary>
    public static string InsertarPreheader(string html, string? preheader)
    {
        if (string.IsNullOrWhiteSpace(preheader)) return html;
        // Keeps the insertion idempotent. A template, or an earlier pass, that already has a
        // preheader block is left as it is.
        if (html.Contains("class=\"preheader\"", StringComparison.OrdinalIgnoreCase)) return html;

        // 60 repetitions of three entities, 180 in all. They fill the inbox preview after the
        // preheader text.
        var relleno = string.Concat(Enumerable.Repeat("&#847;&zwnj;&nbsp;", 60));
        var bloque = "\n<div class=\"preheader\" style=\"display:none;max-height:0;overflow:hidden;" +
                     "mso-hide:all;font-size:1px;line-height:1px;color:#ffffff;opacity:0;\">" +
                     Escapar(preheader) + relleno + "</div>\n";

        var m = AbreBody().Match(html);
        // With no body tag, the block is put before everything, including any doctype.
        return m.Success ? html.Insert(m.Index + m.Length, bloque) : bloque + html;
    }

    /// <summary>
    /// Inserta el pixel de seguimiento justo antes del cierre del body.
    /// </summary>
    public static string InsertarPixel(string html, string urlPixel)
    {
        var etiqueta = "\n<img src=\"" + urlPixel + "\" width=\"1\" height=\"1\" border=\"0\" " +
                       "alt=\"\" style=\"display:block;width:1px;height:1px;border:0;outline:none;\" />\n";
        var m = CierraBody().Match(html);
        // Inserted before the first closing body tag, or appended when there is none.
        return m.Success ? html.Insert(m.Index, etiqueta) : html + etiqueta;
    }

    public static bool ContieneBaja(string html, string urlBaja)
    {
        return html.Contains(urlBaja, StringComparison.OrdinalIgnoreCase) || TextoDeBaja().IsMatch(html);
    }

    private static string InsertarPieDeBaja(string html, string urlBaja, string email, Remitente remitente, string idioma)
    {
        // Se inserta solo si la plantilla no trae ya su propio enlace de baja. En otro caso, ¡segundo enlace!
        var bloque = "\n<div style=\"margin-top:24px;padding-top:12px;border-top:1px solid #dddddd;" +
                     "font-family:Arial,Helvetica,sans-serif;font-size:11px;line-height:16px;color:#888888;" +
                     $"text-align:center;\">" + TextosCore.En(idioma, "Pie.RecibesAutomatico", Escapar(email), Escapar(remitente.NombreDe)) +
                     $"<br /><a href=\"{urlBaja}\" style=\"color:#888888;\">" + Escapar(TextosCore.En(idioma, "Pie.NoQuieroRecibir")) + "</a>" +
                     "</div>\n";

        var m = CierraBody().Match(html);
        return m.Success ? html.Insert(m.Index, bloque) : html + bloque;
    }

    private static string InsertarPieGalritor(string html, string idioma)
    {
        const string enlace = "<a href=\"" + UrlPieGalritor + "\" style=\"color:#9aa0a6;text-decoration:underline;\">" + Marca + "</a>";
        var bloque = "\n<div style=\"margin:12px 0 18px 0;font-family:Arial,Helvetica,sans-serif;font-size:11px;" +
                     "line-height:16px;color:#9aa0a6;text-align:center;\">" +
                     string.Format(CultureInfo.InvariantCulture,
                         Escapar(TextosCore.En(idioma, "Pie.EnviadoConGalritor")), enlace) + "</div>\n";

        var m = CierraBody().Match(html);
        return m.Success ? html.Insert(m.Index, bloque) : html + bloque;
    }

    /// <summary>
    /// Reescribe los href para pasar por el servicio de seguimiento.
    /// Se saltan: el propio enlace de baja, mailto:, los anclas internas y
    /// cualquier URL que ya sea del dominio de seguimiento.
    /// </summary>
    public static string ReescribirEnlaces(string html, string token, OpcionesSeguimiento seguimiento, string urlBaja)
    {
        // Los enlaces que el usuario ha escrito como direccion visible de texto no se reescriben.
        var intactos = Ancla().Matches(html)
            .Where(a => MuestraUnaDireccion(a.Groups["texto"].Value))
            .Select(a => (Ini: a.Index, Fin: a.Index + a.Length))
            .ToList();

        // The protected anchor ranges were taken from the same input string that Replace scans.
        // Match indices in both refer to the same positions, so the comparison stays valid while
        // replacements are built.
        return Href().Replace(html, m =>
        {
            var comillas = m.Groups[1].Value;
            var destino = m.Groups[2].Value.Trim();

            // Only absolute http and https targets are tracked. Relative paths, mailto, tel and
            // "#" anchors are returned unchanged.
            if (!destino.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !destino.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return m.Value;

            if (destino.StartsWith(seguimiento.UrlBase, StringComparison.OrdinalIgnoreCase))
                return m.Value;

            if (destino.Equals(urlBaja, StringComparison.OrdinalIgnoreCase))
                return m.Value;

            if (destino.Equals(UrlPieGalritor, StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // Strict bounds are used because an href always starts after the "<a" at the anchor's
            // own index. An href inside an anchor whose visible text is an address keeps its
            // original target.
            if (intactos.Exists(a => m.Index > a.Ini && m.Index < a.Fin))
                return m.Value;

            // The href value is entity-decoded first, so "a=1&amp;b=2" is signed as "a=1&b=2", the
            // URL the browser would actually open.
            var firmado = TokensSeguimiento.UrlClic(seguimiento.UrlBase, token, WebUtility.HtmlDecode(destino), seguimiento.ClaveFirma);
            return "href=" + comillas + firmado + comillas;
        });
    }

    /// <summary>
    /// Dice si el texto visible de un enlace parece una direccion, en cuyo caso el enlace queda intacto.
    /// </summary>
    public static bool MuestraUnaDireccion(string textoHtml)
    {
        var texto = WebUtility.HtmlDecode(Etiqueta().Replace(textoHtml, "")).Trim();
        return Direccion().IsMatch(texto);
    }

    private static string Escapar(string? texto)
    {
        return WebUtility.HtmlEncode(texto ?? "");
    }

    /// <summary>
    /// Genera el HTML de vista previa con un contacto de ejemplo: aplica los
    /// campos personalizados, normaliza el documento y añade el preheader.
    /// Los enlaces de baja y de ver en el navegador apuntan a direcciones de ejemplo.
    /// </summary>
    public static string VistaPrevia(string? html, string? preheader, string asunto,
        string idioma, DateOnly hoy)
    {
        var campos = Personalizacion.Campos(Ejemplo(idioma), idioma, hoy, TextosCore.En(idioma, "Ejemplo.Campana"));
        campos["UrlBaja"] = "https://ejemplo/baja";
        campos["UrlVerEnNavegador"] = "https://ejemplo/ver";
        campos["Remitente"] = TextosCore.En(idioma, "Ejemplo.Remitente");

        var todoHtml = Personalizacion.Aplicar(html, campos);
        todoHtml = Personalizacion.AplicarHeredados(todoHtml, campos["Email"]);
        todoHtml = NormalizarDocumento(todoHtml, asunto, idioma);

        var pre = Personalizacion.Aplicar(preheader, campos);
        if (string.IsNullOrWhiteSpace(pre)) pre = HtmlATexto.Preheader(todoHtml, 120);

        return CompositorMensaje.InsertarPreheader(todoHtml, pre);
    }

    /// <summary>
    /// Plantilla sin destinatario concreto: los campos de la campaña se resuelven
    /// y los de contacto se aplican con un destinatario vacio.
    /// </summary>
    public static string VersionGenerica(string html, string? preheader, string asunto,
        string idioma, DateOnly hoy, string nombreCampana, string remitente)
    {
        // An empty recipient makes contact fields resolve as empty while campaign fields still
        // resolve.
        var campos = Personalizacion.Campos(new DatosDestinatario(""), idioma, hoy, nombreCampana);
        campos["UrlBaja"] = "";
        campos["UrlVerEnNavegador"] = "";
        campos["Remitente"] = remitente;

        var todoHtml = Personalizacion.AplicarHeredados(Personalizacion.Aplicar(html, campos), "");
        todoHtml = NormalizarDocumento(todoHtml, Personalizacion.Aplicar(asunto, campos), idioma);

        var pre = Personalizacion.Aplicar(preheader, campos);
        if (string.IsNullOrWhiteSpace(pre)) pre = HtmlATexto.Preheader(todoHtml, 120);

        return InsertarPreheader(todoHtml, pre);
    }

    /// <summary>
    /// Contacto ficticio para la vista previa.
    /// </summary>
    public static DatosDestinatario Ejemplo(string idioma) => new(TextosCore.En(idioma, "Ejemplo.Email"))
    {
        Nombre = TextosCore.En(idioma, "Ejemplo.Nombre"),
        Empresa = TextosCore.En(idioma, "Ejemplo.Empresa"),
    };

    /// <summary>Vuelca el MIME a un string crudo. Sirve para la vista previa en crudo del dialogo.</summary>
    public static string VolcadoMime(MimeMessage mensaje)
    {
        using var memoria = new MemoryStream();
        mensaje.WriteTo(memoria);
        // The MIME output is decoded as UTF-8 for display.
        return Encoding.UTF8.GetString(memoria.ToArray());
    }

    [GeneratedRegex("[^A-Za-z0-9]+")] private static partial Regex NoAlfanumerico();
    [GeneratedRegex(@"<html", RegexOptions.IgnoreCase)] private static partial Regex TieneHtml();
    [GeneratedRegex(@"<!DOCTYPE", RegexOptions.IgnoreCase)] private static partial Regex TieneDoctype();
    [GeneratedRegex(@"<meta[^>]+charset", RegexOptions.IgnoreCase)] private static partial Regex TieneCharset();
    [GeneratedRegex(@"<meta[^>]+viewport", RegexOptions.IgnoreCase)] private static partial Regex TieneViewport();
    [GeneratedRegex(@"<title>", RegexOptions.IgnoreCase)] private static partial Regex TieneTitle();
    [GeneratedRegex(@"<html[^>]+lang=", RegexOptions.IgnoreCase)] private static partial Regex TieneLang();
    [GeneratedRegex(@"<html\b", RegexOptions.IgnoreCase)] private static partial Regex AbreHtml();
    [GeneratedRegex(@"<head[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex AbreHead();
    [GeneratedRegex(@"<html[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex EtiquetaHtml();
    [GeneratedRegex(@"<body[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex AbreBody();
    [GeneratedRegex(@"</body>", RegexOptions.IgnoreCase)] private static partial Regex CierraBody();
    [GeneratedRegex(@"href\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase)] private static partial Regex Href();
    [GeneratedRegex(@"</head\s*>", RegexOptions.IgnoreCase)] private static partial Regex CierraHead();
    [GeneratedRegex(@"<meta[^>]+name\s*=\s*[""']?generator", RegexOptions.IgnoreCase)] private static partial Regex TieneGenerador();
    [GeneratedRegex(@"<a\b[^>]*>(?<texto>.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex Ancla();
    [GeneratedRegex("<[^>]*>")] private static partial Regex Etiqueta();
    /// <summary>
    /// Optional scheme, one or more dotted labels, a TLD of at least two letters, optional port,
    /// and an optional path starting with "/", "?" or "#". Whitespace anywhere fails the match.
    /// </summary>
    [GeneratedRegex(@"^(https?://)?([a-z0-9-]+\.)+[a-z]{2,}(:\d+)?([/?#]\S*)?$", RegexOptions.IgnoreCase)] private static partial Regex Direccion();

    // Detecta textos de baja, dejando margen para las variantes conocidas en español, ingles, frances, italiano y aleman.
    [GeneratedRegex(@"(dar(se|te)\s+de\s+baja|cancelar\s+(la\s+)?suscripci|no\s+quiero\s+recibir|unsubscribe|baja%20|subject=Baja" +
        @"|opt[\s-]?out|d[ée]sinscri|d[ée]sabonn|ne\s+plus\s+recevoir|disiscri|(cancella(ti|re)|annulla(re)?)\s+(l.)?iscrizione|non\s+ricevere\s+pi" +
        @"|abmelden|abbestellen|austragen|keine\s+weiteren)", RegexOptions.IgnoreCase)]
    private static partial Regex TextoDeBaja();
}
