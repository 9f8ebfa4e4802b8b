using Galritor.Core.Plantillas;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Todo lo que hay editado en un correo, de una pasada. Una página no puede
/// abrir varias consultas enteras por correo sin pagar la base cada vez, y el
/// editor, la vista real y el módulo de personas necesitan lo mismo.
/// </summary>
public sealed record EdicionCorreo(
    Mensaje Mensaje,
    Campana Campana,
    int Posicion,
    int Total,
    FichaEmpresa? Ficha,
    IReadOnlyList<string> CamposPropios,
    List<EdicionVersion> Versiones);

/// <summary>
/// Una versión del correo, en la forma que el editor edita: por bloques
/// cuando los tiene y por código cuando no.
/// </summary>
public sealed class EdicionVersion
{
    public int Id { get; set; }

    /// <summary>
    /// A version built without a language counts as Spanish, since the default is "es".
    /// </summary>
    public string Idioma { get; set; } = "es";

    /// <summary>
    /// Subject and HTML start empty rather than null, so readers need no null check.
    /// </summary>
    public string Asunto { get; set; } = "";

    /// <summary>
    /// Unlike the subject, the preheader may be null when none was given.
    /// </summary>
    public string? Preheader { get; set; }

    /// <summary>
    /// When Contenido is null the message is edited as code through this string.
    /// </summary>
    public string Html { get; set; } = "";

    /// <summary>El texto sin formato. Vacío si no se ha puesto.</summary>
    public string? Texto { get; set; }

    /// <summary>
    /// Los bloques del cuerpo, o null si el mensaje se escribió como código.
    /// </summary>
    public ContenidoCorreo? Contenido { get; set; }
}
