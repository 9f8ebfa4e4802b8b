using System.Text;
using Galritor.Contratos.Api;

namespace Galritor.Tests.Contratos;

public sealed class PeticionesTests
{
    [Fact]
    public void LaFirmaCuadraConSuCuerpoYSuFechaYNoConOtros()
    {
        var ahora = DateTimeOffset.UtcNow;
        var secreto = FirmaPeticiones.NuevoSecreto();
        var (fecha, nonce) = (FirmaPeticiones.Fecha(ahora), FirmaPeticiones.NuevoNonce());
        var cuerpo = Encoding.UTF8.GetBytes("""{"email":"ana@ejemplo.es"}""");
        var firma = FirmaPeticiones.Firmar(secreto, "post", "/v1/altas?x=1", fecha, nonce, cuerpo);

        Assert.True(FirmaPeticiones.FirmaCorrecta(secreto, "POST", "/v1/altas?x=1", fecha, nonce, cuerpo, firma));
        Assert.False(FirmaPeticiones.FirmaCorrecta(secreto, "POST", "/v1/altas?x=1", fecha, nonce, Encoding.UTF8.GetBytes("{}"), firma));
        Assert.True(FirmaPeticiones.FechaAceptable(fecha, ahora));
        Assert.False(FirmaPeticiones.FechaAceptable(FirmaPeticiones.Fecha(ahora.AddMinutes(-6)), ahora));
    }

    [Fact]
    public void LaPruebaDeTrabajoResueltaCumpleYLaAnteriorNo()
    {
        var reto = new RetoRegistro("reto-de-prueba", 14);

        var solucion = PruebaTrabajo.Resolver(reto);

        Assert.True(PruebaTrabajo.Cumple(reto.Reto, solucion, reto.Dificultad));
        Assert.False(PruebaTrabajo.Cumple(reto.Reto, solucion - 1, reto.Dificultad));
    }
}
