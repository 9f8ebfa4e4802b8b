namespace Galritor.Core.Plantillas;

/// <summary>El tipo de un <see cref="Bloque"/> del componedor. Se guarda por su nombre en el JSON del contenido.</summary>
public enum TipoBloque
{
    Texto,
    Titulo,
    Subtitulo,
    Boton,
    Imagen,
    Separador,
    Destacado,
    Firma,
}
