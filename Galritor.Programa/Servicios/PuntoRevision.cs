namespace Galritor.Programa.Servicios;

/// <summary>Un punto de la revisión: el requisito, si es imprescindible, si se cumple y dónde se arregla.</summary>
public sealed record PuntoRevision(Requisito Requisito, bool Imprescindible, bool Cumplido, string Ruta, int Cantidad = 0);
