/*
 * Packs the local SQLite database into a single zip file with a JSON manifest, and unpacks such a
 * file so it can be restored on another machine. Export takes a VACUUM INTO snapshot into a temp
 * file, rewrites the secret columns there, then zips the snapshot beside the manifest, so the live
 * database keeps its values. With a password, each secret moves from the machine protector to
 * AES-GCM under a PBKDF2 key whose salt and iteration count travel in the manifest. Without a
 * password, secrets are cleared in the copy. Restore reverses this: it extracts to a temp file,
 * decrypts with the manifest's parameters, protects again for this machine and copies the result
 * into the data folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Seguridad;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

/// <summary>
/// La base como copia de seguridad portable: la base entera dentro de un archivo único que no
/// depende del equipo. El manifiesto es cabecera legible sin descifrar; los secretos se cifran
/// con la contraseña de la exportación.
/// </summary>
public sealed class ServicioExportacion(IDbContextFactory<ContextoLocal> fabrica,
    IProtectorSecretos secretos, IEscritorio escritorio, TimeProvider reloj) {

    public const string Extension = ".galritor";
    private const string NombreBase = "galritor.db";
    private const string NombreManifiesto = "manifiesto.json";
    /// <summary>
    /// Marks values encrypted with the export key; restore converts only values that carry it and
    /// clears any others.
    /// </summary>
    private const string Prefijo = "sz-exp:";
    private const int Iteraciones = 600_000;   // OWASP 2023 para PBKDF2-HMAC-SHA256

    // Los ajustes cuyo valor es un secreto propio, cifrados con el protector del equipo.
    public static readonly IReadOnlyList<string> AjustesSecretos = ["Api.Secreto", "Seguimiento.Clave", "Licencia.Codigo"];

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task ExportarAsync(string destino, string? contrasena, CancellationToken ct = default) {
        // A GUID-named temp file keeps concurrent exports from colliding and is removed in the
        // finally block.
        string temporal = Path.Combine(Path.GetTempPath(), $"galritor-exportacion-{Guid.NewGuid():N}.db");
        try {
            // Una instantánea consistente de la base, copiada con VACUUM INTO a un archivo aparte.
            await using (var bd = await fabrica.CreateDbContextAsync(ct)) {
                // Opening the connection explicitly makes the raw command run on the context's own
                // connection.
                await bd.Database.OpenConnectionAsync(ct);
                await using var orden = bd.Database.GetDbConnection().CreateCommand();
                orden.CommandText = "VACUUM INTO $ruta";
                orden.Parameters.Add(new SqliteParameter("$ruta", temporal));
                await orden.ExecuteNonQueryAsync(ct);
            }

            // A random 16-byte salt is created only for a non-empty password; null or empty means
            // no key at all.
            byte[]? sal = string.IsNullOrEmpty(contrasena) ? null : RandomNumberGenerator.GetBytes(16);
            byte[]? clave = sal is null ? null : Clave(contrasena!, sal);
            // Each secret is unprotected with the machine protector and re-encrypted with the
            // derived key; when there is no key the lambda returns null, so the copy carries no
            // secrets.
            await CambiarSecretosAsync(temporal, s => clave is null ? null : Cifrar(secretos.Desproteger(s), clave), ct);

            // The manifest records format version 1, the application version, the UTC time,
            // whether secrets are encrypted, and the Base64 salt and iteration count that restore
            // needs.
            var manifiesto = new ManifiestoExportacion(
                1, escritorio.Version, reloj.GetUtcNow().UtcDateTime,
                clave is not null, sal is null ? null : Convert.ToBase64String(sal), Iteraciones);

            // ZipArchiveMode.Create opens the file as new and would fail on an existing one.
            if (File.Exists(destino)) {
                File.Delete(destino);
            }
            using var zip = ZipFile.Open(destino, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(temporal, NombreBase, CompressionLevel.Optimal);
            // Declared after the archive, this stream is disposed first, so the manifest entry is
            // closed before the archive writes its directory.
            await using var flujo = zip.CreateEntry(NombreManifiesto).Open();
            await JsonSerializer.SerializeAsync(flujo, manifiesto, Json, ct);
        } finally {
            // Pooled connections can hold the temp file open, and that would make the delete fail.
            SqliteConnection.ClearAllPools();   // libera el archivo aunque algo falle antes
            if (File.Exists(temporal)) {
                File.Delete(temporal);
            }
        }
    }

    public static async Task<ManifiestoExportacion> LeerManifiestoAsync(string ruta, CancellationToken ct = default) {
        using var zip = ZipFile.OpenRead(ruta);
        // The manifest is treated as the file's signature; a zip without it is rejected with the
        // path as message.
        var entrada = zip.GetEntry(NombreManifiesto) ?? throw new InvalidDataException(ruta);
        await using var flujo = entrada.Open();
        return await JsonSerializer.DeserializeAsync<ManifiestoExportacion>(flujo, Json, ct)
            ?? throw new InvalidDataException(ruta);
    }

    /// <summary>
    /// Deja la base de la copia en la carpeta de datos para aplicarla al abrir, con los secretos
    /// descifrados con la contraseña y protegidos de nuevo por este equipo.
    /// </summary>
    public async Task PrepararRestauracionAsync(string ruta, string? contrasena, CancellationToken ct = default) {
        ManifiestoExportacion manifiesto = await LeerManifiestoAsync(ruta, ct);

        string temporal = Path.Combine(Path.GetTempPath(), $"galritor-restauracion-{Guid.NewGuid():N}.db");
        try {
            using (var zip = ZipFile.OpenRead(ruta)) {
                (zip.GetEntry(NombreBase) ?? throw new InvalidDataException(ruta))
                    .ExtractToFile(temporal, overwrite: true);
            }
            byte[]? clave = null;
            // A missing password fails here, while a wrong one fails in Descifrar with the same
            // exception.
            if (manifiesto.ConContrasenas) {
                if (string.IsNullOrEmpty(contrasena)) {
                    throw new ContrasenaExportacionException();
                }
                // It uses the iteration count stored in the manifest, not the constant, so files
                // written with another count derive the same key.
                clave = Clave(contrasena, Convert.FromBase64String(manifiesto.Sal!), manifiesto.Iteraciones);
            }
            await CambiarSecretosAsync(temporal, s => clave is not null && s.StartsWith(Prefijo, StringComparison.Ordinal)
                ? secretos.Proteger(Descifrar(s, clave)) : null, ct);

            // Overwrites any restore copy already waiting in the data folder.
            File.Copy(temporal, Path.Combine(escritorio.CarpetaDatos, "restaurar-al-abrir.db"), overwrite: true);
        } finally {
            SqliteConnection.ClearAllPools();
            if (File.Exists(temporal)) {
                File.Delete(temporal);
            }
        }
    }

    /// <summary>Cambia los secretos de la base indicada dejando íntegro el resto de cada fila.</summary>
    private static async Task CambiarSecretosAsync(string rutaBase, Func<string, string?> cambio, CancellationToken ct) {
        // Pooling is off so that no connection to the temp file lingers after the context is
        // disposed.
        var builder = new SqliteConnectionStringBuilder(BaseLocal.Cadena(rutaBase)) { Pooling = false };
        await using var bd = new ContextoLocal(BaseLocal.Opciones(builder.ToString()));
        foreach (var remitente in await bd.Remitentes.ToListAsync(ct)) {
            remitente.ContrasenaCifrada = string.IsNullOrEmpty(remitente.ContrasenaCifrada)
                ? null : cambio(remitente.ContrasenaCifrada);
            remitente.ImapContrasenaCifrada = string.IsNullOrEmpty(remitente.ImapContrasenaCifrada)
                ? null : cambio(remitente.ImapContrasenaCifrada);
        }
        // Only the settings named in AjustesSecretos are rewritten; empty values become null
        // without calling the transform.
        foreach (var ajuste in await bd.Configuracion.Where(c => AjustesSecretos.Contains(c.Clave)).ToListAsync(ct)) {
            ajuste.Valor = string.IsNullOrEmpty(ajuste.Valor) ? null : cambio(ajuste.Valor);
        }
        await bd.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A 32-byte key gives AES-256.
    /// </summary>
    private static byte[] Clave(string contrasena, byte[] sal, int iteraciones = Iteraciones)
        => Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(contrasena), sal, iteraciones, HashAlgorithmName.SHA256, 32);

    private static string Cifrar(string texto, byte[] clave) {
        // A fresh random nonce for every value, so equal secrets produce different ciphertexts.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] datos = System.Text.Encoding.UTF8.GetBytes(texto);
        byte[] cifrado = new byte[datos.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(clave, tag.Length);
        aes.Encrypt(nonce, datos, cifrado, tag);
        // Layout is nonce, tag, ciphertext: a 5-byte secret gives 12 + 16 + 5 = 33 bytes, or 44
        // Base64 characters after the prefix.
        byte[] paquete = [.. nonce, .. tag, .. cifrado];
        return Prefijo + Convert.ToBase64String(paquete);
    }

    private static string Descifrar(string valor, byte[] clave) {
        byte[] paquete = Convert.FromBase64String(valor[Prefijo.Length..]);
        int nonce = AesGcm.NonceByteSizes.MaxSize, tag = AesGcm.TagByteSizes.MaxSize;
        // The plaintext length is whatever remains after the 12-byte nonce and the 16-byte tag.
        byte[] datos = new byte[paquete.Length - nonce - tag];
        try {
            using var aes = new AesGcm(clave, tag);
            aes.Decrypt(paquete.AsSpan(0, nonce), paquete.AsSpan(nonce + tag), paquete.AsSpan(nonce, tag), datos);
        } catch (AuthenticationTagMismatchException) {
            throw new ContrasenaExportacionException();
        }
        return System.Text.Encoding.UTF8.GetString(datos);
    }
}
