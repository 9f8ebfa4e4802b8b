/*
 * Scores an email's subject, HTML body and plain-text part for spam risk, as a report for whoever
 * schedules the send. Analizar turns null inputs into empty strings and measures the body first:
 * visible text via HtmlATexto, word, image and link counts, and UTF-8 size. It then runs the rule
 * checks in a fixed order. Each check that fires goes through Anadir and adds one Hallazgo with a
 * severity and points to the report. The score is the rounded sum of those points, and
 * InformeSpam.Veredicto maps it to Bien below 2, Revisar below GestorCampanas.PuntuacionSpamAlta,
 * and RiesgoAlto otherwise.
 */
using System.Text;
using System.Text.RegularExpressions;
using Galritor.Core.Campanas;
using Galritor.Textos;

namespace Galritor.Core.Correo;

/// <summary>Informe de riesgo de que un correo caiga en la carpeta de spam antes de programarlo.</summary>
public sealed class InformeSpam
{
    /// <summary>La puntuación final, de 0 (limpio) en adelante. Cuanto más alta, peor.</summary>
    public decimal Puntuacion { get; set; }

    /// <summary>Los datos del cuerpo que se han medido, útiles aunque ninguna regla haya saltado.</summary>
    public int TamanoBytes { get; set; }
    /// <summary>
    /// Space-separated tokens of the plain text rendered from the HTML, not of the separate text
    /// part.
    /// </summary>
    public int Palabras { get; set; }
    /// <summary>
    /// Every "&lt;img" opening in the HTML, whether or not it has an alt attribute.
    /// </summary>
    public int Imagenes { get; set; }
    public int Enlaces { get; set; }

    /// <summary>Cada regla cumplida, con su gravedad y el texto listo para mostrar.</summary>
    public List<Hallazgo> Hallazgos { get; } = new();

    /// <summary>El semáforo que resulta de la puntuación, de un vistazo.</summary>
    public Veredicto Veredicto => Puntuacion switch
    {
        < 2 => Veredicto.Bien,
        < GestorCampanas.PuntuacionSpamAlta => Veredicto.Revisar,
        _ => Veredicto.RiesgoAlto,
    };
}

/// <summary>
/// Puntúa un correo y enumera las sospechas de que acabe en spam.
///
/// No es un proceso automático. Calcula una sospecha, y la decisión la toma quien quiere mandar.
/// </summary>
public static partial class AnalizadorSpam
{
    /// <summary>Palabras y expresiones con las que un filtro suele levantar la mano, por idioma.</summary>
    private static readonly Dictionary<string, string[]> PalabrasGatillo = new()
    {
        ["es"] = new[] { "gratis", "100% gratis", "sin coste", "oferta limitada", "ultima oportunidad", "urgente",
            "actua ya", "date prisa", "no pierdas", "gana dinero", "ingresos extra", "haz clic aqui", "pulsa aqui",
            "click aqui", "compra ya", "solo hoy", "garantizado", "sin riesgo", "sin compromiso", "felicidades",
            "has ganado", "promocion especial", "descuento exclusivo", "esto no es spam", "oferta irrepetible",
            "dinero facil", "aumenta tus ventas", "multiplica", "increible", "milagro" },
        ["en"] = new[] { "free", "100% free", "no cost", "limited offer", "limited time", "last chance", "urgent",
            "act now", "hurry", "don't miss", "make money", "extra income", "click here", "buy now", "order now",
            "only today", "guaranteed", "risk free", "no obligation", "congratulations", "you have won", "you've won",
            "special promotion", "exclusive discount", "this is not spam", "unbeatable offer", "easy money",
            "increase your sales", "amazing", "miracle", "winner" },
        ["fr"] = new[] { "gratuit", "100% gratuit", "sans frais", "offre limitee", "derniere chance", "urgent",
            "agissez maintenant", "depechez-vous", "ne manquez pas", "gagnez de l'argent", "revenu supplementaire",
            "cliquez ici", "achetez maintenant", "aujourd'hui seulement", "garanti", "sans risque", "sans engagement",
            "felicitations", "vous avez gagne", "promotion speciale", "remise exclusive", "ceci n'est pas un spam",
            "offre exceptionnelle", "argent facile", "augmentez vos ventes", "incroyable", "miracle" },
        ["it"] = new[] { "gratis", "100% gratis", "senza costi", "offerta limitata", "ultima occasione", "urgente",
            "agisci ora", "affrettati", "non perdere", "guadagna soldi", "guadagno extra", "clicca qui", "acquista ora",
            "solo oggi", "garantito", "senza rischi", "senza impegno", "congratulazioni", "hai vinto",
            "promozione speciale", "sconto esclusivo", "questo non e spam", "offerta imperdibile", "soldi facili",
            "aumenta le tue vendite", "incredibile", "miracolo" },
        ["de"] = new[] { "gratis", "kostenlos", "100% kostenlos", "ohne kosten", "begrenztes angebot", "letzte chance",
            "dringend", "jetzt handeln", "beeilen sie sich", "nicht verpassen", "geld verdienen", "nebeneinkommen",
            "hier klicken", "jetzt kaufen", "nur heute", "garantiert", "ohne risiko", "unverbindlich",
            "herzlichen gluckwunsch", "sie haben gewonnen", "sonderaktion", "exklusiver rabatt",
            "das ist kein spam", "unschlagbares angebot", "schnelles geld", "steigern sie ihren umsatz", "unglaublich",
            "wunder" },
    };

    /// <summary>
    /// Each host is matched as a case-insensitive substring of the href URLs, and at most one
    /// URL_ACORTADA finding is added.
    /// </summary>
    private static readonly string[] AcortadoresUrl =
    {
        "bit.ly", "tinyurl.com", "goo.gl", "ow.ly", "t.co", "is.gd", "buff.ly", "rebrand.ly", "cutt.ly", "shorturl.at",
    };

    /// <summary>
    /// Alojamientos de ficheros a los que un correo no debería apoyarse para llevarse las imágenes.
    /// </summary>
    private static readonly string[] AlojamientosProblematicos =
    {
        "drive.google.com", "docs.google.com", "dropbox.com", "wetransfer.com", "onedrive.live.com",
        "mega.nz", "1drv.ms",
    };

    /// <summary>El catálogo de reglas, en su orden de presentación.</summary>
    public static readonly IReadOnlyList<string> Reglas =
    [
        "MIME_HTML_ONLY", "SIN_CUERPO", "SIN_CHARSET", "SIN_BAJA", "SIN_DIRECCION_POSTAL", "SIN_ASUNTO",
        "ASUNTO_MAYUSCULAS", "ASUNTO_SIGNOS", "ASUNTO_LARGO", "ASUNTO_CORTO", "ASUNTO_EMOJIS", "ASUNTO_FALSO_RE",
        "PALABRAS_GATILLO", "EXCESO_EXCLAMACIONES", "EXCESO_MAYUSCULAS", "TEXTO_ROJO", "POCO_TEXTO", "TEXTO_ESCASO",
        "IMG_SIN_ALT", "IMG_BASE64", "IMG_ALOJAMIENTO_EXTERNO", "URL_ACORTADA", "URL_IP", "URL_SIN_HTTPS",
        "MUCHOS_ENLACES", "SIN_ENLACES", "DOMINIOS_DISPERSOS", "SCRIPT", "FORMULARIO", "TEXTO_OCULTO",
        "TAMANO_EXCESIVO", "TAMANO_ALTO", "MARCADOR_V1", "CAMPO_DESCONOCIDO", "NOMBRE_SIN_ALTERNATIVA",
    ];

    /// <summary>
    /// Puntúa el correo.
    /// </summary>
    public static InformeSpam Analizar(
        string asunto,
        string html,
        string texto,
        string idioma = "es",
        string? dominioRemitente = null,
        IEnumerable<string>? camposPropios = null,
        bool transaccional = false)
    {
        // Anadir fills the report as rules fire, and Puntuacion is set only once every rule has
        // run.
        var inf = new InformeSpam();

        // Null becomes empty so the string calls below cannot throw, and an empty body is still
        // scored, for example as MIME_HTML_ONLY and SIN_CUERPO.
        asunto ??= "";
        html ??= "";
        texto ??= "";
        // When Normalizar gives null, the Spanish trigger list and rules are used.
        idioma = Idiomas.Normalizar(idioma) ?? "es";

        // This visible text is what the word count, postal address, exclamation and capital-word
        // checks look at, so markup cannot trigger them.
        var soloTexto = HtmlATexto.SoloTexto(html);
        // Only spaces split words and empty entries are dropped, so "Hola   mundo" counts as 2.
        var palabras = soloTexto.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        var imagenes = Img().Matches(html).Count;
        var enlaces = EnlaceHttp().Matches(html).Count;

        inf.Palabras = palabras;
        inf.Imagenes = imagenes;
        inf.Enlaces = enlaces;
        // Both parts are counted in UTF-8 bytes, so "ñ" adds 2, and this total drives the size
        // rules further down.
        inf.TamanoBytes = Encoding.UTF8.GetByteCount(html) + Encoding.UTF8.GetByteCount(texto);

        // ----- Estructura -----------------------------------------------------
        // Un cuerpo sin parte de texto plano es justo el molde de un mailing de spam.
        if (string.IsNullOrWhiteSpace(texto))
            Anadir(inf, Gravedad.Critica, 3.0m, "MIME_HTML_ONLY");

        // A body that is only whitespace counts as having no body.
        if (string.IsNullOrWhiteSpace(html))
            Anadir(inf, Gravedad.Critica, 2.0m, "SIN_CUERPO");

        // An HTML fragment without an <html tag is never asked for a charset meta tag.
        if (!Charset().IsMatch(html) && TieneHtml().IsMatch(html))
            Anadir(inf, Gravedad.Baja, 0.5m, "SIN_CHARSET");

        // ----- Cumplimiento ---------------------------------------------------
        // Sin una manera de darse de baja no debería enviarse nada, y sin dirección postal tampoco.
        if (!transaccional && !TieneBaja(html))
            Anadir(inf, Gravedad.Critica, 3.0m, "SIN_BAJA");

        // This applies even to transactional mail, because only the unsubscribe check looks at
        // that flag.
        if (!DireccionPostal().IsMatch(soloTexto))
            Anadir(inf, Gravedad.Media, 0.8m, "SIN_DIRECCION_POSTAL");

        // ----- Asunto ---------------------------------------------------------
        if (asunto.Trim().Length == 0)
        {
            // When the subject is blank, none of the other subject rules run.
            Anadir(inf, Gravedad.Critica, 2.0m, "SIN_ASUNTO");
        }
        else
        {
            // Example: "OFERTA ESPECIAL hoy" has 17 letters, 14 of them capitals, and 14 > 10.2
            // flags it, while the more-than-10-letters test spares short subjects.
            var letras = asunto.Count(char.IsLetter);
            var mayusculas = asunto.Count(char.IsUpper);
            if (letras > 10 && mayusculas > letras * 0.6)
                Anadir(inf, Gravedad.Alta, 1.5m, "ASUNTO_MAYUSCULAS");

            // Two or more in a row of ! and ¡, or of ? and ¿, match, so "¡¡Hola" is flagged but
            // "!?" is not.
            if (SignosRepetidos().IsMatch(asunto))
                Anadir(inf, Gravedad.Media, 1.0m, "ASUNTO_SIGNOS");

            // Untrimmed UTF-16 length, which is also passed so the message can show it.
            if (asunto.Length > 70)
                Anadir(inf, Gravedad.Baja, 0.3m, "ASUNTO_LARGO", asunto.Length);

            // Under 15 characters after trimming, so a subject can never be both long and short.
            if (asunto.Trim().Length < 15)
                Anadir(inf, Gravedad.Baja, 0.3m, "ASUNTO_CORTO");

            var emojis = ContarEmojis(asunto);
            if (emojis > 2)
                Anadir(inf, Gravedad.Media, 0.7m, "ASUNTO_EMOJIS", emojis);

            // "Re:" o "Fw:" fingidos son la traza más clara de spam pensado para el filtro
            // y no para el destinatario.
            if (FalsoRe().IsMatch(asunto))
                Anadir(inf, Gravedad.Alta, 1.5m, "ASUNTO_FALSO_RE");
        }

        // ----- Tono del texto -------------------------------------------------
        var todoTexto = SinAcentos((asunto + " " + soloTexto).ToLowerInvariant());
        // Holds each matched trigger once, in table order, for the count and the message.
        var gatillos = new List<string>();
        // A language with no list of its own falls back to the Spanish list.
        foreach (var p in PalabrasGatillo.GetValueOrDefault(idioma, PalabrasGatillo["es"]))
        {
            // Both sides are lowercase and stripped of accents, and matching is by substring, so
            // "100% gratis" in the text also matches "gratis" and counts twice.
            if (todoTexto.Contains(SinAcentos(p), StringComparison.Ordinal) && !gatillos.Contains(p))
                gatillos.Add(p);
        }

        if (gatillos.Count > 0)
        {
            // Each distinct trigger adds 0.35 up to 3.0, so 4 triggers give 1.40 and 9 give 3.0,
            // and severity is Alta from 5; the message lists at most 8.
            var suma = Math.Min(3.0m, gatillos.Count * 0.35m);
            Anadir(inf, gatillos.Count >= 5 ? Gravedad.Alta : Gravedad.Media, suma, "PALABRAS_GATILLO",
                string.Join(", ", gatillos.Take(8)));
        }

        // Only visible text is counted, so "!" inside attributes or scripts is ignored.
        var exclamaciones = soloTexto.Count(c => c == '!');
        if (exclamaciones > 5)
            Anadir(inf, Gravedad.Media, 0.6m, "EXCESO_EXCLAMACIONES", exclamaciones);

        // The limit is the larger of 3 and 5% of words, so 40 words need 4 capital words and 200
        // words need 11.
        var palabrasMayusculas = PalabraMayusculas().Matches(soloTexto).Count;
        if (palabras > 0 && palabrasMayusculas > Math.Max(3, palabras * 0.05))
            Anadir(inf, Gravedad.Media, 0.6m, "EXCESO_MAYUSCULAS", palabrasMayusculas);

        // Only the keyword red and the hex forms #f00 and #ff0000 in a CSS color declaration
        // match.
        if (Rojo().IsMatch(html))
            Anadir(inf, Gravedad.Baja, 0.4m, "TEXTO_ROJO");

        // ----- Cuerpo y huecos ------------------------------------------------
        if (palabras < 40 && imagenes > 0)
            Anadir(inf, Gravedad.Alta, 2.0m, "POCO_TEXTO", palabras, imagenes);
        else if (palabras < 100)
            Anadir(inf, Gravedad.Baja, 0.4m, "TEXTO_ESCASO", palabras);

        // An alt attribute, even alt="", keeps an image out of this count, and each missing one
        // adds 0.5 up to 1.5, so 2 give 1.0 and 5 give 1.5.
        var sinAlt = ImgSinAlt().Matches(html).Count;
        if (sinAlt > 0)
            Anadir(inf, Gravedad.Media, Math.Min(1.5m, sinAlt * 0.5m), "IMG_SIN_ALT", sinAlt);

        // Inline images embedded as data: URIs in a src attribute.
        if (ImgBase64().IsMatch(html))
            Anadir(inf, Gravedad.Alta, 1.5m, "IMG_BASE64");

        foreach (var aloja in AlojamientosProblematicos)
        {
            // The host is searched anywhere in the HTML, links included, not only in image
            // sources.
            if (html.Contains(aloja, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first host found in table order is reported, and then the loop stops.
                Anadir(inf, Gravedad.Alta, 1.5m, "IMG_ALOJAMIENTO_EXTERNO", aloja);
                break;
            }
        }

        // ----- Enlaces --------------------------------------------------------
        var urls = HrefHttp().Matches(html).Select(m => m.Groups[1].Value).ToList();

        foreach (var acortador in AcortadoresUrl)
        {
            // Checked against the quoted href URLs only, not text in the body.
            if (urls.Any(u => u.Contains(acortador, StringComparison.OrdinalIgnoreCase)))
            {
                Anadir(inf, Gravedad.Alta, 2.0m, "URL_ACORTADA", acortador);
                break;
            }
        }

        // Looks only for four dotted digit groups right after the scheme.
        if (urls.Any(u => UrlIp().IsMatch(u)))
            Anadir(inf, Gravedad.Alta, 2.0m, "URL_IP");

        // Applies only to quoted hrefs captured by HrefHttp.
        if (urls.Any(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            Anadir(inf, Gravedad.Media, 0.8m, "URL_SIN_HTTPS");

        // Uses the anchor count, which can differ from the size of urls because the two regexes
        // differ.
        if (enlaces > 15)
            Anadir(inf, Gravedad.Baja, 0.5m, "MUCHOS_ENLACES", enlaces);

        // A {{UrlBaja}} placeholder counts as a link here because it becomes one when the message
        // is personalized.
        if (enlaces == 0 && !UrlBajaCampo().IsMatch(html))
            Anadir(inf, Gravedad.Baja, 0.3m, "SIN_ENLACES");

        if (!string.IsNullOrWhiteSpace(dominioRemitente))
        {
            // Hosts that cannot be parsed come back empty and are dropped, and subdomains such as
            // news.ejemplo.com count as the sender's own for ejemplo.com.
            var externos = urls.Select(DominioDe).Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(d => !d.EndsWith(dominioRemitente, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // More than 3 distinct outside domains are needed, so 4 trigger the rule.
            if (externos.Count > 3)
                Anadir(inf, Gravedad.Media, 0.7m, "DOMINIOS_DISPERSOS", externos.Count);
        }

        // ----- Contenido arriesgado -------------------------------------------
        if (Script().IsMatch(html))
            Anadir(inf, Gravedad.Critica, 3.0m, "SCRIPT");

        // Any form control or embedded frame or object, not only <form.
        if (Formulario().IsMatch(html))
            Anadir(inf, Gravedad.Alta, 2.0m, "FORMULARIO");

        // A single display:none is tolerated, and from two on each occurrence is reported in the
        // count.
        var ocultos = DisplayNone().Matches(html).Count;
        if (ocultos > 1)
            Anadir(inf, Gravedad.Media, 0.8m, "TEXTO_OCULTO", ocultos);

        // Example: 80,000 bytes is over 60 KB but not over 102 KB, so it gives TAMANO_ALTO with
        // 78, because the division is integer.
        if (inf.TamanoBytes > 102 * 1024)
            Anadir(inf, Gravedad.Alta, 1.5m, "TAMANO_EXCESIVO", inf.TamanoBytes / 1024);
        else if (inf.TamanoBytes > 60 * 1024)
            Anadir(inf, Gravedad.Baja, 0.3m, "TAMANO_ALTO", inf.TamanoBytes / 1024);

        // A zero-point informative finding that shows in the list without changing the score.
        if (html.Contains("DESTINATARIO_ENVIO", StringComparison.Ordinal))
            Anadir(inf, Gravedad.Informativa, 0, "MARCADOR_V1");

        // ----- Campos de la plantilla -----------------------------------------
        var propios = new HashSet<string>(camposPropios ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Fields whose Item2 is null and whose Item1 is not among camposPropios, compared without
        // case, are reported once each.
        var desconocidos = Personalizacion.CamposUsados(html)
            .Where(c => c.Item2 == null && !propios.Contains(c.Item1))
            .Select(c => c.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (desconocidos.Count > 0)
            Anadir(inf, Gravedad.Alta, 1.0m, "CAMPO_DESCONOCIDO", string.Join(", ", desconocidos));

        // CamposUsados is parsed again here and flags any use with Item2 "Nombre" whose Item3 is
        // false.
        if (Personalizacion.CamposUsados(html).Any(c => c.Item2 == "Nombre" && !c.Item3))
            Anadir(inf, Gravedad.Media, 0.5m, "NOMBRE_SIN_ALTERNATIVA");

        // Math.Round on a decimal rounds midpoints to even, so triggers adding up to 1.05 give a
        // score of 1.0.
        inf.Puntuacion = Math.Round(inf.Hallazgos.Sum(h => h.Puntos), 1);
        return inf;
    }

    /// <summary>
    /// Si hay una manera de darse de baja: un campo que la inserta o un texto de baja escrito a mano.
    /// </summary>
    private static bool TieneBaja(string html) =>
        Personalizacion.CamposUsados(html).Any(c => c.Item2 == "UrlBaja") || TextoBaja().IsMatch(html);

    /// <summary>
    /// Findings are never merged, so a rule fires at most once only because each check above calls
    /// this once; the arguments are kept for the displayed text.
    /// </summary>
    private static void Anadir(InformeSpam inf, Gravedad g, decimal puntos, string regla, params object[] argumentos)
    {
        inf.Hallazgos.Add(new Hallazgo { Gravedad = g, Puntos = puntos, Regla = regla, Argumentos = argumentos });
    }

    /// <summary>
    /// The empty result for an unparsable URL is what the caller filters out.
    /// </summary>
    private static string DominioDe(string url)
    {
        try { return new Uri(url).Host.ToLowerInvariant(); }
        catch (UriFormatException) { return ""; }
    }

    private static int ContarEmojis(string texto)
    {
        var n = 0;
        // Counts every supplementary-plane character as one emoji, plus BMP characters from U+2190
        // to U+2BFF: arrows, technical symbols and dingbats.
        for (var i = 0; i < texto.Length; i++)
        {
            // Example: "🎉 Oferta ✅" counts 2, one surrogate pair and one dingbat, and a U+FE0F
            // variation selector adds nothing.
            if (char.IsHighSurrogate(texto[i]))
            {
                n++;
                i++; // el segundo surrogate es el mismo emoji
                continue;
            }
            var c = texto[i];
            if (c >= 0x2190 && c <= 0x2BFF)
                n++;
        }
        return n;
    }

    /// <summary>Quita acentos y diacríticos para que "urgente" y "urgènte" salgan por la misma palabra.</summary>
    internal static string SinAcentos(string texto)
    {
        // FormD splits "ü" into "u" plus a combining mark, which is dropped, so "glückwunsch"
        // matches the table's "gluckwunsch"; "ß" has no mark and stays as it is.
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // ----- Expresiones -------------------------------------------------------

    [GeneratedRegex("<img\\b", RegexOptions.IgnoreCase)]
    private static partial Regex Img();

    /// <summary>
    /// Requires a quoted absolute http(s) href, so relative, mailto and unquoted links are not
    /// counted.
    /// </summary>
    [GeneratedRegex(@"<a\b[^>]*href\s*=\s*[""']https?://", RegexOptions.IgnoreCase)]
    private static partial Regex EnlaceHttp();

    /// <summary>
    /// Any meta tag that mentions charset counts, whether http-equiv or the short form.
    /// </summary>
    [GeneratedRegex(@"<meta[^>]+charset", RegexOptions.IgnoreCase)]
    private static partial Regex Charset();

    /// <summary>
    /// Used only so that HTML fragments are not asked for a charset.
    /// </summary>
    [GeneratedRegex("<html", RegexOptions.IgnoreCase)]
    private static partial Regex TieneHtml();

    // Manera de darse de baja escrita a mano en algún idioma: anglosajón, romance y alemán.
    [GeneratedRegex(@"(dar(se|te)\s+de\s+baja|cancelar\s+(la\s+)?suscripci|no\s+quiero\s+recibir|unsubscribe|subject=Baja|opt[\s-]?out|d[ée]sinscri|d[ée]sabonn|ne\s+plus\s+recevoir|disiscri|(cancella(ti|re)|annulla(re)?)\s+(l.)?iscrizione|non\s+ricevere\s+pi|abmelden|abbestellen|austragen|keine\s+weiteren)", RegexOptions.IgnoreCase)]
    private static partial Regex TextoBaja();

    // País por país, que son los que piden la dirección: España, Reino Unido, Francia, Italia y
    // Alemania.
    [GeneratedRegex(@"(\bC/|\bCalle\b|\bAvda\b|\bAvenida\b|\bPlaza\b|\bPza\b|\bPaseo\b|\bCtra\b|\bPol\b)\.?\s*[A-ZÁÉÍÓÚÑ0-9]|\b\d{1,5}\s+(?:[\p{L}'-]+\s+){1,3}(?:Street|St|Road|Rd|Avenue|Ave|Lane|Ln|Drive|Dr|Way|Boulevard|Blvd|Square|Sq)\b|(?-i:\b[A-Z]{1,2}\d[A-Z\d]?\s+\d[A-Z]{2}\b)|\b\d{1,4}(?:\s?(?:bis|ter))?,?\s+(?:rue|avenue|av\.|boulevard|bd|place|chemin|all[ée]e|impasse|quai|route)\b|\b(?:via|viale|piazza|piazzale|corso|largo|vicolo)\s+[\p{L}'. ]{2,40}?,?\s*\d{1,4}\b|\b[\p{L}-]+(?:straße|strasse|str\.|platz|weg|allee|gasse|ring)\s*\d{1,4}\b|(?-i:\b\d{5}\s+\p{Lu}\p{Ll}{2,})", RegexOptions.IgnoreCase)]
    private static partial Regex DireccionPostal();

    /// <summary>
    /// No IgnoreCase is needed because punctuation has no case.
    /// </summary>
    [GeneratedRegex(@"[!¡]{2,}|[?¿]{2,}")]
    private static partial Regex SignosRepetidos();

    /// <summary>
    /// The prefix can appear anywhere after a word boundary, not only at the start, as long as the
    /// colon follows right away.
    /// </summary>
    [GeneratedRegex(@"\bRE:|\bFW:|\bFWD:|\bRV:|\bTR:|\bAW:|\bWG:", RegexOptions.IgnoreCase)]
    private static partial Regex FalsoRe();

    /// <summary>
    /// No IgnoreCase, and \p{Lu} also matches accented capitals, so "ÚLTIMA" counts while "Última"
    /// does not.
    /// </summary>
    [GeneratedRegex(@"\b\p{Lu}{4,}\b")]
    private static partial Regex PalabraMayusculas();

    [GeneratedRegex(@"color\s*:\s*(red|#f00|#ff0000)", RegexOptions.IgnoreCase)]
    private static partial Regex Rojo();

    /// <summary>
    /// The lookahead only looks inside the same tag, up to its closing "&gt;".
    /// </summary>
    [GeneratedRegex(@"<img\b(?![^>]*\balt\s*=)[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ImgSinAlt();

    [GeneratedRegex(@"src\s*=\s*[""']data:image", RegexOptions.IgnoreCase)]
    private static partial Regex ImgBase64();

    /// <summary>
    /// Group 1 is the URL without quotes, which the link rules and DominioDe read.
    /// </summary>
    [GeneratedRegex(@"href\s*=\s*[""'](https?://[^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex HrefHttp();

    /// <summary>
    /// Only digits and dots are checked, so values above 255 also match.
    /// </summary>
    [GeneratedRegex(@"https?://\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}")]
    private static partial Regex UrlIp();

    /// <summary>
    /// Case-sensitive and allows spaces inside the braces, such as "{{ UrlBaja }}".
    /// </summary>
    [GeneratedRegex(@"\{\{\s*UrlBaja\s*\}\}")]
    private static partial Regex UrlBajaCampo();

    /// <summary>
    /// Any opening script tag, whatever its attributes.
    /// </summary>
    [GeneratedRegex(@"<script\b", RegexOptions.IgnoreCase)]
    private static partial Regex Script();

    /// <summary>
    /// Any of these tags counts as FORMULARIO, even outside a form.
    /// </summary>
    [GeneratedRegex(@"<(form|input|button|iframe|object|embed)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Formulario();

    /// <summary>
    /// Matches in inline styles and in style blocks alike.
    /// </summary>
    [GeneratedRegex(@"display\s*:\s*none", RegexOptions.IgnoreCase)]
    private static partial Regex DisplayNone();
}
