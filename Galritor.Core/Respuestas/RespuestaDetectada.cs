using Galritor.Datos.Modelo;

namespace Galritor.Core.Respuestas;

/// <summary>
/// Respuesta real de un contacto, ya identificada contra una salida de motor.
/// </summary>
public sealed record RespuestaDetectada(
    int IdContacto,
    string Email,
    string Nombre,
    long IdEnvio,
    int IdCampana,
    string? Asunto,
    DateTime Fecha,
    SalidaAlResponder Salida);

/// <summary>
/// Counts and results of one review pass; both lists start empty and can be added to but never
/// replaced.
/// </summary>
public sealed class InformeRespuestas
{
    public int MensajesRevisados { get; set; }
    public int Automaticas { get; set; }
    public int YaConocidas { get; set; }
    public List<RespuestaDetectada> Detectadas { get; } = [];
    public List<string> Errores { get; } = [];
}
