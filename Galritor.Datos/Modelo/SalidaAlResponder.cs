namespace Galritor.Datos.Modelo;

// Qué hace con los mensajes que responden. Antes: un punto global de la
// cuenta que se aplicaba a todas las campañas a la vez. Ahora cada campaña
// tiene el suyo, con valor por defecto de la cuenta; este enum es el de la
// campaña (y, cuando exista, el del contacto).
public enum SalidaAlResponder : byte
{
    NoSacar = 0,        // no hace nada; se queda como está
    DeEstaCampana = 1,  // corta solo la secuencia de la campaña donde respondió
    DeTodas = 2         // lo da de baja + añade al contacto a la lista de baja
}
