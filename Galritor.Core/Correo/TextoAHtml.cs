using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Galritor.Core.Correo;

/// <summary>
/// Convierte en HTML el texto con el que el usuario escribe un correo en el formulario.
/// El usuario escribe en texto plano: los saltos de línea se respetan, las líneas que
/// empiezan por una viñeta ("- ", "* ", "• ", "· ") se convierten en lista, una línea de
/// cuatro o más guiones, rayas bajas, iguales o asteriscos es una separación, y las
/// direcciones y webs que pone se convierten en enlaces. Todo escapado, para que lo que
/// escribe no meta etiquetas.
/// </summary>
public static partial class TextoAHtml
{
    /// <summary>El azul por defecto de los enlaces del correo.</summary>
    public const string ColorEnlacePorDefecto = "#0b5fd0";

    /// <summary>
    /// Convierte el texto plano del formulario en HTML: párrafos, listas, separadores y
    /// enlaces. <paramref name="colorEnlace"/> es el color de los enlaces.
    /// </summary>
    public static string Convertir(string? texto, string colorEnlace = ColorEnlacePorDefecto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "";

        string[] lineas = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        StringBuilder sb = new();
        List<string> parrafo = new();
        List<string> lista = new();

        void CerrarParrafo()
        {
            if (parrafo.Count == 0) return;
            sb.Append("<p>").Append(string.Join("<br>" + Environment.NewLine, parrafo)).Append("</p>").Append(Environment.NewLine);
            parrafo.Clear();
        }
        void CerrarLista()
        {
            if (lista.Count == 0) return;
            sb.Append("<ul>").Append(Environment.NewLine);
            foreach (string item in lista) sb.Append("<li>").Append(item).Append("</li>").Append(Environment.NewLine);
            sb.Append("</ul>").Append(Environment.NewLine);
            lista.Clear();
        }

        foreach (string linea in lineas)
        {
            string bruta = linea.TrimEnd();
            if (bruta.Trim().Length == 0) { CerrarLista(); CerrarParrafo(); continue; }
            if (Separador().IsMatch(bruta))
            {
                CerrarLista(); CerrarParrafo();
                sb.Append("<hr style=\"border:0;border-top:1px solid #e5e7eb;margin:24px 0;\">").Append(Environment.NewLine);
                continue;
            }
            Match vineta = Vineta().Match(bruta);
            if (vineta.Success)
            {
                CerrarParrafo();
                lista.Add(Enriquecer(vineta.Groups["texto"].Value.Trim(), colorEnlace));
                continue;
            }
            CerrarLista();
            parrafo.Add(Enriquecer(bruta.Trim(), colorEnlace));
        }
        CerrarLista();
        CerrarParrafo();
        return sb.ToString().TrimEnd();
    }

    internal static string Escapar(string texto) =>
        texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Escapa una línea y convierte en enlaces sus webs y sus correos. Una línea entera con la
    /// forma "texto (url)" se vuelve un único enlace con ese texto.
    /// </summary>
    private static string Enriquecer(string linea, string colorEnlace)
    {
        string escapada = Escapar(linea);
        Match completo = EnlaceCompleto().Match(escapada);
        if (completo.Success)
        {
            string url = WebUtility.HtmlDecode(completo.Groups["url"].Value);
            string texto = completo.Groups["texto"].Value.Trim();
            return Enlace(url, texto, colorEnlace);
        }
        return ReemplazarFueraDeEnlaces(
            Url().Replace(escapada, m =>
            {
                string entera = m.Groups["url"].Value;
                string url = entera.TrimEnd('.', ',', ';', ':');
                string resto = entera[url.Length..];
                return Enlace(WebUtility.HtmlDecode(url), url, colorEnlace) + resto;
            }),
            texto => Correo().Replace(texto, m =>
            {
                string dir = m.Groups["correo"].Value;
                return Enlace("mailto:" + dir, dir, colorEnlace);
            }));
    }

    private static string Enlace(string url, string texto, string color) =>
        $"<a href=\"{Escapar(url)}\" style=\"color:{color};\">{texto}</a>";

    private static string ReemplazarFueraDeEnlaces(string html, Func<string, string> transformar)
    {
        StringBuilder sb = new();
        int desde = 0;
        foreach (Match m in Ancla().Matches(html))
        {
            sb.Append(transformar(html.Substring(desde, m.Index - desde)));
            sb.Append(m.Value);
            desde = m.Index + m.Length;
        }
        sb.Append(transformar(html[desde..]));
        return sb.ToString();
    }

    [GeneratedRegex(@"^\s*[-_=*]{4,}\s*$")]
    private static partial Regex Separador();

    [GeneratedRegex(@"^\s*[-*•·]\s+(?<texto>.+)$")]
    private static partial Regex Vineta();

    [GeneratedRegex(@"^(?<texto>[^()]{1,120}?)\s+\((?<url>(?:https?://|mailto:)[^\s)]+)\)$")]
    private static partial Regex EnlaceCompleto();

    [GeneratedRegex(@"(?<![\"">])(?<url>https?://(?:(?!&(?:quot|lt|gt);)[^\s<>""'])+)")]
    private static partial Regex Url();

    [GeneratedRegex(@"(?<![\"">:])(?<correo>[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})")]
    private static partial Regex Correo();

    [GeneratedRegex(@"<a\b[^>]*>.*?</a>", RegexOptions.IgnoreCase)]
    private static partial Regex Ancla();
}
