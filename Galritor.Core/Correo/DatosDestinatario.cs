/*
 * Holds one recipient's email and optional contact data; Personalizacion.Campos turns a null field
 * into an empty string and trims the rest.
 */
namespace Galritor.Core.Correo;

public sealed record DatosDestinatario(string Email)
{
    public string? Nombre { get; init; }
    public string? Apellidos { get; init; }
    public string? Empresa { get; init; }
    public string? Cargo { get; init; }
    public string? Telefono { get; init; }
    public string? Ciudad { get; init; }
    public string? Pais { get; init; }
    public string? Web { get; init; }
    /// <summary>
    /// Campos adds these under their own names, skipping any key that matches a canonical field
    /// regardless of case.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Personalizados { get; init; }
}
