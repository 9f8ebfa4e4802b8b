using System.Net;
using System.Text.RegularExpressions;

namespace Galritor.Core.Correo;

/// <summary>
/// Versión en texto plano de un correo HTML: se quita todo lo no visible, se conservan bloques,
/// enlaces, textos alternativos de imágenes y listas, y cada etiqueta se convierte a su equivalente
/// en texto o se elimina. El resultado sirve de cuerpo "text/plain".
/// </summary>
public static partial class HtmlATexto
{
    /// <summary>
    /// Marcadores provisionales de salto de línea y de párrafo: caracteres de control que no
    /// aparecen en un HTML normal.
    /// </summary>
    private const string Salto = "\x01";
    private const string Parrafo = "\x02";

    public static string Convertir(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";

        var s = html;

        // This must run before Comentario, because its markers are comments. Removing them first
        // would leave the block's content in the text.
        s = SoloHtml().Replace(s, " ");
        s = Script().Replace(s, " ");
        s = Style().Replace(s, " ");
        s = Head().Replace(s, " ");
        s = Comentario().Replace(s, " ");
        s = PreheaderOculto().Replace(s, " ");

        // Links are rewritten before tags are stripped so the href survives. Empty text gives the
        // bare target. '#' and tel: targets keep only the text. A mailto: target is appended
        // without its 7-char scheme, and only if the text has no '@'. Text equal to the target is
        // shown once.
        s = Enlace().Replace(s, m =>
        {
            var objetivo = m.Groups[1].Value.Trim();
            var texto = QuitarEtiquetas(m.Groups[2].Value).Trim();
            if (string.IsNullOrEmpty(texto)) return objetivo;
            if (objetivo.StartsWith('#')) return texto;
            if (objetivo.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) return texto;
            if (objetivo.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return texto.Contains('@') ? texto : $"{texto} ({objetivo[7..]})";
            return texto.Equals(objetivo, StringComparison.OrdinalIgnoreCase)
                ? texto
                : $"{texto} ({objetivo})";
        });

        // Images with alt become "[alt]" before the rest are removed. A link holding only an image
        // was already reduced to its bare target above.
        s = ImagenConAlt().Replace(s, "[$1]");
        s = Imagen().Replace(s, "");

        // Breaks are held as markers because Espacios below collapses all whitespace, newlines
        // included. The markers are not whitespace, so they survive it.
        s = Br().Replace(s, Salto);
        s = Li().Replace(s, Salto + "- ");
        s = CierreBloque().Replace(s, Parrafo);
        s = Hr().Replace(s, Parrafo + "----------------------------------------" + Parrafo);
        s = CierreCelda().Replace(s, "  ");

        s = QuitarEtiquetas(s);
        // Decoding after stripping keeps encoded markup such as &lt;b&gt; as visible text.
        s = WebUtility.HtmlDecode(s);

        s = Espacios().Replace(s, " ");
        s = s.Replace(Parrafo, "\n\n").Replace(Salto, "\n");
        s = EspaciosJuntoASalto().Replace(s, "\n");
        // Allows at most one blank line, so "</p></div>" yields four newlines, reduced to two.
        s = TresSaltos().Replace(s, "\n\n");

        // Trailing spaces on each line and outer blank lines are removed, and lines join with
        // Environment.NewLine.
        return string.Join(Environment.NewLine, s.Split('\n').Select(l => l.TrimEnd())).Trim();
    }

    /// <summary>Etiquetas residuales (las de formato, p. ej. negritas o spans).</summary>
    private static string QuitarEtiquetas(string html) => Etiqueta().Replace(html, "");

    /// <summary>
    /// Solo el texto visible, en una sola línea: sin <c>&lt;script&gt;</c>, <c>&lt;style&gt;</c> ni
    /// <c>&lt;head&gt;</c>, sin etiquetas y con los espacios reducidos. Los enlaces no se transforman.
    /// </summary>
    public static string SoloTexto(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";

        var s = NoVisible().Replace(html, " ");
        s = QuitarEtiquetas(s);
        s = WebUtility.HtmlDecode(s);
        return Espacios().Replace(s, " ").Trim();
    }

    /// <summary>Vista previa breve del texto visible, cortada en un espacio y terminada en "...".</summary>
    /// <param name="maximo">Longitud máxima aproximada de la vista previa.</param>
    public static string Preheader(string? html, int maximo = 120)
    {
        var textoCompleto = SoloTexto(html);
        // Short enough, so the text is returned with no ellipsis.
        if (textoCompleto.Length <= maximo) return textoCompleto;
        // The text is longer than maximo here, so the search runs backwards from position maximo.
        var corte = textoCompleto.LastIndexOf(' ', Math.Min(maximo, textoCompleto.Length - 1));
        // If there is no space, or the last one comes before position 40, the cut falls at maximo,
        // mid-word. With maximo 120 and the last space at 30, it cuts at 120.
        if (corte < 40) corte = maximo;
        // Trailing punctuation is trimmed and "..." appended, so the result can reach maximo + 3
        // characters.
        return textoCompleto[..corte].TrimEnd(',', '.', ';', ' ') + "...";
    }

    /// <summary>
    /// Bloque marcado con <c>&lt;!-- SoloHtml --&gt;</c> … <c>&lt;!-- /SoloHtml --&gt;</c>: su
    /// contenido no pasa a la versión en texto plano.
    /// </summary>
    [GeneratedRegex(@"<!--\s*SoloHtml\s*-->.*?<!--\s*/SoloHtml\s*-->",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SoloHtml();

    [GeneratedRegex(@"<script[^>]*>.*?</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Script();

    [GeneratedRegex(@"<style[^>]*>.*?</style>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Style();

    // <head> entera, no solo <style>: nada de lo que contiene es visible.
    [GeneratedRegex(@"<head[^>]*>.*?</head>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Head();

    [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Comentario();

    [GeneratedRegex(@"<div[^>]*class\s*=\s*[""']preheader[""'][^>]*>.*?</div>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex PreheaderOculto();

    [GeneratedRegex(@"<a\b[^>]*href\s*=\s*[""']([^""']+)[""'][^>]*>(.*?)</a>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Enlace();

    [GeneratedRegex(@"<img\b[^>]*alt\s*=\s*[""']([^""']+)[""'][^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ImagenConAlt();

    [GeneratedRegex(@"<img\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Imagen();

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex Br();

    [GeneratedRegex(@"<li[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Li();

    [GeneratedRegex(@"</(p|div|tr|ul|ol|h[1-6]|blockquote|table)>", RegexOptions.IgnoreCase)]
    private static partial Regex CierreBloque();

    [GeneratedRegex(@"<hr[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Hr();

    [GeneratedRegex(@"</t[dh]>", RegexOptions.IgnoreCase)]
    private static partial Regex CierreCelda();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Etiqueta();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Espacios();

    [GeneratedRegex(@"[ \t]*\n[ \t]*")]
    private static partial Regex EspaciosJuntoASalto();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex TresSaltos();

    /// <summary>
    /// The backreference makes each block end only at its own closing tag.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)[^>]*>.*?</\1>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex NoVisible();
}
