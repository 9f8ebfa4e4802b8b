using MimeKit;

namespace Galritor.Core.Buzones;

/// <summary>El acceso a un buzón por IMAP.</summary>
public interface IAccesoImap
{
    /// <summary>Conecta, se autentica y abre la carpeta de la conexión.</summary>
    Task<IBuzonCorreo> AbrirAsync(ConexionImap conexion, bool soloLectura, CancellationToken ct);

    /// <summary>Prueba el acceso sin tocar nada del buzón.</summary>
    Task<PruebaImap> ProbarAsync(ConexionImap conexion, CancellationToken ct = default);
}

/// <summary>Una carpeta abierta de un buzón; al liberarla se cierra la conexión.</summary>
public interface IBuzonCorreo : IAsyncDisposable
{
    /// <summary>Los UID de los mensajes recibidos desde ese día.</summary>
    Task<IReadOnlyList<uint>> DesdeAsync(DateTime desdeUtc, CancellationToken ct);

    Task<IReadOnlyList<ResumenMensaje>> ResumenesAsync(IReadOnlyList<uint> uids, CancellationToken ct);

    Task<MimeMessage> LeerAsync(uint uid, CancellationToken ct);

    Task MarcarLeidosAsync(IReadOnlyList<uint> uids, CancellationToken ct);

    Task MoverAsync(IReadOnlyList<uint> uids, string carpeta, CancellationToken ct);

    Task BorrarAsync(IReadOnlyList<uint> uids, CancellationToken ct);
}
