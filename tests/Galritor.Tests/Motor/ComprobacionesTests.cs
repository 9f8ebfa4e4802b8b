using System.Net;
using System.Net.Sockets;
using Galritor.Contratos.Api;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Correo;
using Galritor.Core.Dns;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Motor;

public sealed class ComprobacionesTests
{
    private static readonly TimeProvider Reloj = TimeProvider.System;

    /// <summary>Un DNS que contesta lo que la prueba le pone.</summary>
    private sealed class DnsFalso : IConsultasDns
    {
        public Dictionary<string, string[]> Txt { get; } = [];
        public Dictionary<string, IPAddress[]> Ip { get; } = [];
        public Task<(EstadoDnsbl, string)> DnsblAsync(string nombre, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> TxtAsync(string nombre, CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>(Txt.GetValueOrDefault(nombre, []));
        public Task<IReadOnlyList<IPAddress>> DireccionesAsync(string nombre, CancellationToken ct) => Task.FromResult<IReadOnlyList<IPAddress>>(Ip.GetValueOrDefault(nombre, []));
        public Task<IReadOnlyList<string>> MxAsync(string nombre, CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);
    }

    [Fact]
    public async Task ElSpfAutorizaOFallaYSePasaDeConsultas()
    {
        var dns = new DnsFalso();
        dns.Txt["galritor.test"] = ["v=spf1 ip4:192.0.2.0/24 -all"];
        dns.Ip["smtp.galritor.test"] = [IPAddress.Parse("192.0.2.10")];
        dns.Txt["lejos.test"] = ["v=spf1 include:i1.lejos.test -all"];
        for (var i = 1; i <= 11; i++)
            dns.Txt[$"i{i}.lejos.test"] = [$"v=spf1 include:i{i + 1}.lejos.test -all"];
        var spf = new EvaluadorSpf(dns);
        var comprobaciones = new ComprobacionesRemitente(dns, Reloj);
        var remitente = new Remitente { EmailDe = "ventas@galritor.test", Servidor = "smtp.galritor.test" };

        Assert.Equal(ResultadoSpf.Pass, await spf.EvaluarAsync(IPAddress.Parse("192.0.2.10"), "galritor.test"));
        Assert.Equal(ResultadoSpf.Fail, await spf.EvaluarAsync(IPAddress.Parse("203.0.113.5"), "galritor.test"));
        Assert.Equal(ResultadoSpf.PermError, await spf.EvaluarAsync(IPAddress.Parse("192.0.2.10"), "lejos.test"));

        // Un DNS que contesta con un fallo (SERVFAIL), o al que el socket no llega, no dice que no haya SPF: es un error temporal.
        using var servfail = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var consulta = await servfail.ReceiveAsync();
                var respuesta = consulta.Buffer;
                respuesta[2] |= 0x80;   // QR: es una respuesta
                respuesta[3] = 0x82;    // RA y RCODE 2
                await servfail.SendAsync(respuesta, consulta.RemoteEndPoint);
            }
        });
        Assert.Equal(ResultadoSpf.TempError, await new EvaluadorSpf(new ConsultasDnsClient([(IPEndPoint)servfail.Client.LocalEndPoint!]))
            .EvaluarAsync(IPAddress.Parse("192.0.2.10"), "galritor.test"));
        Assert.Equal(ResultadoSpf.TempError, await new EvaluadorSpf(new ConsultasDnsClient([new IPEndPoint(IPAddress.Loopback, 0)]))
            .EvaluarAsync(IPAddress.Parse("192.0.2.10"), "galritor.test"));
        var bien = await comprobaciones.SpfAsync("galritor.test", remitente, null);
        var lejos = await comprobaciones.SpfAsync("lejos.test", remitente, null);
        Assert.Equal((ResultadoComprobacion.Cumple, 0), (bien.Resultado, bien.Hallazgos.Count));
        Assert.Equal(ResultadoComprobacion.Critico, lejos.Resultado);
        Assert.Contains("spf.demasiadas-consultas", lejos.Hallazgos);
        Assert.Equal(ResultadoComprobacion.Critico, new InformeRemitente(1, "lejos.test", null, false, DateTime.UtcNow, [bien, lejos]).General);
    }

    [Fact]
    public async Task UnDmarcSinPoliticaNiInformesPideCuarentenaYDestino()
    {
        var dns = new DnsFalso();
        dns.Txt["_dmarc.galritor.test"] = ["v=DMARC1; p=none"];

        var dmarc = await new ComprobacionesRemitente(dns, Reloj).DmarcAsync("correo.galritor.test");

        Assert.Equal(ResultadoComprobacion.Aviso, dmarc.Resultado);
        Assert.Equal(["dmarc.p-none", "dmarc.sin-rua"], dmarc.Hallazgos);
        Assert.Equal("v=DMARC1; p=quarantine; rua=mailto:dmarc@galritor.test", dmarc.RegistroPropuesto);

        // Un subdominio sin registro propio se rige por el `sp=` de la organización, no por su `p=`.
        dns.Txt["_dmarc.tienda.test"] = ["v=DMARC1; p=reject; sp=none; rua=mailto:dmarc@tienda.test"];
        var sub = await new ComprobacionesRemitente(dns, Reloj).DmarcAsync("correo.tienda.test");
        Assert.Equal((ResultadoComprobacion.Aviso, "v=DMARC1; p=reject; sp=quarantine; rua=mailto:dmarc@tienda.test"), (sub.Resultado, sub.RegistroPropuesto));
    }

    [Fact]
    public async Task UnDominioConMxEsContactable()
    {
        var dominios = new ComprobadorDominio(new ResolutorFalso(), Reloj);

        Assert.Equal(EstadoDominio.Contactable, await dominios.ComprobarAsync("cliente.test"));
        Assert.Equal(EstadoDominio.NoExiste, await dominios.ComprobarAsync("no-existe.test"));
        Assert.Equal(EstadoDominio.Desconocido, await dominios.ComprobarAsync("cortado.test"));
    }

    private sealed class ResolutorFalso : IResolutorDns
    {
        public Task<RespuestaDns> ConsultarAsync(string dominio, TipoConsultaDns tipo, int resolutor, CancellationToken ct) =>
            Task.FromResult(dominio switch
            {
                "cliente.test" => tipo == TipoConsultaDns.Mx ? RespuestaDns.Registros : RespuestaDns.SinRegistros,
                // Delegado, sin dirección, y las dos consultas de MX cortadas por la red.
                "cortado.test" => tipo == TipoConsultaDns.Mx ? RespuestaDns.SinRespuesta
                    : tipo == TipoConsultaDns.Ns ? RespuestaDns.Registros : RespuestaDns.SinRegistros,
                _ => RespuestaDns.NoExiste,
            });
    }
}
