using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Contactos;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

namespace Galritor.Tests.Programa;

/// <summary>Las páginas pintadas con bUnit sobre los servicios tal como los registra el programa.</summary>
public sealed class PaginasTests : BasePrograma
{
    [Fact]
    public async Task ElListadoDeContactosSaleDeLaBaseYSeFiltraAlBuscar()
    {
        await using var sp = await AbrirAsync();
        var contactos = sp.GetRequiredService<ServicioContactos>();
        await contactos.GuardarAsync(new Contacto { Email = "ana@cliente.test", Nombre = "Ana" }, [], []);
        await contactos.GuardarAsync(new Contacto { Email = "luis@otro.test", Nombre = "Luis" }, [], []);
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<ServicioNotificaciones>();
        ctx.Services.AddFallbackServiceProvider(sp);

        var cut = ctx.Render<PanelContactos>(p => p.Add(c => c.Virtualizar, false));
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));

        cut.Find("#contactos-buscar").Input("ana");
        cut.WaitForAssertion(() => Assert.Contains("ana@cliente.test", Assert.Single(cut.FindAll("tbody tr")).TextContent));
    }
}
