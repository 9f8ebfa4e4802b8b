namespace Galritor.Contratos.Api;

/// <summary>
/// Lo que se envía a diario a la API: versión, sistema, idioma y país del cliente, más el recuento de sus datos
/// (contactos, listas, campañas, mensajes, buzones, envíos, aperturas, clics, bajas y rebotes).
/// Los datos del correo —nombres, direcciones, contraseñas, remitentes— no viajan: sólo recuentos.
/// </summary>
public sealed record Telemetria(
    DateOnly Dia,
    string Version,
    string Windows,
    string Idioma,
    string Pais,
    DateTime? FechaInstalacion,
    int Contactos,
    int ContactosActivos,
    int Listas,
    int Campanas,
    int CampanasActivas,
    int Mensajes,
    int MensajesActivos,
    int Buzones,
    long Envios,
    int Envios30Dias,
    long Aperturas,
    long AperturasPersonas,
    long Clics,
    long Bajas,
    long Rebotes,
    DateTime? UltimoEnvio);
