using Galritor.Contratos;
using Galritor.Contratos.Licencias;

namespace Galritor.Tests.Contratos;

public sealed class LicenciaTests
{
    private static readonly DateTimeOffset Ahora = new(2026, 10, 3, 12, 0, 0, TimeSpan.Zero);

    private static DatosLicencia Datos(EstadoLicencia estado = EstadoLicencia.Activa) =>
        new(Guid.NewGuid(), TipoLicencia.Pro, estado, "pc-1", Ahora, Ahora + TokenLicencia.ValidezPro);

    [Fact]
    public void ElTokenFirmadoSeVerificaYSeRechazaAlteradoOFirmadoPorOtraClave()
    {
        var (privada, publica) = TokenLicencia.NuevoPar();
        using var firmante = TokenLicencia.ClavePrivada(privada);
        using var verificador = TokenLicencia.ClavePublica(publica);
        var datos = Datos();
        var token = TokenLicencia.Firmar(datos, firmante);

        Assert.Equal(datos, TokenLicencia.Verificar(token, verificador));

        var cuerpoAlargado = TokenLicencia.Firmar(datos with { Caduca = Ahora.AddYears(5) }, firmante).Split('.')[0];
        Assert.Null(TokenLicencia.Verificar(cuerpoAlargado + "." + token.Split('.')[1], verificador));
        using var otra = TokenLicencia.ClavePrivada(TokenLicencia.NuevoPar().PrivadaBase64);
        Assert.Null(TokenLicencia.Verificar(TokenLicencia.Firmar(datos, otra), verificador));
    }

    [Theory]
    [InlineData(EstadoLicencia.Activa, 0, TipoLicencia.Pro)]
    [InlineData(EstadoLicencia.EnGracia, 0, TipoLicencia.Pro)]
    [InlineData(EstadoLicencia.Caducada, 0, TipoLicencia.Gratis)]
    [InlineData(EstadoLicencia.Activa, 15, TipoLicencia.Gratis)]
    public void ElPlanEfectivoEsProSoloConEstadoQueLoPermiteYSinCaducar(EstadoLicencia estado, int diasDespues, TipoLicencia esperado)
    {
        Assert.Equal(esperado, Datos(estado).PlanEfectivo(Ahora.AddDays(diasDespues)));
    }

    [Fact]
    public void ElCodigoPerdonaErratasDeEscrituraPeroNoUnControlQueNoCuadra()
    {
        var nuevo = CodigoLicencia.Nuevo();

        Assert.Equal(nuevo, CodigoLicencia.Normalizar(nuevo));
        Assert.Equal("SQZ-0123-4567-89AB-CDE0", CodigoLicencia.Normalizar(" sqz Ol23.4567_89ab-cdeo "));
        Assert.Null(CodigoLicencia.Normalizar("SQZ-0124-4567-89AB-CDE0"));
    }
}
