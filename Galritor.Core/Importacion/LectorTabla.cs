using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using ClosedXML.Excel;

using CsvHelper;
using CsvHelper.Configuration;

namespace Galritor.Core.Importacion;

/// <summary>
/// Lee un fichero de direcciones de destino <i>ajeno</i>: un CSV con el separador y la
/// codificación que sean, o un libro <c>XLSX</c>. Un fichero que viene de otra aplicación
/// — Outlook, Excel, un <c>CSV</c> de <c>UTF-8 con BOM</c> — sale con lo que le apetece.
/// Por eso se lee viendo qué trae, y no a ciegas.
/// <para>Se toma una muestra de las primeras líneas no vacías y con ella se deciden el
/// separador y la codificación; la primera fila parece de títulos si ninguna celda lleva arroba.</para>
/// </summary>
public static class LectorTabla
{
    /// <summary>Los separadores que se prueban en la muestra: punto y coma, coma,
    /// tabulador y tubería. Con eso se resuelve la inmensa mayoría de los ficheros
    /// que un cliente exporta «a mano».</summary>
    private static readonly char[] Separadores = [';', ',', '\t', '|'];

    /// <summary>
    /// GetEncoding(1252) in Decodificar needs the code-pages provider registered first.
    /// </summary>
    static LectorTabla() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Lee un fichero según su extensión: <c>XLSX</c> o <c>XLSM</c> como libro
    /// de Excel, <c>XLS</c> se rechaza, y lo demás como texto separado.</summary>
    public static async Task<TablaImportada> LeerFicheroAsync
        (string ruta, CancellationToken ct = default)
    {
        // The extension is lowercased so ".XLSX" matches as well.
        var extension = Path.GetExtension(ruta).ToLowerInvariant();
        // LeerExcel is synchronous, so it runs off the caller's thread. ct can only stop it from
        // starting.
        if (extension is ".xlsx" or ".xlsm") return await Task.Run(() => LeerExcel(ruta), ct);
        // The extension alone is enough to reject the file, without reading it.
        if (extension == ".xls") throw new FicheroNoValidoException("Importar.XlsAntiguo");

        // The whole file is read as bytes so that Decodificar can inspect the BOM.
        var bytes = await File.ReadAllBytesAsync(ruta, ct);
        var (texto, codificacion) = Decodificar(bytes);
        return LeerTexto(texto, Path.GetFileName(ruta), codificacion);
    }

    /// <summary>Un texto separado: el separador se decide con las primeras 20 líneas no
    /// vacías, y se descartan las filas sin ninguna celda con contenido.</summary>
    public static TablaImportada LeerTexto(string texto, string origen = "", string? codificacion = null)
    {
        // Only CRLF and LF split lines here. This sample only decides the separator; the parser
        // below reads the full text.
        var lineas = texto.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Take(20)
            .ToList();

        // Text that is empty or only whitespace has no line to sample.
        if (lineas.Count == 0) throw new FicheroNoValidoException("Importar.Vacio");

        var separador = DetectarSeparador(lineas);
        // HasHeaderRecord is false, so the title row comes back as data and PareceConTitulos
        // decides about it. Null handlers stop malformed quotes or short rows from throwing.
        var configuracion = new CsvConfiguration(CultureInfo.InvariantCulture) {
            Delimiter = separador.ToString(),
            HasHeaderRecord = false,
            BadDataFound = null,
            MissingFieldFound = null,
            IgnoreBlankLines = true,
            TrimOptions = TrimOptions.Trim,
            DetectColumnCountChanges = false
        };

        var filas = new List<string[]>();
        using (var lector = new StringReader(texto))
        using (var parser = new CsvParser(lector, configuracion))
        {
            while (parser.Read())
            {
                // A null Record becomes an empty row, which the next line drops.
                var celdas = parser.Record?.Select(Limpiar).ToArray() ?? [];
                if (celdas.Any(c => c.Length > 0)) filas.Add(celdas);
            }
        }

        if (filas.Count == 0) throw new FicheroNoValidoException("Importar.Vacio");
        return new TablaImportada {
            Filas = filas,
            Origen = origen,
            Separador = separador,
            Codificacion = codificacion,
            PareceConTitulos = !filas[0].Any(c => c.Contains('@', StringComparison.Ordinal))
        };
    }

    /// <summary>Un <c>XLSX</c>: la primera hoja con celdas usadas, cada celda con su valor
    /// ya formateado, y sin las filas vacías.</summary>
    private static TablaImportada LeerExcel(string ruta)
    {
        using var libro = new XLWorkbook(ruta);
        var hoja = libro.Worksheets.FirstOrDefault(h => h.RangeUsed() is not null)
                   ?? throw new FicheroNoValidoException("Importar.Vacio");
        // Not null here, because the sheet was chosen for having a used range.
        var rango = hoja.RangeUsed()!;
        var columnas = rango.ColumnCount();

        var filas = new List<string[]>(rango.RowCount());
        foreach (var fila in rango.Rows())
        {
            // Every row gets the full range width, so only CSV rows can differ in length.
            var celdas = new string[columnas];

            for (var i = 0; i < columnas; i++)
                celdas[i] = Limpiar(fila.Cell(i + 1).GetFormattedString());

            if (celdas.Any(c => c.Length > 0)) filas.Add(celdas);
        }

        if (filas.Count == 0) throw new FicheroNoValidoException("Importar.Vacio");
        return new TablaImportada {
            Filas = filas,
            Origen = Path.GetFileName(ruta),
            PareceConTitulos = !filas[0].Any(c => c.Contains('@', StringComparison.Ordinal))
        };
    }

    /// <summary>El texto y el nombre de la codificación. Un BOM gana a todo; sin BOM se
    /// prueba con UTF-8 <i>estricto</i> y, si el fichero no es UTF-8 válido, se lee como
    /// Windows-1252, la de Excel en castellano.</summary>
    public static (string Texto, string Codificacion) Decodificar(byte[] bytes)
    {
        if (bytes is [0xEF, 0xBB, 0xBF, ..])
            return (new UTF8Encoding(false).GetString(bytes, 3, bytes.Length - 3), "UTF-8");

        if (bytes is [0xFF, 0xFE, ..])
            return (Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2), "UTF-16");

        if (bytes is [0xFE, 0xFF, ..])
            return (Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2), "UTF-16BE");

        try
        {
            // The strict encoder throws on invalid bytes instead of substituting them, which is
            // what triggers the fallback.
            return (new UTF8Encoding(false, true).GetString(bytes), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            return (Encoding.GetEncoding(1252).GetString(bytes), "Windows-1252");
        }
    }

    /// <summary>El separador: el que aparece el mismo número de veces, y al menos una, en
    /// cada línea de la muestra, que es como se distingue de las comas en los nombres
    /// («Pérez, Ana») y demás. Si ninguno cumple esto (una columna sola), el que más
    /// aparece en la primera línea.</summary>
    public static char DetectarSeparador(IReadOnlyList<string> lineas)
    {
        // Requires at least one line, since element [0] is read. LeerTexto guarantees that.
        var muestra = lineas.Take(10).ToList();

        var porConsistencia = Separadores
            .Select(s => (Caracter: s, Apariciones: muestra.Select(l => l.Count(c => c == s)).ToList()))
            .Where(x => x.Apariciones[0] > 0 && x.Apariciones.All(n => n == x.Apariciones[0]))
            .OrderByDescending(x => x.Apariciones[0])
            .ToList();

        if (porConsistencia.Count > 0) return porConsistencia[0].Caracter;

        // When nothing appears at all, every count is zero and ';' comes first.
        return Separadores.OrderByDescending(s => muestra[0].Count(c => c == s)).First();
    }

    /// <summary>Quita espacios y comillas de los extremos y cambia los espacios duros por normales.</summary>
    private static string Limpiar(string valor)
        => valor.Trim().Trim('"').Trim().Replace('\u00A0', ' ');
}
