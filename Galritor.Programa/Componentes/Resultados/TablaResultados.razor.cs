/*
 * Renders a results table, or a single note when there are no rows. With rows, it wraps a table in
 * CajaTabla, repeats Etiqueta as a visually hidden caption, writes one header cell per column, and
 * writes one body row per item. Each cell gets its class from Clase. Its content comes from the
 * column's Celda fragment when there is one, and otherwise from the text that Formatear builds.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Galritor.Textos;
using Galritor.UI.Componentes;
namespace Galritor.Programa.Componentes.Resultados;

/// <summary>
/// Una tabla de los resultados: los números alineados a la derecha, y un aviso cuando no hay filas.
/// </summary>
public class TablaResultados<T> : ComponentBase
{
    /// <summary>Las columnas de la tabla; cada una dice cómo se presenta su valor.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<Columna<T>> Columnas { get; set; } = Array.Empty<Columna<T>>();

    /// <summary>Las filas, en el orden en que se muestran.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<T> Filas { get; set; } = Array.Empty<T>();

    /// <summary>La etiqueta accesible de la tabla, que lee un lector de pantalla.</summary>
    [Parameter, EditorRequired] public string Etiqueta { get; set; } = "";

    /// <summary>Lo que se lee cuando no hay nada que contar.</summary>
    [Parameter, EditorRequired] public string Vacio { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no rows it returns early, so neither CajaTabla nor the header row is rendered; the
        // reader only sees the Vacio text.
        if (Filas.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "sz-nota esc-resultados__vacio");
            builder.AddContent(2, Vacio);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<CajaTabla>(3);
        builder.AddComponentParameter(4, "Etiqueta", Etiqueta);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(tabla =>
        {
            tabla.OpenElement(6, "table");
            tabla.AddAttribute(7, "class", "sz-tabla esc-tabla-resultados");

            // The caption gives the table its accessible name, and its class hides it on screen.
            tabla.OpenElement(8, "caption");
            tabla.AddAttribute(9, "class", "sz-oculto-visual");
            tabla.AddContent(10, Etiqueta);
            tabla.CloseElement();

            tabla.AddMarkupContent(11, "\r\n            ");

            tabla.OpenElement(12, "thead");
            tabla.OpenElement(13, "tr");
            foreach (Columna<T> columna in Columnas)
            {
                tabla.OpenElement(14, "th");
                tabla.AddAttribute(15, "scope", "col");
                // Passing null here drops the class attribute from non-numeric headers instead of
                // writing an empty one.
                tabla.AddAttribute(16, "class", columna.EsNumero ? "num" : null);
                tabla.AddContent(17, columna.Titulo);
                tabla.CloseElement();
            }
            tabla.CloseElement();
            tabla.CloseElement();

            tabla.AddMarkupContent(18, "\r\n            ");

            tabla.OpenElement(19, "tbody");
            foreach (T fila in Filas)
            {
                tabla.OpenElement(20, "tr");
                foreach (Columna<T> columna in Columnas)
                {
                    tabla.OpenElement(21, "td");
                    tabla.AddAttribute(22, "class", Clase(columna, fila));
                    // A custom fragment takes precedence over plain formatting, so Formatear runs
                    // only for columns without Celda.
                    Func<T, RenderFragment>? celda = columna.Celda;
                    if (celda is not null)
                    {
                        tabla.AddContent(23, celda(fila));
                    }
                    else
                    {
                        tabla.AddContent(24, Formatear(columna, fila));
                    }
                    tabla.CloseElement();
                }
                tabla.CloseElement();
            }
            tabla.CloseElement();

            tabla.CloseElement();
        }));
        builder.CloseComponent();
    }

    private static string? Clase(Columna<T> c, T fila)
    {
        // For example, a numeric column whose Clase returns "alerta" gets "num alerta". A
        // non-numeric column with no Clase joins to "", so the method returns null and the
        // attribute is dropped.
        string? extra = c.Clase?.Invoke(fila);
        string clase = string.Join(' ',
            new[] { c.EsNumero ? "num" : null, extra }.Where(x => x is not null));
        return clase.Length > 0 ? clase : null;
    }

    /// <summary>El valor con su presentación: porcentaje, número, fecha, o tal cual.</summary>
    private static string Formatear(Columna<T> c, T fila)
    {
        // Case order matters. A double is shown as a percentage with one decimal only when the
        // column is Porcentaje; any other double, and any long or decimal, falls through to plain
        // ToString. A DateTime is converted to local time before the short date-and-time pattern
        // is applied, and null shows a dash.
        object? valor = c.Valor(fila);
        return valor switch
        {
            null => "—",
            double d when c.Tipo == TipoColumna.Porcentaje => Formato.Porcentaje(d, CultureInfo.CurrentCulture, 1),
            int i => Formato.Numero(i, CultureInfo.CurrentCulture),
            DateTime fecha => fecha.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
            DateOnly dia => dia.ToString("d", CultureInfo.CurrentCulture),
            _ => valor.ToString() ?? ""
        };
    }
}
