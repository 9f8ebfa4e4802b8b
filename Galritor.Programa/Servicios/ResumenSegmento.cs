using Galritor.Core.Contactos;

namespace Galritor.Programa.Servicios;

/// <summary>Un segmento guardado (lista dinámica), con su nombre y su
/// definición. La definición lleva la regla para contar y listar.</summary>
public sealed record ResumenSegmento(int Id, string Nombre, DefinicionSegmento Definicion);
