using System.Globalization;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Galritor.Core;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

/// <summary>Una copia ya hecha: dónde está, cuándo y cuánto pesa.</summary>
public sealed record CopiaGuardada(string Ruta, DateTime Fecha, long Bytes);

/// <summary>
/// Copias de seguridad del catalogo. Se guardan en la
/// carpeta <c>copias</c> de los datos del programa, con el
/// <c>VACUUM INTO</c> de SQLite, que escribe un fichero limpio y no
/// hay que parar nada; y si en los ajustes hay una carpeta donde
/// guardarlas, también se llevan ahí.
///
/// La restauración es a dos tiempos, porque la base no se cambia con el
/// programa abierto: <see cref="PrepararRestauracionAsync"/> pone el
/// fichero elegido en espera, y se aplica en el siguiente
/// arranque, antes de abrir ninguna conexión.
/// </summary>
public sealed class ServicioCopias
{
    public ServicioCopias(
        IDbContextFactory<ContextoLocal> fabrica,
        IEscritorio escritorio,
        OpcionesPrograma opciones,
        TimeProvider reloj,
        ILogger<ServicioCopias> log)
    {
        this.fabrica = fabrica;
        this.escritorio = escritorio;
        this.opciones = opciones;
        this.reloj = reloj;
        this.log = log;
    }

    /// <summary>
    /// Prefijo de todas las copias del programa. Sin él, "guardar en
    /// una carpeta" se convertía en podar los ZIP del usuario.
    /// </summary>
    public const string Prefijo = "galritor-";

    private const string Extension = ".zip";
    private const string NombreBase = "galritor.db";

    /// <summary>Fichero que se aplica antes de abrir la base la próxima vez.</summary>
    public const string Pendiente = "restaurar-al-abrir.db";

    private readonly IDbContextFactory<ContextoLocal> fabrica;
    private readonly IEscritorio escritorio;
    private readonly OpcionesPrograma opciones;
    private readonly TimeProvider reloj;
    private readonly ILogger<ServicioCopias> log;

    /// <summary>Carpeta donde quedan las copias del propio programa.</summary>
    public string CarpetaLocal => Path.Combine(escritorio.CarpetaDatos, "copias");

    /// <summary>Si todavía no hay copia de hoy.</summary>
    public async Task<bool> TocaAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);

        var dicho = await ajustes.TextoAsync("Copias.Ultima", ct);
        if (!DateTime.TryParse(dicho, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ultima))
        {
            return true;
        }

        return DateOnly.FromDateTime(ultima.ToLocalTime()) < DateOnly.FromDateTime(reloj.GetLocalNow().DateTime);
    }

    /// <summary>Hace la copia y devuelve dónde ha quedado.</summary>
    public async Task<string> HacerAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(CarpetaLocal);

        var nombre = Prefijo + reloj.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var temporal = Path.Combine(CarpetaLocal, nombre + ".db");
        var destino = Path.Combine(CarpetaLocal, nombre + Extension);

        // Primero un fichero ya consistente de la base, que eso solo
        // lo hace SQLite; luego se mete en el ZIP.
        await using (var bd = await fabrica.CreateDbContextAsync(ct))
        {
            await bd.Database.OpenConnectionAsync(ct);
            await using var orden = bd.Database.GetDbConnection().CreateCommand();
            orden.CommandText = "VACUUM INTO $ruta";
            orden.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$ruta", temporal));
            await orden.ExecuteNonQueryAsync(ct);
        }

        try
        {
            using (var zip = ZipFile.Open(destino, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(temporal, NombreBase, CompressionLevel.Optimal);
            }
        }
        finally
        {
            File.Delete(temporal);
        }

        await using (var bd = await fabrica.CreateDbContextAsync(ct))
        {
            var ajustes = new Ajustes(bd);
            var carpeta = await ajustes.TextoAsync("Copias.Carpeta", ct);

            if (carpeta.Length > 0)
            {
                try
                {
                    Directory.CreateDirectory(carpeta);
                    File.Copy(destino, Path.Combine(carpeta, Path.GetFileName(destino)), true);
                    Podar(carpeta);
                }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
                {
                    // La carpeta del ajuste puede no existir o no tener
                    // permiso; eso no debe perder la copia local.
                    log.LogWarning(exc, "No se ha podido dejar la copia en la carpeta elegida");
                }
            }

            await ajustes.GuardarAsync("Copias.Ultima",
                reloj.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture), ct);
        }

        Podar(CarpetaLocal);
        return destino;
    }

    /// <summary>Copias que hay guardadas en local, más recientes primero.</summary>
    public IReadOnlyList<CopiaGuardada> Locales() => Leer(CarpetaLocal);

    /// <summary>
    /// Deja la copia elegida para aplicarse al reiniciar, con una copia del
    /// estado actual por si había ido a mal. Es lo que hace pedir la
    /// restauración: nada de esto toca la base con el programa abierto.
    /// </summary>
    public async Task PrepararRestauracionAsync(string rutaCopia, CancellationToken ct = default)
    {
        // La base de la copia elegida sale antes: la copia de abajo poda las
        // antiguas, y la elegida puede ser justo la que sobra.
        var pendiente = Path.Combine(escritorio.CarpetaDatos, Pendiente);
        using (var zip = ZipFile.OpenRead(rutaCopia))
        {
            var entrada = zip.GetEntry(NombreBase)
                ?? throw new InvalidDataException(rutaCopia);

            entrada.ExtractToFile(pendiente + ".tmp", true);
        }

        // Antes de machacarla, que de eso también se vuelve.
        await HacerAsync(ct);

        File.Move(pendiente + ".tmp", pendiente, true);
    }

    /// <summary>
    /// Aplica la restauración si la hay. Se llama antes de abrir la base,
    /// así que nadie tiene el fichero cogido.
    /// </summary>
    public static bool AplicarRestauracionPendiente(string carpetaDatos)
    {
        var pendiente = Path.Combine(carpetaDatos, Pendiente);
        if (!File.Exists(pendiente))
        {
            return false;
        }

        var destino = Path.Combine(carpetaDatos, NombreBase);

        // Sin esto, SQLite abriría la base nueva con el WAL viejo
        // encima y la copia no serviría de nada.
        foreach (var resto in new[] { destino + "-wal", destino + "-shm" })
        {
            if (File.Exists(resto))
            {
                File.Delete(resto);
            }
        }

        File.Move(pendiente, destino, true);
        return true;
    }

    /// <summary>
    /// Borra lo que sobra de la copia en esa carpeta. Solo los ficheros que
    /// el programa generó: un barrido por extensión se llevaría los ZIP
    /// del usuario.
    /// </summary>
    private void Podar(string carpeta)
    {
        foreach (var c in Leer(carpeta).Skip(opciones.CopiasQueSeGuardan))
        {
            try
            {
                File.Delete(c.Ruta);
            }
            catch (IOException exc)
            {
                log.LogWarning(exc, "No se ha podido borrar una copia antigua");
            }
        }
    }

    private static List<CopiaGuardada> Leer(string carpeta)
    {
        if (!Directory.Exists(carpeta))
        {
            return [];
        }

        var dir = new DirectoryInfo(carpeta);
        return dir.EnumerateFiles(Prefijo + "*" + Extension)
            .Select(f => new CopiaGuardada(f.FullName, f.LastWriteTimeUtc, f.Length))
            .OrderByDescending(c => c.Fecha)
            .ToList();
    }
}
