/*
 * Declares three immutable records with value equality: one filter and two flat row shapes, one
 * per contact and one per click.
 */
namespace Galritor.Core.Resultados;

/// <summary>
/// Every field defaults to null, so new FiltroResultados() carries no dates and no campaign.
/// </summary>
public sealed record FiltroResultados(
    DateTime? Desde = null, DateTime? Hasta = null, int? IdCampana = null);

public sealed record FilaInteres(
    int IdContacto, string Email, string? Nombre, string? Empresa, string? Telefono,
    int Clics, int Aperturas, DateTime? UltimoClic, DateTime? UltimaRespuesta);

public sealed record FilaClic(
    DateTime Fecha, string Email, string? Nombre, string Campana, string Orden, string Url);
