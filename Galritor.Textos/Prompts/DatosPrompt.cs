/*
 * Defines the prompt kinds and the record of inputs Componer reads.
 */
namespace Galritor.Textos.Prompts;

public enum TipoPrompt : byte
{
    EscribirCorreo,
    SecuenciaCompleta,
    Asuntos,
    Antispam,
    Traducir,
    MasCorto,
    MasCercano,
    MasFormal,
}

/// <summary>Lo que <see cref="CatalogoPrompts.Componer"/> necesita para un prompt concreto.</summary>
public sealed record DatosPrompt(TipoPrompt Tipo, PerfilIa Perfil, string IdiomaCorreo)
{
    /// <summary>
    /// With the defaults of 1 and 1, a single email counts as the first of its sequence.
    /// </summary>
    public int Puesto { get; init; } = 1;
    public int Total { get; init; } = 1;
    /// <summary>
    /// Componer clamps this to the range 3 to 5.
    /// </summary>
    public int Correos { get; init; } = 4;
    public string? Asunto { get; init; }
    public string? Cuerpo { get; init; }
    public IReadOnlyList<string> Hallazgos { get; init; } = [];
    public string? IdiomaDestino { get; init; }
}
