namespace Galritor.Contratos.Api;

/// <summary>
/// Un evento de seguimiento que la API guarda: su tipo, el token que lo identifica, la fecha, si vino de un proxy,
/// el dispositivo que lo generó y, según el caso, la URL o el motivo.
/// </summary>
public sealed record EventoSeguimiento(
    long Id,
    TipoEvento Tipo,
    string Token,
    DateTime Fecha,
    bool EsProxy,
    Dispositivo? Dispositivo,
    string? Url,
    string? Motivo);

/// <summary>
/// Una página de eventos desde un cursor. Se pide en bucle hasta que <c>HayMas</c> sea falso.
/// </summary>
public sealed record PaginaEventos(
    IReadOnlyList<EventoSeguimiento> Eventos,
    long Cursor,
    bool HayMas);

/// <summary>
/// Recogida confirmada: los eventos hasta <c>Hasta</c> ya se han recibido.
/// </summary>
public sealed record ConfirmarEventos(long Hasta);
