/*
 * Renders two kinds of inline text by building Blazor render trees by hand. TextoConCampos walks
 * the pieces returned by Personalizacion.Trozos and wraps each piece flagged as a field in a span
 * with the esc-campo class. TextoConPiezas splits its template at numbered markers and puts the
 * matching render fragment where each marker was.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Galritor.Core.Correo;

namespace Galritor.Programa.Componentes;

/// <summary>Un texto lleno de campos («{nombre}», «{empresa.nit}»...) que se pintan resaltados.</summary>
public class TextoConCampos : ComponentBase
{
    [Parameter, EditorRequired] public string Texto { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        foreach (var (texto, campo) in Personalizacion.Trozos(Texto))
        {
            if (!campo)
            {
                __builder.AddContent(3, texto);
                continue;
            }

            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "esc-campo");
            __builder.AddContent(2, texto);
            __builder.CloseElement();
        }
    }
}

/// <summary>Un texto con piezas intercaladas: cada «{0}» de la plantilla se cambia por la pieza que toca.</summary>
public class TextoConPiezas : ComponentBase
{
    [Parameter, EditorRequired] public string Plantilla { get; set; } = "";
    [Parameter, EditorRequired] public IReadOnlyList<RenderFragment> Piezas { get; set; } = Array.Empty<RenderFragment>();

    /// <summary>
    /// Yields literal text with a null index and each marker as an empty string with its parsed
    /// number, in template order; "Hola {0}, ves {1}" gives ("Hola ", null), ("", 0), (", ves ",
    /// null), ("", 1).
    /// </summary>
    private IEnumerable<(string Trozo, int? Indice)> Partes()
    {
        int desde = 0;
        foreach (Match m in Regex.Matches(Plantilla, @"\{(\d+)\}"))
        {
            if (m.Index > desde) yield return (Plantilla[desde..m.Index], null);
            yield return ("", int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            desde = m.Index + m.Length;
        }

        // Emits the text after the last marker, or the whole template when it has no markers.
        if (desde < Plantilla.Length) yield return (Plantilla[desde..], null);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A marker whose number has no piece renders its empty trozo, so it drops out of the
        // output instead of failing.
        foreach (var (trozo, indice) in Partes())
            if (indice is { } i && i < Piezas.Count) __builder.AddContent(0, Piezas[i]);
            else __builder.AddContent(1, trozo);
    }
}
