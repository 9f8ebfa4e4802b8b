using MimeKit;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Envios;

/// <summary>La entrega de un correo por el servidor SMTP del remitente.</summary>
public interface IEntregaCorreo
{
    /// <summary>Entrega el mensaje a sus destinatarios con la credencial del buzón (contraseña o token).</summary>
    Task EnviarAsync(Remitente remitente, string credencial, MimeMessage mensaje, CancellationToken ct);

    /// <summary>Comprueba que el buzón responde y acepta la credencial, sin enviar nada.</summary>
    Task<PruebaConexion> ProbarAsync(Remitente remitente, string credencial, CancellationToken ct);
}

/// <summary>El informe diario del Pro: si toca hoy y su envío.</summary>
public interface IInformeDiario
{
    Task<bool> TocaAsync(CancellationToken ct = default);

    Task<ResultadoInforme> EnviarAsync(bool prueba = false, CancellationToken ct = default);
}

/// <summary>Lo que el motor pide a la sincronización en cada pasada: bajas y eventos al día.</summary>
public interface ISincronizadorBajas
{
    Task SincronizarSiTocaAsync(CancellationToken ct);
}
