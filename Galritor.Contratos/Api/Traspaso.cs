namespace Galritor.Contratos.Api;

/// <summary>
/// Cuerpo de la petición para mover una instalación.
/// </summary>
public sealed record PeticionMover(string HuellaPc, string Version, string Windows);
