namespace Galritor.Programa.Servicios;

/// <summary>Una lista estática del catálogo (EST), con su nombre y cuántos contactos
/// cuelgan de ella.</summary>
public sealed record ResumenLista(int Id, string Nombre, string? Descripcion, int Contactos, int Activos);
