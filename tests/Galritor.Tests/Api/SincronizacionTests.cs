using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Galritor.Api;
using Galritor.Contratos;
using Galritor.Contratos.Api;
using Galritor.Contratos.Licencias;
using Galritor.Core;
using Galritor.Core.Contactos;
using Galritor.Core.Licencias;
using Galritor.Core.Sincronizacion;
using Galritor.Tests.Motor;

namespace Galritor.Tests.Api;

public sealed class SincronizacionTests : BaseMotor
{
    [Fact]
    public async Task LaBajaSubeComoSupresionYLaAperturaDelPixelLlegaALaBaseUnaSolaVez()
    {
        await using var api = ApiGalritor.Crear(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        Reloj.Ahora = DateTimeOffset.UtcNow;   // el sustituto mira la fecha de cada firma con su propio reloj
        var (_, c, k) = await SembrarAsync();
        var programa = new InformacionPrograma("1.0.0", "Linux", "es", "ES", HuellaPc.Calcular("maquina-1"));
        var gestor = new GestorLicencia(Bd, Secretos, Reloj, TokenLicencia.ClavePublica(TokenLicencia.NuevoPar().PublicaBase64), programa);
        var cliente = new ClienteApi(new HttpClient { BaseAddress = new Uri(api.Urls.First().TrimEnd('/') + "/") }, Reloj,
            gestor.CredencialesAsync);

        var cronometro = Stopwatch.StartNew();
        var registro = await gestor.RegistrarAsync(cliente, "ana@empresa.test", "1", new DatosAlta("Ana", "Empresa", "B00000000", false), null);
        Assert.True(cronometro.Elapsed < TimeSpan.FromSeconds(30), $"La prueba de trabajo tardó {cronometro.Elapsed}.");

        long idEnvio;
        string pixel;
        await using (var bd = Bd.CreateDbContext())
        {
            var ajustes = new Ajustes(bd);
            var envio = await EnviadoAsync(bd, c, k, "<1@galritor.test>");
            envio.Token = TokensSeguimiento.NuevoToken(await ajustes.PrefijoInstalacionAsync());
            var luis = Contacto("luis@cliente.test");
            bd.Contactos.Add(luis);
            await bd.SaveChangesAsync();
            await new GestorContactos(bd, Reloj, gestor).DarDeBajaAsync(luis.Id, "No quiere", "manual");
            (idEnvio, pixel) = (envio.Id, TokensSeguimiento.UrlPixel((await ajustes.SeguimientoAsync(Secretos)).UrlBase, envio.Token));
        }
        using (var navegador = new HttpClient())
            (await navegador.GetAsync(pixel)).EnsureSuccessStatusCode();

        var sincronizador = new SincronizadorGalritor(Bd, cliente, Reloj, gestor, programa);
        var primera = await sincronizador.SincronizarAsync();
        var segunda = await sincronizador.SincronizarAsync();

        Assert.Empty(primera.Errores.Concat(segunda.Errores));
        Assert.Equal((1, 1, 0, 0), (primera.Aperturas, primera.SupresionesSubidas, segunda.Aperturas, segunda.SupresionesSubidas));
        var instalacion = api.Services.GetRequiredService<Almacen>().Instalaciones[registro.Instalacion];
        Assert.Equal(TipoSupresion.Correo, instalacion.Supresiones[Huellas.De("luis@cliente.test")].Tipo);
        Assert.Empty(instalacion.Eventos);
        await using (var bd = Bd.CreateDbContext())
        {
            Assert.NotNull((await bd.Envios.SingleAsync(e => e.Id == idEnvio)).PrimeraApertura);
            Assert.Equal(1, await bd.Aperturas.CountAsync(a => a.IdEnvio == idEnvio));
        }
    }
}
