using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Contactos;

/// <summary>Una condición de un segmento. Los campos que son enumeraciones
/// se guardan por su nombre, lo que permite añadir valores sin romper quien guardó
/// un segmento con una versión anterior.</summary>
public sealed record CondicionSegmento(
    TipoCondicion Tipo,
    string? Valor = null,
    string? Campo = null,
    OperadorCampo Operador = OperadorCampo.Igual);

/// <summary>Una regla de segmento: redactada una vez y reutilizable. Se guarda
/// como JSON y se resuelve cada vez que se usa.</summary>
public sealed record DefinicionSegmento
{
    /// <summary>
    /// Enums are written by name and null properties are left out, so optional fields do not appear
    /// in the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Las condiciones, que se combinarán según <see cref="Todas"/>.</summary>
    public List<CondicionSegmento> Condiciones { get; init; } = [];

    /// <summary>Si todas deben cumplirse o basta con una.</summary>
    public bool Todas { get; init; } = true;

    public string ComoJson() => JsonSerializer.Serialize(this, Opciones);

    /// <summary>
    /// Blank text or a literal JSON null gives an empty definition, which matches every contact.
    /// </summary>
    public static DefinicionSegmento DesdeJson(string json) =>
        string.IsNullOrWhiteSpace(json)
            ? new DefinicionSegmento()
            : JsonSerializer.Deserialize<DefinicionSegmento>(json, Opciones) ?? new DefinicionSegmento();
}

/// <summary>Una condición que no se puede traducir: tipo desconocido, campo
/// inexistente o valor incompleto. Señalarlo evita devolver un público falso.</summary>
public sealed class CondicionNoValidaException(CondicionSegmento c)
    : ArgumentException(TextosCore.Interfaz(
        "Segmentos.CondicionNoValida", c.Tipo, c.Campo, c.Valor));

/// <summary>Los contactos que cumplen una definición, guardada o no.
///
/// Resuelve contra SQLite, dentro de la misma base que el resto: nada sale a un
/// servicio externo y el resultado no depende de la memoria disponible.
///
/// La definición se traduce a un único SQL con parámetros, no a varios viajes
/// con listas en memoria. Así un segmento de cien mil contactos no cruza la
/// aplicación fila a fila y la respuesta lleva la misma consulta que el resto
/// de la aplicación, con su filtro de eliminados y sus índices.</summary>
public sealed partial class Segmentos(ContextoLocal bd, TimeProvider reloj)
{
    /// <summary>
    /// Only these names are placed directly into SQL as column names. The lookup ignores case, and
    /// any other key is treated as a custom field.
    /// </summary>
    private static readonly Dictionary<string, string> Columnas =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["Email"] = nameof(Contacto.Email), ["Nombre"] = nameof(Contacto.Nombre),
        ["Apellidos"] = nameof(Contacto.Apellidos), ["Empresa"] = nameof(Contacto.Empresa),
        ["Cargo"] = nameof(Contacto.Cargo), ["Telefono"] = nameof(Contacto.Telefono),
        ["Ciudad"] = nameof(Contacto.Ciudad), ["Pais"] = nameof(Contacto.Pais),
        ["Web"] = nameof(Contacto.Web), ["Idioma"] = nameof(Contacto.Idioma),
        ["Dominio"] = nameof(Contacto.Dominio), ["OrigenDato"] = nameof(Contacto.OrigenDato),
        ["Observaciones"] = nameof(Contacto.Observaciones)
    };

    /// <summary>Los contactos que cumplen la definición, como consulta sin
    /// seguimiento y con su filtro de borrado incluido.</summary>
    public IQueryable<Contacto> Contactos(DefinicionSegmento d)
    {
        // No conditions means every non-deleted contact, whatever the value of Todas.
        if (d.Condiciones.Count == 0)
            return bd.Contactos.AsNoTracking();

        var parametros = new List<SqliteParameter>();
        // Select is lazy, so the parameters are only added when string.Join enumerates it. The
        // list must not be used before the SQL text has been built. Each condition is wrapped in
        // parentheses so its own OR cannot mix with the outer AND.
        var trozos = d.Condiciones.Select(c => "(" + Sql(c, parametros) + ")");

        var sql = "SELECT * FROM Contactos C WHERE " +
                  string.Join(d.Todas ? " AND " : " OR ", trozos);
        // EF composes AsNoTracking, Count or Select, and the entity's query filter, on top of this
        // raw SELECT. The $pN names here match those produced by AddParameter.
        return bd.Contactos.FromSqlRaw(sql, [.. parametros]).AsNoTracking();
    }

    public Task<int> ContarAsync(DefinicionSegmento d, CancellationToken ct = default) =>
        Contactos(d).CountAsync(ct);

    public Task<List<int>> IdsAsync(DefinicionSegmento d, CancellationToken ct = default) =>
        Contactos(d).Select(c => c.Id).ToListAsync(ct);

    /// <summary>Crea o actualiza un segmento guardado. Se guarda la regla y no la
    /// lista resuelta, así el segmento nunca queda desfasado.</summary>
    public async Task<int> GuardarAsync(string nombre, DefinicionSegmento d,
        int? id = null, CancellationToken ct = default)
    {
        // Validar antes de escribir: un segmento con una condición rota no debe
        // quedar guardado para aparecer como vacío al usarlo.
        foreach (var c in d.Condiciones)
            Sql(c, []);

        // An id that does not exist throws from FirstAsync; it never creates a new row.
        var fila = id is { } existente
            ? await bd.Segmentos.FirstAsync(x => x.Id == existente, ct)
            : bd.Segmentos.Add(new Segmento { FechaCreacion = reloj.GetUtcNow().UtcDateTime }).Entity;
        fila.Nombre = nombre.Trim();
        fila.Definicion = d.ComoJson();
        // A new row only gets its Id after SaveChangesAsync, so it must be read afterwards.
        await bd.SaveChangesAsync(ct);
        return fila.Id;
    }

    public async Task<DefinicionSegmento> LeerAsync(int id, CancellationToken ct = default) =>
        DefinicionSegmento.DesdeJson(await bd.Segmentos.AsNoTracking()
            .Where(s => s.Id == id).Select(s => s.Definicion).FirstAsync(ct));

    // ---------------------------------------------------------------------
    // Traducción a SQL.
    // ---------------------------------------------------------------------

    /// <summary>Traduce una condición a SQL, añadiendo sus valores como parámetros
    /// para no interpolar nunca datos del usuario en la consulta.</summary>
    private string Sql(CondicionSegmento c, List<SqliteParameter> p)
    {
        string AddParameter(object? valor)
        {
            // The name comes from the list count, so names stay unique across every condition that
            // shares the list. GuardarAsync passes a fresh list for each condition only to
            // validate it.
            var nombre = "$p" + p.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            p.Add(new SqliteParameter(nombre, valor));
            return nombre;
        }

        // El valor numérico de cualquier condición que lo use (estado, lista, etiqueta,
        // campaña, un número de días). Rechazarlo aquí evita igualar "abc" contra
        // un identificador y devolver un público falso en silencio.
        int ValorNumerico()
        {
            // A null value, non-integer text or a negative number all throw here.
            if (!int.TryParse(c.Valor, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0)
                throw new CondicionNoValidaException(c);
            return n;
        }

        // El instante de hace tantos días como indica el valor, en UTC y como ticks.
        string TicksHaceDias()
        {
            var hasta = reloj.GetUtcNow().UtcDateTime;
            // The value 30 gives now minus 30 days. A value larger than the days since year 1
            // makes AddDays throw ArgumentOutOfRangeException instead of
            // CondicionNoValidaException.
            hasta = hasta.AddDays(-ValorNumerico());
            return AddParameter(hasta.Ticks);
        }

        // Comparing NULL with ">=" is never true, so contacts without a date never match the "in
        // the last N days" conditions. NoAbrioEnDias includes them explicitly.
        return c.Tipo switch
        {
            TipoCondicion.Estado => "C.Estado = " + AddParameter(ValorNumerico()),
            TipoCondicion.EnLista => "EXISTS (SELECT 1 FROM ContactosListas L WHERE L.IdContacto = C.Id AND L.IdLista = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.NoEnLista => "NOT EXISTS (SELECT 1 FROM ContactosListas L WHERE L.IdContacto = C.Id AND L.IdLista = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.ConEtiqueta => "EXISTS (SELECT 1 FROM ContactosEtiquetas T WHERE T.IdContacto = C.Id AND T.IdEtiqueta = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.SinEtiqueta => "NOT EXISTS (SELECT 1 FROM ContactosEtiquetas T WHERE T.IdContacto = C.Id AND T.IdEtiqueta = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.EnCampana => "EXISTS (SELECT 1 FROM Suscripciones S WHERE S.IdContacto = C.Id AND S.Activa = 1 AND S.IdCampana = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.NoEnCampana => "NOT EXISTS (SELECT 1 FROM Suscripciones S WHERE S.IdContacto = C.Id AND S.Activa = 1 AND S.IdCampana = " + AddParameter(ValorNumerico()) + ")",
            TipoCondicion.AbrioEnDias => "C.UltimaAperturaHumana >= " + TicksHaceDias(),
            TipoCondicion.NoAbrioEnDias => "(C.UltimaAperturaHumana IS NULL OR C.UltimaAperturaHumana < " + TicksHaceDias() + ")",
            TipoCondicion.HizoClicEnDias => "C.UltimoClic >= " + TicksHaceDias(),
            TipoCondicion.RespondioEnDias => "C.UltimaRespuesta >= " + TicksHaceDias(),
            TipoCondicion.RecibioAlMenos => "C.TotalEnvios >= " + AddParameter(ValorNumerico()),
            TipoCondicion.AltaEnDias => "C.Alta >= " + TicksHaceDias(),
            TipoCondicion.Campo => Campo(c, AddParameter),
            _ => throw new CondicionNoValidaException(c)
        };
    }

    /// <summary>Traduce una comparación sobre un campo propio o personalizado.</summary>
    private static string Campo(CondicionSegmento c, Func<object?, string> parametro)
    {
        string columna;
        // A built-in column takes precedence over a custom key with the same name.
        if (c.Campo is not null && Columnas.TryGetValue(c.Campo, out var propio))
            columna = "C." + propio;
        else if (c.Campo is not null && ClaveValida().IsMatch(c.Campo))
            // La clave se valida antes de interpolarla entre comillas: no admite
            // nada que rompa la ruta.
            columna = "json_extract(C.Personalizados, '$.\"" + c.Campo + "\"')";
        else
            throw new CondicionNoValidaException(c);

        // The value is trimmed before use. Vacio and NoVacio ignore it, so they are the only
        // operators that accept it empty.
        var v = (c.Valor ?? "").Trim();
        if (v.Length == 0 && c.Operador is not (OperadorCampo.Vacio or OperadorCampo.NoVacio))
            throw new CondicionNoValidaException(c);

        // Igual, Contiene and EmpiezaPor never match NULL. Distinto and NoContiene treat NULL as
        // an empty string, so those contacts are included.
        return c.Operador switch
        {
            OperadorCampo.Igual => columna + " = " + parametro(v) + " COLLATE NOCASE",
            OperadorCampo.Distinto => "IFNULL(" + columna + ", '') <> " + parametro(v) + " COLLATE NOCASE",
            OperadorCampo.Contiene => columna + " LIKE " + parametro("%" + Escapar(v) + "%") + " ESCAPE '\\'",
            OperadorCampo.NoContiene => "IFNULL(" + columna + ", '') NOT LIKE " + parametro("%" + Escapar(v) + "%") + " ESCAPE '\\'",
            OperadorCampo.EmpiezaPor => columna + " LIKE " + parametro(Escapar(v) + "%") + " ESCAPE '\\'",
            OperadorCampo.Vacio => "IFNULL(" + columna + ", '') = ''",
            OperadorCampo.NoVacio => "IFNULL(" + columna + ", '') <> ''",
            _ => throw new CondicionNoValidaException(c)
        };
    }

    /// <summary>Escapa los comodines del LIKE para que un valor que contiene «%»
    /// o «_» no amplíe el resultado.</summary>
    private static string Escapar(string valor)
    {
        var sb = new StringBuilder(valor.Length);
        foreach (var ch in valor)
        {
            // Turns "50%" into "50\%", so with ESCAPE '\' only a literal percent sign matches. A
            // backslash is doubled as well.
            if (ch is '%' or '_' or '\\')
                sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // Forma admitida para la clave de un campo personalizado.
    [GeneratedRegex(@"^[\p{L}0-9_]{1,40}$")]
    private static partial Regex ClaveValida();
}
