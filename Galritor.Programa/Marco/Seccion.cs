namespace Galritor.Programa.Marco;

/// <summary>Una sección de la aplicación: su dirección, su icono y la clave de su nombre.</summary>
public sealed record Seccion(string Ruta, string Icono, string Clave);
