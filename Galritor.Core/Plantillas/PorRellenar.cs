using System.Text.RegularExpressions;

namespace Galritor.Core.Plantillas;

/// <summary>
/// Detecta marcadores que siguen por rellenar: texto entre corchetes como [nombre] o [ciudad],
/// sin contar lo que esté dentro de comentarios HTML.
/// </summary>
public static partial class PorRellenar
{
    public static bool Hay(string? texto)
        => !string.IsNullOrEmpty(texto) && Corchetes().IsMatch(Comentarios().Replace(texto, ""));

    /// <summary>
    /// Singleline so that comments spanning several lines are removed too.
    /// </summary>
    [GeneratedRegex("<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Comentarios();

    /// <summary>
    /// Only 2 to 80 characters on one line with no angle brackets inside, so "[x]" never counts.
    /// </summary>
    [GeneratedRegex(@"\[[^\]\n<>]{2,80}\]")]
    private static partial Regex Corchetes();
}
