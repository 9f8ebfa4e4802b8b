/*
 * Immutable description of a chosen image: address, alt text, link, dimensions.
 */
namespace Galritor.Programa.Servicios;

public sealed record ImagenElegida(string Url, string Alt, string Enlace, int Ancho, int Alto);
