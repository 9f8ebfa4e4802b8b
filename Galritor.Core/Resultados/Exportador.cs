using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Galritor.Textos;

namespace Galritor.Core.Resultados;

/// <summary>Exportación de la hoja a CSV y a XLSX. En el CSV, la cara de los datos y el separador salen de la cultura del idioma
/// — <see cref="Idiomas.Cultura"/> —; va con BOM para que Excel lo abra en UTF-8 sin adivinar.</summary>
public static class Exportador
{
    /// <summary>El separador del CSV: el <b>punto y coma</b> si la cultura del idioma usa la coma como decimal (si no, no habría modo
    /// de distinguir una columna de otra); en las demás, la coma.</summary>
    public static string SeparadorCsv(string idioma) =>
        Idiomas.Cultura(idioma).NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";

    /// <summary>Escribe el CSV en <c>destino</c>; se mantiene abierto (quien lo llama decide si la respuesta queda en memoria o a disco).
    /// Con las <paramref name="titulos"/> <b>ya traducidos</b>, en el mismo orden que las <paramref name="filas"/>.</summary>
    public static async Task CsvAsync(
        Stream destino,
        IReadOnlyList<string> titulos,
        IEnumerable<IReadOnlyList<object>> filas,
        string idioma,
        CancellationToken ct = default)
    {
        var cultura = Idiomas.Cultura(idioma);
        // UTF8Encoding(true) writes the BOM. leaveOpen keeps destino usable after the writer is
        // disposed, so the caller can still rewind or read it.
        await using var escritor = new StreamWriter(destino, new UTF8Encoding(true), leaveOpen: true);
        await using var csv = new CsvWriter(escritor, new CsvConfiguration(cultura)
        {
            Delimiter = SeparadorCsv(idioma),
            // neutraliza =, +, -, @ al inicio de campo (fórmula maliciosa al abrir en Excel)
            InjectionOptions = InjectionOptions.Escape,
        });

        // The title row is written even when filas is empty, so an empty export still carries its
        // column headers.
        foreach (var titulo in titulos)
            csv.WriteField(titulo);
        await csv.NextRecordAsync();

        foreach (var fila in filas)
        {
            // Cancellation is checked once per row, before that row is written. Rows already
            // written stay in destino.
            ct.ThrowIfCancellationRequested();
            foreach (var valor in fila)
                csv.WriteField(Texto(valor, cultura));
            await csv.NextRecordAsync();
        }

        // Pushes the rows still buffered in the CSV writer out to destino before the method
        // returns.
        await csv.FlushAsync();
    }

    /// <summary>Escribe en <paramref name="destino"/> un XLSX con una hoja titulada <paramref name="hoja"/>, la cabecera en negrita y
    /// fija, y una fila por cada una de <paramref name="filas"/>.</summary>
    public static void Xlsx(Stream destino, string hoja, IReadOnlyList<string> titulos, IEnumerable<IReadOnlyList<object>> filas)
    {
        using var libro = new XLWorkbook();
        // The sheet name goes through Recortar, which drops the forbidden characters and cuts the
        // name to 31 characters.
        var ws = libro.AddWorksheet(Recortar(hoja, 31));

        // Los valores viajan con su tipo: un número es número y una fecha es fecha, para que Excel los ordene como tales.
        // Todo lo demás viaja como texto; un valor nulo deja la celda vacía.
        for (var c = 0; c < titulos.Count; c++)
            ws.Cell(1, c + 1).Value = titulos[c];
        ws.Row(1).Style.Font.Bold = true;
        var fila = 2;
        foreach (var valores in filas)
        {
            for (var c = 0; c < valores.Count; c++)
            {
                var celda = ws.Cell(fila, c + 1);
                // Types not listed here, such as float, short, enums or strings, fall to default.
                // They land as invariant-culture text, so Excel treats them as text and not as
                // numbers.
                switch (valores[c])
                {
                    case null:
                        break;
                    case int i:
                        celda.Value = i;
                        break;
                    case long l:
                        celda.Value = l;
                        break;
                    case double d:
                        celda.Value = d;
                        break;
                    case decimal m:
                        celda.Value = m;
                        break;
                    case bool b:
                        celda.Value = b;
                        break;
                    case DateTime dt:
                        celda.Value = dt;
                        celda.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                        break;
                    case DateOnly d:
                        // A DateOnly becomes midnight of that day so the cell holds a real Excel
                        // date. The format hides the time part.
                        celda.Value = d.ToDateTime(TimeOnly.MinValue);
                        celda.Style.DateFormat.Format = "yyyy-mm-dd";
                        break;
                    default:
                        celda.Value = Convert.ToString(valores[c], CultureInfo.InvariantCulture);
                        break;
                }
            }

            fila++;
        }

        ws.SheetView.FreezeRows(1);
        // Widths are measured over rows 1 to min(fila, 200) only. fila is already one past the
        // last data row, so with 5000 rows only the first 200 are measured, which keeps the cost
        // bounded on large sheets.
        ws.Columns().AdjustToContents(1, Math.Min(fila, 200));
        libro.SaveAs(destino);
    }

    /// <summary>Cómo sale cada valor en el CSV, todo en la cultura del idioma: los números con sus decimales y la coma de esa cultura
    /// (el separador del CSV manda lo demás, ver <see cref="SeparadorCsv"/>), las fechas y los enteros como los escriben en ella.</summary>
    private static string Texto(object? valor, CultureInfo cultura) => valor switch
    {
        null => "",
        DateTime f => f.ToString("g", cultura),
        DateOnly d => d.ToString("d", cultura),
        double d => Formato.Arreglar(d.ToString("0.####", cultura)),
        decimal m => Formato.Arreglar(m.ToString("0.####", cultura)),
        IFormattable formateable => Formato.Arreglar(formateable.ToString(null, cultura)),
        _ => valor.ToString() ?? "",
    };

    /// <summary>
    /// Example: "Ventas [Q1]" becomes "Ventas Q1", and "Resultados del trimestre completo" is cut
    /// to its first 31 characters.
    /// </summary>
    private static string Recortar(string nombre, int maximo)
    {
        // XLSX no admite []:*?/\ en los nombres de hoja; tampoco puede estar vacía y tiene un techo de 31 caracteres
        var limpio = new string(nombre.Where(c => "[]:*?/\\".IndexOf(c, StringComparison.Ordinal) < 0).ToArray()).Trim();
        // A name left empty by the cleanup would be rejected by XLSX, hence the fallback.
        if (limpio.Length == 0)
            limpio = "1";
        return limpio.Length <= maximo ? limpio : limpio[..maximo];
    }
}
