namespace Galritor.Datos.Modelo;

// Estado de un contacto. Afecta a si se le puede escribir (Activo) y, si no, por qué.
public enum EstadoContacto : byte
{
    Activo = 0,            // único válido para envío
    BajaVoluntaria = 1,    // pulsó el enlace de baja
    RebotadoDuro = 2,
    Queja = 3,
    EmailInvalido = 4,
    Inactivo = 5,          // caducidad
}
