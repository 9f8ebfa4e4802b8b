using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
namespace Galritor.Programa.Componentes.Resultados;

/// <summary>
/// Un panel de resultados: el título y la explicación, y debajo la gráfica o la tabla.
/// </summary>
public class PanelResultados : ComponentBase
{
    /// <summary>Las claves <c>Resultados.&lt;clave&gt;.Titulo</c> y <c>…Texto</c> del panel.</summary>
    [Parameter, EditorRequired] public string Clave { get; set; } = "";

    /// <summary>El argumento opcional del texto.</summary>
    [Parameter] public object? Argumento { get; set; }

    /// <summary>La gráfica o la tabla de este panel, lo que no es el marco común.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "esc-resultados__panel");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "esc-resultados__explica");

        builder.OpenElement(4, "h3");
        // The id comes from Clave, so two panels on one page with the same Clave give their
        // headings the same id.
        builder.AddAttribute(5, "id", "resultados-" + Clave);
        builder.AddAttribute(6, "class", "esc-subtitulo");
        builder.AddContent(7, T["Resultados." + Clave + ".Titulo"].Value);
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n        ");

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "sz-nota");
        // With no argument the text is used as it is. With one, the text is formatted with
        // Argumento, and braces in it act as placeholders only in that case.
        builder.AddContent(11, Argumento is null
            ? T["Resultados." + Clave + ".Texto"].Value
            : T["Resultados." + Clave + ".Texto", Argumento].Value);
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(12, "\n    ");
        // A null ChildContent renders nothing, leaving the panel with just its title and text.
        builder.AddContent(13, ChildContent);

        builder.CloseElement();
    }
}
