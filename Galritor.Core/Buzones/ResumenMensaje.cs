using System;
using System.Collections.Generic;
using MimeKit;

namespace Galritor.Core.Buzones;

/// <summary>Resumen de un mensaje recibido: lo justo para correlacionar y para heurística.</summary>
/// <param name="Uid">UID estable dentro de la carpeta del buzón.</param>
/// <param name="Fecha">Fecha del mensaje (<c>Date</c> o, en su defecto, fecha de recepción).</param>
/// <param name="De">Dirección del remitente, en minúsculas y sin nombre.</param>
/// <param name="Asunto">Asunto del mensaje.</param>
/// <param name="MessageId">
/// Cabecera <c>Message-ID</c> del mensaje, en su forma bruta (con corchetes, p. ej.
/// <c>&lt;id@dominio&gt;</c>), o <c>null</c> si no la tiene. Es la clave de la correlación
/// robusta: las respuestas del cliente la citan en <c>In-Reply-To</c>/<c>References</c>.
/// </param>
/// <param name="InReplyTo">Referencia al mensaje contestado, en bruto, o <c>null</c>.</param>
/// <param name="References">Cadena de identificadores de conversación, en bruto (puede estar vacía).</param>
/// <param name="Cabeceras">Lista completa de cabeceras del mensaje. Se guarda entera para poder heurísticas luego.</param>
public sealed record ResumenMensaje(
    uint Uid,
    DateTime Fecha,
    string De,
    string Asunto,
    string? MessageId,
    string? InReplyTo,
    IReadOnlyList<string> References,
    HeaderList Cabeceras);
