using Galritor.Datos;
using Galritor.Datos.Modelo;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Galritor.Tests.Datos;

public sealed class BaseLocalTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("galritor-datos-").FullName;

    private ContextoLocal Abrir() => new(BaseLocal.Opciones(BaseLocal.Cadena(Path.Combine(_carpeta, "galritor.db"))));

    private static string Esquema(ContextoLocal bd) =>
        bd.Database.SqlQueryRaw<string>("SELECT group_concat(sql, ';') AS Value FROM sqlite_master").Single();

    [Fact]
    public async Task PrepararCreaLasTablasYGuardaFechasEnTicksUtc()
    {
        var alta = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc);
        var baja = new DateTime(2026, 4, 2, 10, 0, 0, DateTimeKind.Local);
        string esquema;
        await using (var bd = Abrir())
        {
            await BaseLocal.PrepararAsync(bd);
            var tablas = bd.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
            Assert.All(bd.Model.GetEntityTypes(), t => Assert.Contains(t.GetTableName(), tablas));
            bd.Contactos.Add(new Contacto
            {
                Email = "ana@ejemplo.es", EmailNorm = "ana@ejemplo.es", Dominio = "ejemplo.es", Token = "t1",
                Alta = alta, Baja = baja, Personalizados = { ["Sector"] = "Textil" }
            });
            await bd.SaveChangesAsync();
            esquema = Esquema(bd);
        }

        await using (var bd = Abrir())
        {
            await BaseLocal.PrepararAsync(bd);
            Assert.Equal(esquema, Esquema(bd));
            var c = await bd.Contactos.SingleAsync();
            Assert.Equal(alta, c.Alta);
            Assert.Equal(DateTimeKind.Utc, c.Alta.Kind);
            Assert.Equal(baja.ToUniversalTime(), c.Baja);
            Assert.Equal("Textil", c.Personalizados["sector"]);
            Assert.Equal(alta.Ticks, bd.Database.SqlQueryRaw<long>("SELECT Alta AS Value FROM Contactos").Single());
            Assert.Equal("Textil", bd.Database.SqlQueryRaw<string>(
                "SELECT json_extract(Personalizados, '$.Sector') AS Value FROM Contactos").Single());
        }
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_carpeta, true);
    }
}
