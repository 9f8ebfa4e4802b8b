using Galritor.Contratos;
using Galritor.Contratos.Licencias;
using Galritor.Core;
using Galritor.Core.Licencias;
using Galritor.Datos;

namespace Galritor.Tests.Motor;

public sealed class LicenciaTests : BaseMotor
{
    [Fact]
    public async Task ElPlanEsGratisSinUnTokenVigenteFirmadoConLaClavePublica()
    {
        var (privada, publica) = TokenLicencia.NuevoPar();
        var (ajena, _) = TokenLicencia.NuevoPar();
        var programa = new InformacionPrograma("1.0.0", "Linux", "es", "ES", HuellaPc.Calcular("maquina-1"));
        var gestor = new GestorLicencia(Bd, Secretos, Reloj, TokenLicencia.ClavePublica(publica), programa);
        await using (var bd = Bd.CreateDbContext())
            await BaseLocal.PrepararAsync(bd);
        string Token(string clave, TimeSpan vigencia, string pc) => TokenLicencia.Firmar(new DatosLicencia(Guid.NewGuid(),
            TipoLicencia.Pro, EstadoLicencia.Activa, pc, Reloj.GetUtcNow().AddDays(-1), Reloj.GetUtcNow() + vigencia), TokenLicencia.ClavePrivada(clave));
        async Task<TipoLicencia> ConAsync(string token)
        {
            await using (var bd = Bd.CreateDbContext())
                await new Ajustes(bd).GuardarAsync(ClavesAjustes.LicenciaToken, token);
            await gestor.CargarAsync();
            return gestor.Tipo;
        }

        Assert.Equal(TipoLicencia.Gratis, await ConAsync(""));
        Assert.Equal(TipoLicencia.Pro, await ConAsync(Token(privada, TokenLicencia.ValidezPro, programa.HuellaPc)));
        Assert.Equal(TipoLicencia.Gratis, await ConAsync(Token(ajena, TokenLicencia.ValidezPro, programa.HuellaPc)));
        Assert.Equal(TipoLicencia.Gratis, await ConAsync(Token(privada, TimeSpan.FromHours(-1), programa.HuellaPc)));
        Assert.Equal(TipoLicencia.Gratis, await ConAsync(Token(privada, TokenLicencia.ValidezPro, HuellaPc.Calcular("maquina-2"))));
    }
}
