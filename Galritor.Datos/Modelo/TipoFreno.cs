namespace Galritor.Datos.Modelo;

// Clase de freno. Qué se mide, sobre qué ámbito mira y cómo activa.
// Una regla es "tipo frenoREGLA", no una palabra dentro del nombre: el nombre
// manda para convivir, no para explicar la regla.
public enum TipoFreno : byte
{
    RebotesCampana = 0,       // rebotes existentes en la campaña
    BajasCampana = 1,         // bajas de la campaña (activación: % o porcentaje)
    ProveedorSinRespuesta = 2, // momentos de más sin respuesta en una lista
    RechazoAlBuzon = 3        // rechazos del buzón en la campaña
}
