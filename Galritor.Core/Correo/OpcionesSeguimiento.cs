namespace Galritor.Core.Correo;

/// <summary>
/// Toda la configuración que necesita el seguimiento: dónde va la URL base, qué instalación
/// es y con qué clave se firman los enlaces.
/// </summary>
public sealed class OpcionesSeguimiento
{
    /// <summary>Dirección base de la app (https://…/public) donde vive el punto de entrada.</summary>
    public string UrlBase { get; set; } = "";

    /// <summary>Identificador de la instalación.</summary>
    public string Instalacion { get; set; } = "";

    /// <summary>Secreto con el que se firman los enlaces.</summary>
    public string ClaveFirma { get; set; } = "";

    /// <summary>True cuando hay con qué firmar y dónde apuntar.</summary>
    public bool Configurado => UrlBase.StartsWith("http", StringComparison.OrdinalIgnoreCase) && ClaveFirma.Length > 0;
}
