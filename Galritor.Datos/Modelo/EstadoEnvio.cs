namespace Galritor.Datos.Modelo;

// Estado de un envío individual.
public enum EstadoEnvio : byte
{
    Pendiente = 0,         // aún no se mandó
    Enviado = 1,           // aceptado por el servidor SMTP
    ErrorTemporal = 2,     // falló pero se reintenta
    ErrorPermanente = 3,   // sin destinatario válido; no se reintenta
    Cancelado = 4,         // la campaña se canceló antes de enviarse
}
