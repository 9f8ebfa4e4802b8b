namespace Galritor.Core.Resultados;

/// <summary>
/// Una campaña con las métricas agregadas de todos sus mensajes/envíos.
/// </summary>
/// <param name="IdCampana">PK de la campaña.</param>
/// <param name="Campana">Nombre de la campaña.</param>
/// <param name="Metricas">Contadores agregados.</param>
public sealed record FilaCampana(int IdCampana, string Campana, Metricas Metricas);

/// <summary>
/// Un mensaje, identificado por su orden dentro de su campaña y opcionalmente por variante,
/// con su asunto y las métricas de sus envíos.
/// </summary>
/// <param name="IdMensaje">PK del mensaje.</param>
/// <param name="IdCampana">PK de su campaña.</param>
/// <param name="Orden">Posición del mensaje dentro de su campaña, como texto.</param>
/// <param name="Variante">Variante del mensaje.</param>
/// <param name="Asunto">Asunto del mensaje.</param>
/// <param name="Metricas">Contadores agregados.</param>
public sealed record FilaMensaje(
    int IdMensaje,
    int IdCampana,
    string Orden,
    string Variante,
    string Asunto,
    Metricas Metricas);

/// <summary>
/// Un día con las métricas de los envíos del rango.
/// </summary>
/// <param name="Dia">Día calendario.</param>
/// <param name="Metricas">Contadores agregados.</param>
public sealed record FilaDia(DateOnly Dia, Metricas Metricas);

/// <summary>
/// Un proveedor (dominio de email) con las métricas de sus envíos, para la tabla «por proveedor».
/// </summary>
/// <param name="Dominio">El dominio del email del destinatario.</param>
/// <param name="Metricas">Contadores agregados.</param>
public sealed record FilaProveedor(string Dominio, Metricas Metricas);

/// <summary>
/// Fila individual de la lista de aperturas, con el email y el nombre del destinatario.
/// </summary>
/// <param name="Fecha">Hora de la apertura.</param>
/// <param name="Email">Email del destinatario.</param>
/// <param name="Nombre">Nombre del destinatario.</param>
/// <param name="Campana">Nombre de la campaña.</param>
/// <param name="Orden">Orden del mensaje como texto.</param>
/// <param name="EsProxy">true si la apertura vino de un proxy (no lector real).</param>
/// <param name="Dispositivo">Dispositivo estimado de la apertura.</param>
public sealed record FilaApertura(
    DateTime Fecha,
    string Email,
    string Nombre,
    string Campana,
    string Orden,
    bool EsProxy,
    string Dispositivo);
