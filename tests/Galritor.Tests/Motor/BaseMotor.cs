using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Motor;

/// <summary>Una base preparada con <see cref="BaseLocal"/> en una carpeta temporal, un reloj fijo (hora local = UTC) y un
/// buzón, una campaña y un contacto suscrito.</summary>
public abstract class BaseMotor : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("galritor-motor-").FullName;

    /// <summary>Un miércoles a las 10:00.</summary>
    protected readonly RelojFijo Reloj = new() { Ahora = new DateTimeOffset(2026, 3, 4, 10, 0, 0, TimeSpan.Zero) };
    protected readonly Fabrica Bd;
    protected static readonly IProtectorSecretos Secretos = new SinProteger();

    protected BaseMotor() => Bd = new(BaseLocal.Cadena(Path.Combine(_carpeta, "galritor.db")));

    /// <summary>El buzón envía por 127.0.0.1:<paramref name="puerto"/> sin usuario; la campaña, de 9 a 17 todos los días,
    /// tiene dos correos sin espera entre ellos.</summary>
    protected async Task<(Remitente R, Campana C, Contacto K)> SembrarAsync(int puerto = 9)
    {
        await using var bd = Bd.CreateDbContext();
        await BaseLocal.PrepararAsync(bd);
        var ahora = Reloj.GetUtcNow().UtcDateTime;
        var r = new Remitente { Nombre = "Ventas", NombreDe = "Ventas", EmailDe = "ventas@galritor.test", Servidor = "127.0.0.1",
            Puerto = puerto, Seguridad = SeguridadConexion.Ninguna, ImapServidor = "127.0.0.1", ImapUsuario = "ventas@galritor.test", FechaCreacion = ahora };
        var c = new Campana { Nombre = "Bienvenida", Activa = true, Remitente = r, FechaCreacion = ahora,
            Horarios = [.. Enumerable.Range(1, 7).Select(d => new HorarioCampana { DiaSemana = d, HoraInicio = 9, HoraFin = 17 })],
            Mensajes = [.. new[] { "01", "02" }.Select(o => new Mensaje { Orden = o, Activo = true, FechaCreacion = ahora,
                Versiones = [new VersionMensaje { Asunto = "Hola " + o, CuerpoHtml = "<p>Hola</p>" }] })] };
        var k = Contacto("ana@cliente.test");
        bd.AddRange(r, c, k);
        await bd.SaveChangesAsync();
        bd.Suscripciones.Add(new Suscripcion { IdContacto = k.Id, IdCampana = c.Id, FechaAlta = ahora });
        await bd.SaveChangesAsync();
        return (r, c, k);
    }

    protected Contacto Contacto(string email) => new() { Email = email, EmailNorm = email, Dominio = email.Split('@')[1],
        Nombre = "Ana", Token = Guid.NewGuid().ToString("N"), Alta = Reloj.GetUtcNow().UtcDateTime };

    /// <summary>Un envío ya hecho del primer correo de la campaña, con su Message-ID.</summary>
    protected async Task<Envio> EnviadoAsync(ContextoLocal bd, Campana c, Contacto k, string messageId)
    {
        var e = new Envio { IdMensaje = c.Mensajes[0].Id, IdContacto = k.Id, IdCampana = c.Id, IdRemitente = c.IdRemitente,
            Email = k.Email, Dominio = k.Dominio, Token = Guid.NewGuid().ToString("N"), Estado = EstadoEnvio.Enviado,
            FechaCreacion = Reloj.GetUtcNow().UtcDateTime.AddMinutes(-40), FechaEnvio = Reloj.GetUtcNow().UtcDateTime.AddMinutes(-30),
            MessageId = messageId };
        bd.Envios.Add(e);
        await bd.SaveChangesAsync();
        return e;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_carpeta, true);
    }

    public sealed class RelojFijo : TimeProvider
    {
        public DateTimeOffset Ahora { get; set; }
        public override DateTimeOffset GetUtcNow() => Ahora;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    public sealed class Fabrica(string cadena) : IDbContextFactory<ContextoLocal>
    {
        public ContextoLocal CreateDbContext() => new(BaseLocal.Opciones(cadena));
    }

    private sealed class SinProteger : IProtectorSecretos
    {
        public string Proteger(string textoPlano) => textoPlano;
        public string Desproteger(string almacenado) => almacenado ?? "";
    }
}
