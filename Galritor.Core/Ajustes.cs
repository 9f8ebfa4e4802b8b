using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core;

/// <summary>Acceso a <c>Configuracion</c>: lee y escribe claves, y protege o desprotege los secretos con el protector que se le pase.</summary>
public sealed class Ajustes
{
    private readonly ContextoLocal bd;

    public Ajustes(ContextoLocal bd) => this.bd = bd;

    /// <summary>Texto de una clave (<c>Configuracion</c>); el valor por defecto de <see cref="ClavesAjustes.PorDefecto"/> si no existe. Lo devuelve tal como está guardado.</summary>
    public async Task<string> TextoAsync(string clave, CancellationToken ct = default) =>
        await bd.Configuracion.AsNoTracking()
            .Where(c => c.Clave == clave)
            .Select(c => c.Valor)
            .FirstOrDefaultAsync(ct)
        ?? ClavesAjustes.PorDefecto.GetValueOrDefault(clave, string.Empty);

    public async Task<int> EnteroAsync(string clave, CancellationToken ct = default) =>
        int.TryParse(await TextoAsync(clave, ct), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : int.Parse(ClavesAjustes.PorDefecto.GetValueOrDefault(clave, "0"),
                System.Globalization.CultureInfo.InvariantCulture);

    public async Task<bool> SiNoAsync(string clave, CancellationToken ct = default) =>
        await EnteroAsync(clave, ct) == 1;

    /// <summary>Escribe una clave: el protector debe haberla envuelto ya si era un secreto.</summary>
    public async Task GuardarAsync(string clave, string valor, CancellationToken ct = default)
    {
        await bd.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO Configuracion (Clave, Valor) VALUES ({clave}, {valor})
            ON CONFLICT(Clave) DO UPDATE SET Valor = excluded.Valor
            """, ct);
        if (bd.ChangeTracker.HasChanges())
            await bd.SaveChangesAsync(ct);
    }

    /// <summary>Lo mismo que <see cref="GuardarAsync"/>.</summary>
    public Task DefinirAsync(string clave, string valor, CancellationToken ct = default) =>
        GuardarAsync(clave, valor, ct);

    /// <summary>El idioma elegido para la interfaz (<see cref="ClavesAjustes.IdiomaInterfaz"/>), normalizado; el de
    /// <see cref="TextosCore.IdiomaInterfaz"/> si no hay uno válido.</summary>
    public async Task<string> IdiomaAsync(CancellationToken ct = default) =>
        Idiomas.Normalizar(await TextoAsync(ClavesAjustes.IdiomaInterfaz, ct)) ?? TextosCore.IdiomaInterfaz;

    /// <summary>El prefijo de la instalación: lo crea y guarda si falta o no es válido.</summary>
    public async Task<string> PrefijoInstalacionAsync(CancellationToken ct = default)
    {
        var prefijo = await TextoAsync("Instalacion.Prefijo", ct);
        if (TokensSeguimiento.EsPrefijoValido(prefijo))
            return prefijo;
        prefijo = TokensSeguimiento.NuevoPrefijo();
        await GuardarAsync("Instalacion.Prefijo", prefijo, ct);
        return prefijo;
    }

    /// <summary>Opciones de <see cref="TokensSeguimiento"/>: URL base, clave de firma en claro e identificador de la instalación.</summary>
    public async Task<OpcionesSeguimiento> SeguimientoAsync(
        IProtectorSecretos secretos, CancellationToken ct = default) => new()
        {
            UrlBase       = await TextoAsync("Seguimiento.UrlBase", ct),
            ClaveFirma    = secretos.Desproteger(await TextoAsync("Seguimiento.Clave", ct)),
            Instalacion   = await TextoAsync("Instalacion.Id", ct)
        };

    /// <summary>Un secreto guardado en <c>Configuracion</c>, ya en claro.</summary>
    public async Task<string> SecretoAsync(
        string clave, IProtectorSecretos secretos, CancellationToken ct = default) =>
        secretos.Desproteger(await TextoAsync(clave, ct));

    /// <summary>Guarda un secreto protegido.</summary>
    public Task GuardarSecretoAsync(
        string clave, string valor, IProtectorSecretos secretos, CancellationToken ct = default) =>
        GuardarAsync(clave, secretos.Proteger(valor), ct);

}
