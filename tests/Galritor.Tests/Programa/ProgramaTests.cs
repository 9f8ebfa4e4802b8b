using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Galritor.Api;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;

namespace Galritor.Tests.Programa;

public sealed class ProgramaTests : BasePrograma
{
    [Fact]
    public async Task LaRevisionDiceLoQueFaltaYDejaEnviarConBuzonCampanaYDestinatarios()
    {
        await using var api = ApiGalritor.Crear(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        await using var sp = await AbrirAsync(urlApi: api.Urls.First());
        var revision = sp.GetRequiredService<RevisionEnvio>();

        var antes = await revision.RevisarAsync();
        Assert.False(RevisionEnvio.PuedeEnviar(antes));
        Assert.Equal([Requisito.Licencia, Requisito.Quien, Requisito.Campana, Requisito.Mensajes, Requisito.Quienes],
            antes.Where(p => p.Imprescindible && !p.Cumplido).Select(p => p.Requisito));

        await sp.GetRequiredService<ServicioLicencia>().RegistrarAsync(
            new DatosRegistro("ana@empresa.test", "Ana", "Empresa", "ES", "B00000000", false));
        var buzon = await sp.GetRequiredService<ServicioBuzones>().GuardarAsync(
            new Remitente { Nombre = "Ventas", NombreDe = "Ventas", EmailDe = "ventas@galritor.test", Servidor = "127.0.0.1" }, "clave", null);
        await sp.GetRequiredService<ServicioContactos>().GuardarAsync(new Contacto { Email = "luis@cliente.test" }, [], []);
        var campanas = sp.GetRequiredService<ServicioCampanas>();
        var id = await campanas.CrearAsync("Bienvenida", buzon, "es", new OrigenCampana());
        await campanas.ActivarMensajeAsync((await campanas.LeerAsync(id))!.Mensajes[0].Id, true);
        await campanas.ApuntarAsync(id, null, null, null);
        Assert.True((await campanas.PonerEnMarchaAsync(id)).PuedeArrancar);

        Assert.True(RevisionEnvio.PuedeEnviar(await revision.RevisarAsync()));
    }

    [Fact]
    public async Task LaCopiaMasAntiguaDeLasCatorceSeRestauraAlPrepararElProgramaOtraVez()
    {
        await using (var sp = await AbrirAsync())
        {
            var contactos = sp.GetRequiredService<ServicioContactos>();
            var copias = sp.GetRequiredService<ServicioCopias>();
            await contactos.GuardarAsync(new Contacto { Email = "ana@cliente.test" }, [], []);
            var copia = await copias.HacerAsync();
            File.SetLastWriteTimeUtc(copia, DateTime.UtcNow.AddDays(-14));
            await contactos.GuardarAsync(new Contacto { Email = "luis@cliente.test" }, [], []);
            for (int dia = 1; dia < 14; dia++)   // las catorce que se guardan
            {
                Reloj.Ahora += TimeSpan.FromDays(1);
                await copias.HacerAsync();
            }
            Reloj.Ahora += TimeSpan.FromDays(1);   // la copia de antes de restaurar, con otro nombre, poda la elegida
            await copias.PrepararRestauracionAsync(copia);
            Assert.DoesNotContain(copias.Locales(), c => c.Ruta == copia);
        }
        SqliteConnection.ClearAllPools();

        await using (var sp = await AbrirAsync())
            Assert.Equal(["ana@cliente.test"], await EmailsAsync(sp, new FiltroContactos()));
    }

    [Fact]
    public async Task LaExportacionPortableVuelveConSuContrasenaYNoConOtra()
    {
        var ruta = Path.Combine(Carpeta, "copia" + ServicioExportacion.Extension);
        await using (var sp = await AbrirAsync())
        {
            await sp.GetRequiredService<ServicioBuzones>().GuardarAsync(
                new Remitente { Nombre = "Ventas", EmailDe = "ventas@galritor.test", Servidor = "127.0.0.1" }, "clave-smtp", null);
            await sp.GetRequiredService<ServicioExportacion>().ExportarAsync(ruta, "buena");
        }

        await using (var sp = await AbrirAsync("otro-equipo"))
        {
            var exportacion = sp.GetRequiredService<ServicioExportacion>();
            Assert.True((await ServicioExportacion.LeerManifiestoAsync(ruta)).ConContrasenas);
            await Assert.ThrowsAsync<ContrasenaExportacionException>(() => exportacion.PrepararRestauracionAsync(ruta, "mala"));
            await exportacion.PrepararRestauracionAsync(ruta, "buena");
        }

        await using (var sp = await AbrirAsync("otro-equipo"))
        {
            await using var bd = await sp.GetRequiredService<IDbContextFactory<ContextoLocal>>().CreateDbContextAsync();
            var buzon = await bd.Remitentes.SingleAsync();
            Assert.Equal("clave-smtp", sp.GetRequiredService<IProtectorSecretos>().Desproteger(buzon.ContrasenaCifrada!));
        }
    }

    [Fact]
    public async Task LaAccionMasivaTocaSoloALosContactosDelFiltro()
    {
        await using var sp = await AbrirAsync();
        var contactos = sp.GetRequiredService<ServicioContactos>();
        foreach (var email in new[] { "ana@acme.test", "luis@acme.test", "eva@otra.test" })
            await contactos.GuardarAsync(new Contacto { Email = email }, [], []);
        var lista = await contactos.GuardarListaAsync(null, "Acme", null);

        var ids = await contactos.IdsAsync(new FiltroContactos { Texto = "acme" });
        await contactos.AplicarAsync(AccionMasiva.AnadirALista, ids, lista);

        Assert.Equal(["ana@acme.test", "luis@acme.test"], await EmailsAsync(sp, new FiltroContactos { IdLista = lista }));
    }

    [Fact]
    public async Task SubirOBorrarUnCorreoMueveLasVariantesDeUnPasoJuntas()
    {
        await using var sp = await AbrirAsync();
        var campanas = sp.GetRequiredService<ServicioCampanas>();
        var id = await campanas.CrearAsync("Bienvenida", null, "es", new OrigenCampana());
        var primero = (await campanas.LeerAsync(id))!.Mensajes[0].Id;
        var a = await campanas.NuevoMensajeAsync(id);
        var b = await campanas.NuevoMensajeAsync(id);
        var fabrica = sp.GetRequiredService<IDbContextFactory<ContextoLocal>>();
        await using (var bd = await fabrica.CreateDbContextAsync())
            await bd.Mensajes.Where(m => m.Id == b).ExecuteUpdateAsync(s => s.SetProperty(m => m.Orden, "02").SetProperty(m => m.Variante, "B"));

        await campanas.MoverMensajeAsync(a, -1);
        Assert.Equal([(a, "01"), (b, "01"), (primero, "02")], await OrdenesAsync());
        await campanas.EliminarMensajeAsync(primero, false);
        Assert.Equal([(a, "01"), (b, "01")], await OrdenesAsync());

        async Task<List<(int, string)>> OrdenesAsync()
        {
            await using var bd = await fabrica.CreateDbContextAsync();
            return [.. (await bd.Mensajes.OrderBy(m => m.Orden).ThenBy(m => m.Variante).ToListAsync()).Select(m => (m.Id, m.Orden))];
        }
    }

    private static async Task<IEnumerable<string>> EmailsAsync(IServiceProvider sp, FiltroContactos filtro) =>
        (await sp.GetRequiredService<ServicioContactos>().PaginaAsync(filtro, OrdenContactos.Email, false, 0, 10)).Item2
        .Select(f => f.Email);
}
