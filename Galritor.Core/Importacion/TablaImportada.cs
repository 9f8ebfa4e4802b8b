namespace Galritor.Core.Importacion;

/// <summary>Una tabla que se ha leído de un fichero que <i>no</i> es una configuración
/// de Galritor: un CSV o un Excel de direcciones de destino cualesquiera. Lo único que
/// se sabe de ella es lo que se ve en el fichero: las celdas, el separador, la codificación.
/// <para>Deliberadamente sin tipos: las columnas de origen no se pueden adivinar.</para>
/// </summary>
public sealed class TablaImportada
{
    /// <summary>Cada fila, celda por celda, ya sin el espaciado de los extremos.
    /// Las filas pueden tener distinto número de celdas: ver <see cref="Celda"/>.</summary>
    public List<string[]> Filas { get; init; } = new();

    /// <summary>El fichero de origen. Vacío cuando la tabla llega de otro sitio.</summary>
    public string Origen { get; init; } = "";

    /// <summary>El separador que se ha encontrado; <c>null</c> en un <c>XLSX</c>, que no usa ninguno.</summary>
    public char? Separador { get; init; }

    /// <summary><c>null</c> en un <c>XLSX</c>, que es binario y no tiene codificación de texto.</summary>
    public string? Codificacion { get; init; }

    /// <summary>El número de celdas de la fila más larga.</summary>
    public int Columnas
    {
        // CSV rows can vary in length, so the widest row sets the count.
        get => Filas.Count == 0 ? 0 : Filas.Max(f => f.Length);
    }

    /// <summary>Si la primera fila parece unos títulos y no unos datos: ninguna de sus
    /// celdas lleva una arroba. Es solo una sugerencia: el <c>primeraLineaTitulos</c>
    /// que se pasa a <see cref="Datos(bool)"/> lo decide el llamador.</summary>
    public bool PareceConTitulos { get; init; }

    /// <summary>Las filas de datos: se quita la primera si son títulos.</summary>
    public IEnumerable<string[]> Datos
        (bool primeraLineaTitulos) => Filas.Skip(primeraLineaTitulos ? 1 : 0);

    /// <summary>
    /// A column past the end of a short row reads as "". A row index out of range still throws.
    /// </summary>
    public string Celda(int fila, int columna) => columna < Filas[fila].Length ? Filas[fila][columna] : "";
}
