namespace Galritor.Programa.Servicios;

/// <summary>Datos de una tabla ya ordenados y filtrados, listos para exportar.</summary>
public sealed record TablaExportable(string Nombre, IReadOnlyList<string> Titulos, IReadOnlyList<IReadOnlyList<object?>> Filas);
