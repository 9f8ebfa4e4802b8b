namespace Galritor.Programa.Servicios;

// Seguimiento de contactos y qué se ha escrito de cada uno.

/// <summary>
/// Una fila del seguimiento: un contacto y lo que le ha pasado.
/// </summary>
public sealed record FilaSeguimiento(
    int IdContacto,
    string Email,
    string? Nombre,
    DateTime? Fecha,
    int Aperturas,
    int Clics,
    bool Rebotado,
    bool Baja,
    bool Respondio);
