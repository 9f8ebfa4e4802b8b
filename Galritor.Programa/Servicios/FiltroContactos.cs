using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Criterios de búsqueda y segmentación del público.
/// </summary>
public sealed record FiltroContactos
{
    /// <summary>
    /// Text that is empty or only whitespace counts as no criterion in SinFiltros.
    /// </summary>
    public string? Texto { get; init; }

    public EstadoContacto? Estado { get; init; }

    public bool SoloBajasYMalas { get; init; }

    public int? IdLista { get; init; }

    public int? IdEtiqueta { get; init; }

    public int? IdSegmento { get; init; }

    /// <summary>
    /// Sacados is not checked by SinFiltros, so setting Sacados without this id still leaves
    /// SinFiltros true.
    /// </summary>
    public int? IdCampana { get; init; }

    /// <summary>
    /// Solo a los que <b>ya sacó</b> la campaña <see cref="IdCampana"/>.
    /// </summary>
    public bool Sacados { get; init; }

    /// <summary>
    /// Verdadero cuando no se ha puesto ningún criterio.
    /// </summary>
    public bool SinFiltros =>
        string.IsNullOrWhiteSpace(Texto)
        && !Estado.HasValue
        && !SoloBajasYMalas
        && !IdLista.HasValue
        && !IdEtiqueta.HasValue
        && !IdSegmento.HasValue
        && !IdCampana.HasValue;
}
