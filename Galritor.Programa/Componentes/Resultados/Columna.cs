using Microsoft.AspNetCore.Components;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes.Resultados;

/// <summary>
/// Una columna de un resultado: lo que se muestra —el contenido, la cifra con su unidad, el píldora,
/// el enlace— se construye aparte; aquí va el dato con su tipo y el nombre que se lee.
/// </summary>
public sealed class Columna<T>(string titulo, TipoColumna tipo, Func<T, object?> valor)
{
    public string Titulo => titulo;
    public TipoColumna Tipo => tipo;
    public bool EsNumero => tipo is TipoColumna.Entero or TipoColumna.Porcentaje;

    /// <summary>Cómo se pinta la celda cuando hace falta más que la cifra.</summary>
    public Func<T, RenderFragment>? Celda { get; init; }
    public Func<T, string?>? Clase { get; init; }

    public object? Valor(T fila) => valor(fila);

    /// <summary>El dato tal cual para la hoja de cálculo: el porcentaje entero (el archivo guarda lo que se ve).</summary>
    public object? Exportar(T fila)
    {
        var dato = valor(fila);
        return dato switch
        {
            double n when tipo == TipoColumna.Porcentaje => Math.Round(n * 100, 1),
            // A la zona local: la hoja recibe la misma hora que el resto de la pantalla.
            DateTime f => f.ToLocalTime(),
            _ => dato,
        };
    }
}

/// <summary>Las columnas de un resultado, listas para pintar y para exportar.</summary>
public static class Columnas
{
    /// <summary>El resultado como tabla exportable: cabeceras y filas con su dato crudo.</summary>
    public static TablaExportable Exportable<T>(string nombre, IReadOnlyList<Columna<T>> columnas, IEnumerable<T> filas) =>
        new(nombre, columnas.Select(c => c.Tipo == TipoColumna.Porcentaje ? c.Titulo + " (%)" : c.Titulo).ToList(),
            [.. filas.Select(f => (IReadOnlyList<object?>)columnas.Select(c => c.Exportar(f)).ToList())]);
}
