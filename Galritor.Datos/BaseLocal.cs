/*
 * Builds the SQLite connection string and EF Core options for ContextoLocal, with the default
 * database file under the user's local application data folder. PrepararAsync migrates a context,
 * then tunes its database; the design-time factory reuses the same builders but targets a
 * temporary file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Galritor.Datos;

public static class BaseLocal
{
    public static string CarpetaDatos =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Galritor");

    public static string RutaPorDefecto => Path.Combine(CarpetaDatos, "galritor.db");

    /// <summary>
    /// ReadWriteCreate creates the file if it is absent, and ForeignKeys makes SQLite enforce
    /// foreign keys on each connection.
    /// </summary>
    public static string Cadena(string ruta) => new SqliteConnectionStringBuilder
    {
        DataSource = ruta,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Private,
        Pooling = true,
        ForeignKeys = true
    }.ToString();

    public static DbContextOptions<ContextoLocal> Opciones(string cadena) =>
        new DbContextOptionsBuilder<ContextoLocal>().UseSqlite(cadena).Options;

    public static async Task PrepararAsync(ContextoLocal bd, CancellationToken ct = default)
    {
        await bd.Database.MigrateAsync(ct);
        // This runs after migration. WAL mode is stored in the database file, while the
        // synchronous setting applies only to this connection.
        await bd.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;", ct);
    }
}

public sealed class FabricaDisenoLocal : IDesignTimeDbContextFactory<ContextoLocal>
{
    public ContextoLocal CreateDbContext(string[] args) =>
        new(BaseLocal.Opciones(BaseLocal.Cadena(Path.Combine(Path.GetTempPath(), "galritor-diseno.db"))));
}
