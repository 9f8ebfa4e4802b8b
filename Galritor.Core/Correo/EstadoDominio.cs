namespace Galritor.Core.Correo;

/// <summary>Si un dominio puede recibir correo, según sus registros DNS (texto: <c>Dominio.Estado.&lt;valor&gt;</c>).</summary>
public enum EstadoDominio
{
    Desconocido,
    Contactable,
    SinCorreo,
    NoExiste,
}
