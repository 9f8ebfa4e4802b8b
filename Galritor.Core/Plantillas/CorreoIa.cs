namespace Galritor.Core.Plantillas;

/// <summary>
/// Lo que devuelve el asistente de escritura: asunto, vista previa, cuerpo y días. Una propuesta.
/// </summary>
public sealed record CorreoIa(string Asunto, string? Preheader, string Cuerpo, int? Dias);
