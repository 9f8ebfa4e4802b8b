using System.Globalization;
using Galritor.Textos;
using Galritor.Textos.Paises;
using Galritor.Textos.Prompts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Galritor.Tests.Textos;

public sealed class TextosTests
{
    [Fact]
    public void LosIdiomasNuestrosSeReconocenYLosDemasCaenEnCastellano()
    {
        Assert.Equal("it", Idiomas.Normalizar("IT_it"));
        Assert.Null(Idiomas.Normalizar("pt-BR"));
        Assert.Equal("de-DE", Idiomas.Cultura("de").Name);
        Assert.Equal("es", Idiomas.CulturaInterfaz("pt").Name);
        Assert.Equal("fr", Idiomas.DesdeAcceptLanguage("pt-BR,pt;q=0.9,en;q=0.5,fr;q=0.8"));
    }

    [Theory]
    [InlineData("es", 1, "1 contacto")]
    [InlineData("es", 12840, "12.840 contactos")]
    [InlineData("fr", 0, "0 contacto")]
    [InlineData("pt", 0, "0 contactos")]
    public void ElPluralSeLeeDeComunSegunElIdioma(string idioma, long cantidad, string esperado)
    {
        using var servicios = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var comun = servicios.GetRequiredService<IStringLocalizer<Comun>>();
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(idioma);

        Assert.Equal(esperado, comun.Plural("Contactos", cantidad));
    }

    [Fact]
    public void LosPaisesSeNombranEnElIdiomaDeLaInterfaz()
    {
        Assert.Contains("ES", NombresPaises.Codigos);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("es");
        Assert.Equal("Alemania", NombresPaises.Nombre("DE"));
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de");
        Assert.Equal("Spanien", NombresPaises.Nombre("ES"));
    }

    [Fact]
    public void LosPromptsSeComponenConLosTextosDePrompts()
    {
        var perfil = new PerfilIa { Empresa = "Acme", Producto = "Software", Destinatarios = "Talleres" };

        var prompt = CatalogoPrompts.Componer(new DatosPrompt(TipoPrompt.EscribirCorreo, perfil, "en") { Puesto = 2, Total = 3 }, "es");

        Assert.Contains("- Empresa: Acme", prompt);
        Assert.Contains("Escribe el correo 2 de una secuencia de 3.", prompt);
        Assert.Contains("Escribe en inglés.", prompt);
        Assert.All(Enum.GetValues<TipoPrompt>(), tipo => Assert.DoesNotContain("Prompt.", CatalogoPrompts.Componer(
            new DatosPrompt(tipo, perfil, "es") { Cuerpo = "Hola", Hallazgos = ["GRATIS"], IdiomaDestino = "de" }, "pt")));
    }
}
