using System.Text;
using System.Text.RegularExpressions;

namespace Galritor.Core.Correo;

/// <summary>
/// Legibiliza el código fuente del HTML de un correo sin alterarlo.
///
/// Reparte el HTML en líneas por bloques — párrafos, celdas, filas, listas, elementos de cabecera —
/// y sangra con dos espacios según la anidación, de modo que se sigue quién contiene a quién. El texto
/// corrido se reparte en líneas de una anchura máxima aproximada.
///
/// <para>El formato nunca es destructivo: <see cref="FormatearSiEsSeguro"/> solo devuelve el
/// resultado formateado si, una vez se le quitan saltos y espacios, queda exactamente igual
/// al original. Si no, se devuelve el original intacto.</para>
/// </summary>
public static class FormateadorHtml
{
    private const int AnchoMaximo = 108;

    /// <summary>Formatea solo si no altera el HTML; si lo altera, devuelve el original.</summary>
    public static string FormatearSiEsSeguro(string html)
    {
        // Null becomes "", and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(html)) return html ?? "";
        try
        {
            var formateado = Formatear(html);
            return EquivalenteA(html, formateado) ? formateado : html;
        }
        catch
        {
            // Any exception while formatting falls back to the untouched original.
            return html;
        }
    }

    /// <summary>
    /// Dos versiones son equivalentes si tienen el mismo número de <c>&lt;</c> y el mismo contenido
    /// una vez quitados todos los espacios y saltos de línea.
    /// </summary>
    public static bool EquivalenteA(string original, string formateado)
    {
        // Quick early rejection. It also catches a stray '<' not followed by a letter: no
        // alternative of Piezas matches it, so it is dropped from the formatted output.
        if (original.Count(c => c == '<') != formateado.Count(c => c == '<')) return false;
        // Whitespace is ignored entirely, so joining two words ("a b" to "ab") would still pass.
        // Formatear itself must add separation only where the original had whitespace.
        return SinEspacios(original) == SinEspacios(formateado);
    }

    /// <summary>El texto sin ningún espacio ni salto de línea.</summary>
    private static string SinEspacios(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto) if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    public static string Formatear(string html)
    {
        // Leaves room for about 25% growth from indentation and line breaks.
        var salida = new StringBuilder(html.Length + html.Length / 4);
        var linea = new StringBuilder();
        var nivel = 0;

        void Volcar()
        {
            if (linea.Length == 0) return;
            var texto = linea.ToString().TrimEnd();
            if (texto.Length > 0)
                salida.Append(' ', Math.Max(0, nivel) * 2).Append(texto).Append('\n');
            linea.Clear();
        }

        // The order of alternatives matters. Comments and literal blocks are tried before tags, so
        // "<!--" is not read as a tag and markup inside script or style is not split.
        var piezas = Piezas.Matches(html).Cast<Match>().ToList();
        for (var i = 0; i < piezas.Count; i++)
        {
            var pieza = piezas[i];

            if (pieza.Groups["comentario"].Success || pieza.Groups["literal"].Success)
            {
                // Comentarios y bloques literales (style/script/pre/textarea) se conservan tal cual,
                // en sus propias líneas, sin deshacer los saltos que ellos mismos contienen.
                Volcar();
                // Each line of the block gets the current indentation, and its internal line
                // breaks are kept.
                var bruto = pieza.Value.Trim();
                var sangria = new string(' ', Math.Max(0, nivel) * 2);
                foreach (var l in bruto.Replace("\r\n", "\n").Split('\n'))
                    salida.Append(sangria).Append(l.TrimEnd()).Append('\n');
                continue;
            }

            if (pieza.Groups["etiqueta"].Success)
            {
                var etiqueta = pieza.Value;
                var coincide = NombreEtiqueta.Match(etiqueta);
                // Directives such as <!DOCTYPE> or <![endif]> yield no name here. They get their
                // own line and leave the level untouched.
                if (!coincide.Success)
                {
                    Volcar();
                    linea.Append(etiqueta);
                    Volcar();
                    continue;
                }

                var nombre = coincide.Groups["nombre"].Value;
                var esCierre = coincide.Groups["cierre"].Value == "/";
                var autocerrada = etiqueta.EndsWith("/>", StringComparison.Ordinal);

                if (nombre.Equals("br", StringComparison.OrdinalIgnoreCase))
                {
                    // Un <br> se queda al final de su línea y no cambia la sangría; solo se corta
                    // tras él si lo que sigue lo permite.
                    linea.Append(etiqueta);
                    if (SePuedeCortarTras(piezas, i)) Volcar();
                }
                else if (!Bloque.Contains(nombre))
                {
                    // Etiqueta en línea: sigue en la línea actual.
                    linea.Append(etiqueta);
                }
                else if (esCierre)
                {
                    Volcar();
                    // The level drops before writing, so the closing tag lines up with its opening
                    // tag. Extra closing tags can make it negative. Indentation always clamps it
                    // to zero, and later openings stay at column zero until it climbs back.
                    nivel--;
                    linea.Append(etiqueta);
                    Volcar();
                }
                else if (autocerrada || BloqueSuelto.Contains(nombre))
                {
                    // Every name in BloqueSuelto must also be in Bloque, or the inline branch
                    // above takes it first.
                    Volcar();
                    linea.Append(etiqueta);
                    Volcar();
                }
                else
                {
                    Volcar();
                    linea.Append(etiqueta);
                    Volcar();
                    // The level rises after writing, so the opening tag sits at its parent's depth
                    // and its content one step deeper.
                    nivel++;
                }
                continue;
            }

            var texto = pieza.Value;
            var normalizado = Regex.Replace(texto, @"\s+", " ");
            if (normalizado.Trim().Length == 0)
            {
                // Whitespace-only text collapses to a single space, and to nothing at the start of
                // a line.
                if (linea.Length > 0 && linea[^1] != ' ') linea.Append(' ');
                continue;
            }

            var empiezaConBlanco = char.IsWhiteSpace(texto[0]);
            var palabras = normalizado.Trim()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            for (var t = 0; t < palabras.Length; t++)
            {
                var palabra = palabras[t];
                // A word is separated from what precedes it only if the original had whitespace
                // there. In "<b>x</b>y", "y" stays glued to the tag.
                var separacion = t > 0 || empiezaConBlanco;
                var indentacion = Math.Max(0, nivel) * 2;
                // Wrap when indentation + line + space + word exceeds 108. At level 3 (6 spaces)
                // with a 95-char line, an 8-char word gives 110, so it starts a new line in place
                // of the space. A word wider than the limit is never split.
                if (linea.Length > 0 && separacion && indentacion + linea.Length + 1 + palabra.Length > AnchoMaximo)
                    Volcar();
                else if (linea.Length > 0 && separacion && linea[^1] != ' ')
                    linea.Append(' ');
                linea.Append(palabra);
            }

            // Trailing whitespace is kept as one space so a following inline tag stays separated.
            // Volcar trims it if the line ends here.
            if (char.IsWhiteSpace(texto[^1]) && linea.Length > 0 && linea[^1] != ' ')
                linea.Append(' ');
        }

        Volcar();

        // Lines are built with '\n' and converted to Environment.NewLine only at the end.
        return salida.ToString().TrimEnd('\n').Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// ¿Se puede cortar la línea justo después de esta pieza?
    ///
    /// Sí si es la última pieza, si le sigue texto que empieza con un blanco, o si le sigue una
    /// etiqueta de bloque o una que no se reconoce. Si le sigue texto pegado o una etiqueta en línea,
    /// el corte metería una separación que no estaba en el original.
    /// </summary>
    private static bool SePuedeCortarTras(List<Match> piezas, int indice)
    {
        if (indice + 1 >= piezas.Count) return true;
        var siguiente = piezas[indice + 1];

        if (siguiente.Groups["texto"].Success)
            return siguiente.Value.Length > 0 && char.IsWhiteSpace(siguiente.Value[0]);

        if (siguiente.Groups["etiqueta"].Success)
        {
            var coincide = NombreEtiqueta.Match(siguiente.Value);
            return !coincide.Success || Bloque.Contains(coincide.Groups["nombre"].Value);
        }
        // Comments and literal blocks always start on a new line.
        return true;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Elementos de bloque: arrancan o cierran una línea propia.</summary>
    private static readonly HashSet<string> Bloque = new(StringComparer.OrdinalIgnoreCase)
    {
        "html", "head", "body", "title", "meta", "link", "base", "style", "script",
        "div", "p", "table", "thead", "tbody", "tfoot", "tr", "td", "th", "caption", "colgroup",
        "col", "ul", "ol", "li", "dl", "dt", "dd",
        "h1", "h2", "h3", "h4", "h5", "h6",
        "hr", "blockquote", "center", "section", "article", "header", "footer", "nav", "aside", "main",
        "form", "fieldset", "figure", "figcaption", "address", "pre"
    };

    /// <summary>Bloques que no envuelven contenido: van en su propia línea pero no aumentan la sangría.</summary>
    private static readonly HashSet<string> BloqueSuelto = new(StringComparer.OrdinalIgnoreCase)
    {
        "meta", "link", "base", "hr", "col"
    };

    /// <summary>
    /// Parte el código en piezas: comentarios y bloques literales (style, script, pre, textarea se
    /// dejan tal cual, sin tocar su interior); etiquetas y directivas como <c>&lt;![endif]&gt;</c>;
    /// texto corrido.
    /// </summary>
    private static readonly Regex Piezas = new(
        @"(?<comentario><!--.*?-->)" +
        @"|(?<literal><(?<litnom>script|style|pre|textarea)\b[^>]*>.*?</\k<litnom>\s*>)" +
        @"|(?<etiqueta><[/!]?[A-Za-z][^>]*>|<!\[[^\]]*\]>)" +
        @"|(?<texto>[^<]+)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>Extrae nombre y si es cierre (<c>&lt;/x&gt;</c>) de una etiqueta.</summary>
    private static readonly Regex NombreEtiqueta = new(
        @"^<\s*(?<cierre>/?)\s*(?<nombre>[A-Za-z][A-Za-z0-9]*)",
        RegexOptions.Compiled);
}
