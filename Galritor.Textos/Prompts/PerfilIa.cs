namespace Galritor.Textos.Prompts;

/// <summary>El negocio del usuario. Las variables que arman los prompts son estas seis.</summary>
public sealed record PerfilIa
{
    /// <summary>
    /// Fields default to empty, so a new profile is not Completo and Componer omits all its lines.
    /// </summary>
    public string Empresa { get; init; } = "";
    public string Producto { get; init; } = "";
    public string Destinatarios { get; init; } = "";
    public string Tono { get; init; } = "";
    public string Objetivo { get; init; } = "";
    public string Llamada { get; init; } = "";

    /// <summary>El mínimo imprescindible: empresa, producto y destinatarios.</summary>
    public bool Completo => Empresa.Length > 0 && Producto.Length > 0 && Destinatarios.Length > 0;
}
