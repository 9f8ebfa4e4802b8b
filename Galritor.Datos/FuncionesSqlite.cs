using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Galritor.Datos;

/// <summary>
/// Registro único de las funciones SQL que la aplicación añade a SQLite.
///
/// Todas las conexiones a la base deben pasar por <see cref="Registrar"/> ANTES de que
/// EF Core las use. Se registra desde <see cref="ConnectionOpened"/> (e <see cref="ConnectionOpenedAsync"/>),
/// que se invoca justo después de abrirla.
/// <para>
/// Además, <see cref="CommandInitialized"/> comprueba si la conexión ya está registrada y,
/// si no lo está, registra la función, para que esté disponible en cualquier comando.
/// </para>
/// </summary>
public sealed class FuncionesSqlite : IDbConnectionInterceptor, IDbCommandInterceptor
{
    /// <summary>
    /// Besides being the interceptor, this is the placeholder value stored in Registradas.
    /// </summary>
    public static readonly FuncionesSqlite Instancia = new();

    /// <summary>
    /// Guarda las conexiones sobre las que se han registrado las funciones.
    /// El valor no se usa; ConditionalWeakTable solo sirve como conjunto de conexiones,
    /// porque un HashSet con referencias debiles no existe en .NET.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, object> Registradas = new();

    private FuncionesSqlite() { }

    /// <summary>
    /// Pliega tildes y diéresis a su letra base y deja el texto en minúsculas
    /// (leído-Leído-LEÍDO-leido-Leido pliega los cinco a "leido").
    /// </summary>
    public static string Plegar(string texto)
    {
        // Null and empty come back unchanged, so a SQL NULL passed to plegar stays NULL.
        if (string.IsNullOrEmpty(texto))
            return texto;

        var salida = new StringBuilder(texto.Length);
        foreach (var c in texto.Normalize(NormalizationForm.FormD))
        {
            // Under FormD an accented letter splits into its base letter plus a non-spacing mark,
            // so dropping the marks removes tildes and diaereses. ñ also splits into n plus a
            // tilde, so "año" folds to "ano".
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                salida.Append(char.ToLowerInvariant(c));
        }
        // Recomposes whatever combining sequences survive the filter.
        return salida.ToString().Normalize(NormalizationForm.FormC);
    }

    public static void Registrar(SqliteConnection conexion)
    {
        // Marked deterministic because the result depends only on the input. SQLite requires this
        // before the function can appear in an index expression.
        conexion.CreateFunction("plegar", (string? texto) => Plegar(texto!), isDeterministic: true);
        // AddOrUpdate rather than Add, because the same connection is registered again on every
        // reopen and Add throws on a key already present.
        Registradas.AddOrUpdate(conexion, Instancia);
    }

    public void ConnectionOpened(System.Data.Common.DbConnection connection, ConnectionEndEventData eventData)
    {
        if (connection is SqliteConnection sqlite)
            Registrar(sqlite);
    }

    public Task ConnectionOpenedAsync(System.Data.Common.DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        if (connection is SqliteConnection sqlite)
            Registrar(sqlite);
        return Task.CompletedTask;
    }

    public System.Data.Common.DbCommand CommandInitialized(CommandEndEventData eventData, System.Data.Common.DbCommand result)
    {
        // Commands on a closed connection are skipped here, since ConnectionOpened registers them
        // once they open.
        if (result.Connection is SqliteConnection sqlite && sqlite.State == System.Data.ConnectionState.Open)
        {
            // Registrar solo las conexiones que no están registradas todavía
            if (!Registradas.TryGetValue(sqlite, out _))
                Registrar(sqlite);
        }

        return result;
    }
}
