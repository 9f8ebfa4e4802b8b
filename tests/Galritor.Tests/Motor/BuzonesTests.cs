using System.Text;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using Galritor.Contratos;
using Galritor.Core;
using Galritor.Core.Buzones;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Core.Rebotes;
using Galritor.Core.Respuestas;
using Galritor.Core.Seguridad;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Motor;

public sealed class BuzonesTests : BaseMotor
{
    private static readonly IPlanActual Pro = new PlanFijo(TipoLicencia.Pro);

    /// <summary>Un informe de entrega de Postfix tal cual llega a la bandeja del remitente.</summary>
    private const string RebotePostfix = """
        Return-Path: <>
        Date: Wed,  4 Mar 2026 09:40:12 +0000 (UTC)
        From: MAILER-DAEMON@mail.galritor.test (Mail Delivery System)
        Subject: Undelivered Mail Returned to Sender
        To: ventas@galritor.test
        Auto-Submitted: auto-replied
        MIME-Version: 1.0
        Content-Type: multipart/report; report-type=delivery-status;
        	boundary="3F1A2C0B12.1772617212/mail.galritor.test"
        Message-Id: <20260304094012.3F1A2C0B12@mail.galritor.test>

        This is a MIME-encapsulated message.

        --3F1A2C0B12.1772617212/mail.galritor.test
        Content-Description: Notification
        Content-Type: text/plain; charset=us-ascii

        I'm sorry to have to inform you that your message could not
        be delivered to one or more recipients.

        <ana@cliente.test>: host mx.cliente.test[192.0.2.25] said: 550 5.1.1
            <ana@cliente.test>: Recipient address rejected: User unknown in virtual
            mailbox table (in reply to RCPT TO command)

        --3F1A2C0B12.1772617212/mail.galritor.test
        Content-Description: Delivery report
        Content-Type: message/delivery-status

        Reporting-MTA: dns; mail.galritor.test
        X-Postfix-Queue-ID: 3F1A2C0B12
        Arrival-Date: Wed,  4 Mar 2026 09:40:10 +0000 (UTC)

        Final-Recipient: rfc822; ana@cliente.test
        Original-Recipient: rfc822;ana@cliente.test
        Action: failed
        Status: 5.1.1
        Remote-MTA: dns; mx.cliente.test
        Diagnostic-Code: smtp; 550 5.1.1 <ana@cliente.test>: Recipient address rejected:
            User unknown in virtual mailbox table

        --3F1A2C0B12.1772617212/mail.galritor.test
        Content-Description: Undelivered Message Headers
        Content-Type: text/rfc822-headers

        From: Ventas <ventas@galritor.test>
        To: ana@cliente.test
        Subject: Hola 01
        Message-Id: <original-1@galritor.test>

        --3F1A2C0B12.1772617212/mail.galritor.test--
        """;

    [Fact]
    public async Task UnReboteDuroDelBuzonMarcaAlContacto()
    {
        var (r, c, ana) = await SembrarAsync();
        await using (var bd = Bd.CreateDbContext())
            await EnviadoAsync(bd, c, ana, "original-1@galritor.test");
        var buzon = new BuzonFalso(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(RebotePostfix))));
        var procesador = new ProcesadorRebotes(Bd, Reloj, buzon, Secretos, Pro,
            new ComprobadorDominio(new ResolutorDnsPublico([new(System.Net.IPAddress.Loopback, 9)]), Reloj));

        var informe = await procesador.ProcesarAsync(r, new OpcionesRebotes { Politica = PoliticaBaja.SoloInexistentes, DiasAtras = 30 });

        var rebote = Assert.Single(informe.Rebotes);
        Assert.Equal((TipoRebote.BuzonInexistente, ResultadoRebote.DadoDeBaja, "5.1.1"), (rebote.Tipo, rebote.Resultado, rebote.Codigo));
        await using (var bd = Bd.CreateDbContext())
            Assert.Equal(EstadoContacto.RebotadoDuro, (await bd.Contactos.SingleAsync()).Estado);
    }

    [Fact]
    public async Task UnReboteDuroTrasUnoBlandoDelMismoContactoLoMarcaIgual()
    {
        var (r, c, ana) = await SembrarAsync();
        await using (var bd = Bd.CreateDbContext())
            await EnviadoAsync(bd, c, ana, "original-1@galritor.test");
        var buzon = new BuzonFalso([.. new[] { RebotePostfix.Replace("5.1.1", "5.2.2"), RebotePostfix }
            .Select(t => MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(t))))]);
        var procesador = new ProcesadorRebotes(Bd, Reloj, buzon, Secretos, Pro,
            new ComprobadorDominio(new ResolutorDnsPublico([new(System.Net.IPAddress.Loopback, 9)]), Reloj));

        var informe = await procesador.ProcesarAsync(r, new OpcionesRebotes { Politica = PoliticaBaja.SoloInexistentes, DiasAtras = 30, UmbralRebotesBlandos = 3 });

        Assert.Equal([ResultadoRebote.RebotesAnotados, ResultadoRebote.DadoDeBaja], informe.Rebotes.Select(x => x.Resultado));
        await using (var bd = Bd.CreateDbContext())
            Assert.Equal(EstadoContacto.RebotadoDuro, (await bd.Contactos.SingleAsync()).Estado);
    }

    [Fact]
    public async Task UnaRespuestaQueCitaElEnvioCortaLaSecuencia()
    {
        var (_, c, ana) = await SembrarAsync();
        await using (var bd = Bd.CreateDbContext())
            await EnviadoAsync(bd, c, ana, "original-1@galritor.test");
        var respuesta = new MimeMessage { Subject = "Re: Hola 01", Date = Reloj.GetUtcNow(), InReplyTo = "original-1@galritor.test", MessageId = "r1@cliente.test" };
        respuesta.From.Add(new MailboxAddress("Ana", "Ana@cliente.test"));
        respuesta.References.Add("original-1@galritor.test");
        respuesta.Body = new TextPart("plain") { Text = "Me interesa, llámame." };

        var informe = await new DetectorRespuestas(Bd, Reloj, new BuzonFalso(respuesta), Secretos, Pro).RevisarAsync();

        Assert.Equal(ana.Id, Assert.Single(informe.Detectadas).IdContacto);
        await using var bd2 = Bd.CreateDbContext();
        Assert.False((await bd2.Suscripciones.SingleAsync()).Activa);
        Assert.NotNull((await bd2.Envios.SingleAsync()).FechaRespuesta);
        Assert.Equal(0, await new Planificador(bd2, Reloj, new Ajustes(bd2), Pro).PlanificarAsync());
    }

    /// <summary>Un buzón IMAP con los mensajes dados, numerados desde 1.</summary>
    private sealed class BuzonFalso(params MimeMessage[] mensajes) : IAccesoImap, IBuzonCorreo
    {
        public Task<IBuzonCorreo> AbrirAsync(ConexionImap conexion, bool soloLectura, CancellationToken ct) => Task.FromResult<IBuzonCorreo>(this);
        public Task<PruebaImap> ProbarAsync(ConexionImap conexion, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<uint>> DesdeAsync(DateTime desdeUtc, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<uint>>([.. Enumerable.Range(1, mensajes.Length).Select(i => (uint)i)]);
        public Task<IReadOnlyList<ResumenMensaje>> ResumenesAsync(IReadOnlyList<uint> uids, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ResumenMensaje>>([.. uids.Select(u => (u, m: mensajes[u - 1])).Select(x => new ResumenMensaje(x.u,
                x.m.Date.UtcDateTime, x.m.From.Mailboxes.First().Address, x.m.Subject, x.m.MessageId, x.m.InReplyTo, [.. x.m.References], x.m.Headers))]);
        public Task<MimeMessage> LeerAsync(uint uid, CancellationToken ct) => Task.FromResult(mensajes[uid - 1]);
        public Task MarcarLeidosAsync(IReadOnlyList<uint> uids, CancellationToken ct) => Task.CompletedTask;
        public Task MoverAsync(IReadOnlyList<uint> uids, string carpeta, CancellationToken ct) => Task.CompletedTask;
        public Task BorrarAsync(IReadOnlyList<uint> uids, CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
