namespace Galritor.Core.Correo;

/// <summary>Consultas DNS sueltas a un resolutor: 0 el principal, 1 el de reserva.</summary>
public interface IResolutorDns
{
    Task<RespuestaDns> ConsultarAsync(string dominio, TipoConsultaDns tipo, int resolutor, CancellationToken ct);
}

/// <summary>Lo que contestó el DNS a una consulta.</summary>
public enum RespuestaDns
{
    Registros,
    SinRegistros,
    NoAceptaCorreo,
    NoExiste,
    FalloServidor,
    SinRespuesta,
}

public enum TipoConsultaDns
{
    Mx,
    Ns,
    Ip,
}
