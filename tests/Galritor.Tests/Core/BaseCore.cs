using Microsoft.Data.Sqlite;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Core;

/// <summary>Una base real, preparada con <see cref="BaseLocal"/>, en una carpeta temporal que se borra al acabar.</summary>
public abstract class BaseCore : IDisposable
{
    protected readonly string Carpeta = Directory.CreateTempSubdirectory("galritor-core-").FullName;
    protected static readonly TimeProvider Reloj = TimeProvider.System;
    protected static DateTime Ahora => Reloj.GetUtcNow().UtcDateTime;

    protected async Task<ContextoLocal> AbrirAsync()
    {
        var bd = new ContextoLocal(BaseLocal.Opciones(BaseLocal.Cadena(Path.Combine(Carpeta, "galritor.db"))));
        await BaseLocal.PrepararAsync(bd);
        return bd;
    }

    protected static Contacto Contacto(string email, EstadoContacto estado = EstadoContacto.Activo) => new()
    {
        Email = email, EmailNorm = email, Dominio = email.Split('@')[1], Token = Guid.NewGuid().ToString("N"), Alta = Ahora, Estado = estado,
    };

    protected static Campana Campana(string nombre, bool activa = false) => new()
    {
        Nombre = nombre, Activa = activa, FechaCreacion = Ahora,
        Remitente = new Remitente { Nombre = nombre, EmailDe = "ventas@galritor.test", FechaCreacion = Ahora },
        Horarios = HorarioCampana.Semana(),
        Mensajes = [new Mensaje { Orden = "01", Activo = true, FechaCreacion = Ahora, Versiones = [new VersionMensaje { Asunto = "Hola" }] }],
    };

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Carpeta, true);
    }
}
