using System.Buffers;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Galritor.Contratos;
using Galritor.Core;
using Galritor.Core.Envios;
using Galritor.Core.Reputacion;
using Galritor.Core.Seguridad;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Motor;

public sealed class MotorEnvioTests : BaseMotor
{
    private MotorEnvio Motor() => new(Bd, Reloj, new EntregaMailKit(), Secretos, new PlanFijo(TipoLicencia.Gratis));

    [Fact]
    public async Task ElPrimerCorreoSaleAlServidorSmtpYQuedaAnotado()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        var recibidos = new Recibidos();
        var servicios = new SmtpServer.ComponentModel.ServiceProvider();
        servicios.Add(recibidos);
        var servidor = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, puerto))).Build(), servicios);
        using var parar = new CancellationTokenSource();
        _ = servidor.StartAsync(parar.Token);
        var (_, _, ana) = await SembrarAsync(puerto);
        var motor = Motor();

        var pasada = await motor.UnaPasadaAsync();
        parar.Cancel();

        Assert.Equal(ResultadoEntrega.Enviado, pasada.Entrega);
        Assert.Equal(1, motor.Estado.EnviadosSesion);
        var (para, mensaje) = Assert.Single(recibidos.Mensajes);
        Assert.Equal(ana.Email, para);
        await using var bd = Bd.CreateDbContext();
        var envio = await bd.Envios.SingleAsync();
        Assert.Equal((EstadoEnvio.Enviado, "Hola 01"), (envio.Estado, envio.Asunto));
        Assert.Contains(envio.MessageId!, mensaje);
        Assert.Equal(1, (await bd.Contactos.SingleAsync()).TotalEnvios);
    }

    [Fact]
    public async Task NoEnviaEnFestivoNiFueraDeHoraNiPasadoElTopePorDominio()
    {
        await SembrarAsync();
        var motor = Motor();
        await using (var bd = Bd.CreateDbContext())
        {
            bd.DiasSinEnvio.Add(new DiaSinEnvio { Fecha = new DateOnly(2026, 3, 4), Descripcion = "Festivo", Origen = OrigenDiaSinEnvio.Festivo });
            await bd.SaveChangesAsync();
        }
        Assert.Equal(MotivoEspera.DiaNoValido, (await motor.UnaPasadaAsync()).Motivo);

        Reloj.Ahora = Reloj.Ahora.AddDays(1).AddHours(8);
        Assert.Equal(MotivoEspera.FueraDeHorario, (await motor.UnaPasadaAsync()).Motivo);

        // A las 10 del día siguiente, con un correo ya enviado hace media hora al mismo dominio y un tope de uno por hora.
        Reloj.Ahora = Reloj.Ahora.AddHours(-8);
        await using (var bd = Bd.CreateDbContext())
        {
            var luis = Contacto("luis@cliente.test");
            bd.Contactos.Add(luis);
            await bd.SaveChangesAsync();
            await EnviadoAsync(bd, await bd.Campanas.Include(x => x.Mensajes).SingleAsync(), luis, "previo@galritor.test");
            await new Ajustes(bd).GuardarAsync(ClavesAjustes.MaxPorDominioHora, "1");
        }
        var pasada = await motor.UnaPasadaAsync();

        Assert.Equal((MotivoEspera.SinEnvioListo, null), (pasada.Motivo, pasada.Entrega));
        await using (var bd = Bd.CreateDbContext())
            Assert.Equal(EstadoEnvio.Pendiente, (await bd.Envios.SingleAsync(e => e.Email == "ana@cliente.test")).Estado);
    }

    [Fact]
    public async Task LaPasadaPausaElProveedorConCincuentaEnviosMedidosSinQueNadieAbra()
    {
        await SembrarAsync();
        await using (var bd = Bd.CreateDbContext())
        {
            var campana = await bd.Campanas.Include(x => x.Mensajes).SingleAsync();
            for (int i = 0; i < FrenoSeguridad.EnviosProveedor; i++)
            {
                var k = Contacto($"k{i}@cliente.test");
                bd.Contactos.Add(k);
                await bd.SaveChangesAsync();
                await EnviadoAsync(bd, campana, k, $"m{i}@galritor.test");
            }
            await bd.Envios.ExecuteUpdateAsync(s => s.SetProperty(e => e.FechaEnvio, Reloj.GetUtcNow().UtcDateTime.AddDays(-3)));
        }

        await Motor().UnaPasadaAsync();

        await using (var bd = Bd.CreateDbContext())
        {
            Assert.Equal("cliente.test", (await bd.ProveedoresPausados.SingleAsync()).Dominio);
            Assert.Equal(TipoFreno.ProveedorSinRespuesta, (await bd.AvisosFreno.SingleAsync()).Tipo);
        }
    }

    /// <summary>Lo que recibe el servidor SMTP de la prueba: destinatario y mensaje en bruto.</summary>
    private sealed class Recibidos : MessageStore
    {
        public List<(string Para, string Mensaje)> Mensajes { get; } = [];

        public override Task<SmtpResponse> SaveAsync(ISessionContext contexto, IMessageTransaction transaccion,
            ReadOnlySequence<byte> datos, CancellationToken ct)
        {
            lock (Mensajes)
                Mensajes.Add((transaccion.To[0].AsAddress(), System.Text.Encoding.UTF8.GetString(datos.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
