namespace Galritor.Core.Importacion;

/// <summary>
/// Opciones de una importación.
/// </summary>
public sealed record OpcionesImportacion
{
    /// <summary>Columna del fichero a la que corresponde cada campo.</summary>
    public required IReadOnlyDictionary<int, string> Mapeo { get; init; }

    public bool PrimeraLineaTitulos { get; init; } = true;

    /// <summary>Lista a la que se añade; si es nulo, se usa <see cref="NuevaLista"/>.</summary>
    public int? IdLista { get; init; }

    /// <summary>Nombre de la lista nueva, si no se usa una que ya existe.</summary>
    public string? NuevaLista { get; init; }

    /// <summary>De dónde vienen los contactos.</summary>
    public string Origen { get; init; } = "";

    /// <summary>La base legal de la importación.</summary>
    public string BaseLegal { get; init; } = "";

    public bool DeclaraBaseLegal { get; init; }

    /// <summary>Si la base legal fuera el consentimiento, la fecha en que se dio.</summary>
    public DateTime? FechaConsentimiento { get; init; }

    /// <summary>Comprobar que el dominio del correo existe (DNS).</summary>
    public bool ComprobarDominios { get; init; } = true;

    public bool ImportarDudosas { get; init; }

    /// <summary>Corregir el correo tecleado donde se puede.</summary>
    public bool CorregirErratas { get; init; }

    /// <summary>Idioma asignado a los que vengan sin idioma, si es que se quiere que tengan uno.</summary>
    public string? IdiomaPorDefecto { get; init; }
}

/// <summary>Cómo quedó la importación, para poder enseñárselo a la operadora.</summary>
public sealed class InformeImportacion
{
    public int Nuevos { get; set; }
    public int YaExistentes { get; set; }
    public int SaltadosPorBaja { get; set; }
    public int Invalidas { get; set; }
    public int Duplicadas { get; set; }
    public int Vetados { get; set; }
    public int SinCorreo { get; set; }
    public int DudosasApartadas { get; set; }
    public int ErratasCorregidas { get; set; }
    public int NoCaben { get; set; }
    /// <summary>
    /// Always present and starts empty. It is filled in place rather than assigned.
    /// </summary>
    public List<string> EjemplosInvalidas { get; } = [];
    /// <summary>
    /// Null until set.
    /// </summary>
    public int? IdLista { get; set; }
}

/// <summary>Salida del análisis de un fichero: qué hay en cada fila.</summary>
public sealed class AnalisisImportacion
{
    /// <summary>
    /// Never null, since the list is only filled in place and never replaced.
    /// </summary>
    public List<FilaImportacion> Filas { get; } = [];

    /// <summary>
    /// Counts every row, whatever its class or doubt flag. Cuantas and the other counters rescan
    /// the whole list on each call.
    /// </summary>
    public int Total => Filas.Count;
    public int Cuantas(ClaseFila clase) => Filas.Count(f => f.Clase == clase);
    /// <summary>
    /// Evaluated lazily, so enumerating it again also shows rows added since. It ignores Clase, so
    /// a doubtful row of any class appears here.
    /// </summary>
    public IEnumerable<FilaImportacion> Dudosas => Filas.Where(f => f.Dudosa);

    /// <summary>Las que entrarían como nuevas pero tienen pinta de no ser una persona (buzón de equipo,
    /// «postmaster»…).</summary>
    public int Genericos => Filas.Count(f => f.Generico && f.Clase == ClaseFila.Nueva);

    /// <summary>Filas que no entran.</summary>
    public int NoCaben { get; set; }
}
