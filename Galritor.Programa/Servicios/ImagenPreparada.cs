namespace Galritor.Programa.Servicios;

/// <summary>
/// Una imagen lista para mostrar y guardar: los bytes tal cual, su tipo y sus dimensiones.
/// </summary>
public sealed record ImagenPreparada(byte[] Datos, string Tipo, int Ancho, int Alto);
