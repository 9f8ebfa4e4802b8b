namespace Galritor.Contratos.Api;

/// <summary>
/// Una página de altas pendientes y el cursor con que seguir pidiendo.
/// </summary>
/// <param name="Altas">Las altas de esta página.</param>
/// <param name="Cursor">Hasta dónde llega la página.</param>
/// <param name="HayMas">Si <paramref name="Cursor"/> todavía deja algo por delante.</param>
public sealed record PaginaAltas(IReadOnlyList<AltaPendiente> Altas, long Cursor, bool HayMas);

/// <summary>
/// La confirmación de las altas entregadas hasta un punto.
/// </summary>
/// <param name="Hasta">El id de la última alta entregada.</param>
public sealed record ConfirmarAltas(long Hasta);
