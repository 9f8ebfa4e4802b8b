using Bunit;
using Galritor.UI.Componentes;
using Galritor.UI.Componentes.Graficos;
using Microsoft.Extensions.DependencyInjection;

namespace Galritor.Tests.UI;

public class ComponentesTests : BunitContext
{
    [Fact]
    public void GraficoBarras_RedondeaElEjeYMideLasBarrasSobreEl()
    {
        var cut = Render<GraficoBarras>(p => p
            .Add(g => g.Categorias, ["Lun", "Mar"])
            .Add(g => g.Series, [new SerieGrafico("Enviados", [168, 50])])
            .Add(g => g.TextoAlternativo, "Enviados")
            .Add(g => g.Ancho, 240).Add(g => g.Alto, 128));

        // 168 se redondea a un eje de 0 a 200 de 50 en 50, sobre 100 de alto útil.
        Assert.Equal(["0", "50", "100", "150", "200"], cut.FindAll("text.sz-grafico__eje").Take(5).Select(t => t.TextContent));
        Assert.Equal(["84", "25"], cut.FindAll("rect").Select(r => r.GetAttribute("height")));
        Assert.Equal(["50", "150"], cut.FindAll("rect").Select(r => r.GetAttribute("x")));
    }

    [Fact]
    public void Notificacion_SeMuestraConSuTonoYSeQuitaAlCerrarla()
    {
        Services.AddLocalization();
        var servicio = new ServicioNotificaciones();
        Services.AddSingleton(servicio);
        var cut = Render<ZonaNotificaciones>();

        servicio.Mostrar("Guardado", Tono.Peligro);
        cut.WaitForAssertion(() => Assert.Contains("Guardado", cut.Find(".sz-aviso.sz-aviso--peligro[role=alert]").TextContent));

        cut.Find(".sz-aviso__cerrar").Click();
        Assert.Empty(cut.FindAll(".sz-aviso"));
        Assert.Empty(servicio.Activas);
    }

    [Fact]
    public void DialogoConfirmacion_EnfocaAlAbrirseYNoCadaVezQueElPadreRepinta()
    {
        Services.AddLocalization();
        JSInterop.Mode = JSRuntimeMode.Loose;
        var cut = Render<DialogoConfirmacion>(p => p.Add(d => d.Visible, true).Add(d => d.Titulo, "Nuevo campo").Add(d => d.TextoConfirmar, "Guardar"));

        // Escribir en un campo del diálogo repinta al padre, que vuelve a pasarle sus parámetros.
        cut.Render(p => p.Add(d => d.ChildContent, "Sector"));

        Assert.Single(JSInterop.Invocations, i => i.Identifier == "Blazor._internal.domWrapper.focus");
    }

    [Fact]
    public void Boton_LlevaLaClaseDeSuVarianteYSeApaga()
    {
        var cut = Render<Boton>(p => p.Add(b => b.Variante, VarianteBoton.Peligro).Add(b => b.Deshabilitado, true));

        Assert.Equal("sz-boton sz-boton--peligro", cut.Find("button").ClassName);
        Assert.True(cut.Find("button").HasAttribute("disabled"));
        Assert.Contains("sz-boton--principal", Render<Boton>().Find("button").ClassName);
    }
}
