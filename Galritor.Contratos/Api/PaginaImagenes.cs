namespace Galritor.Contratos.Api;

/// <summary>
/// Página de imágenes subidas, con el consumo y el cupo del remitente en la
/// misma respuesta.
/// </summary>
public sealed record PaginaImagenes(
    IReadOnlyList<ImagenSubida> Imagenes, long Usados, long Cupo);
