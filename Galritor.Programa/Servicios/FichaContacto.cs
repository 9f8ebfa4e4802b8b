using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// La ficha de un contacto, ya lista para enseñar: los datos, los ids de sus
/// listas y sus etiquetas, sus campañas y su historial.
/// </summary>
public sealed record FichaContacto(
    Contacto               Contacto,
    List<int>              Listas,
    List<int>              Etiquetas,
    List<SuscripcionFicha> Campanas,
    List<EnvioFicha>       Historial);
