using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galritor.Core.Plantillas;

/// <summary>
/// Lo que hace a una plantilla un correo del componedor: el contenido estructurado
/// que se edita, y el diseño con el que se compone.
/// </summary>
public sealed record ContenidoCorreo
{
    /// <summary>El diseño de letra y colores: "marca" o "carta".</summary>
    public string Diseno { get; init; } = DisenosCorreo.Carta;

    /// <summary>El cuerpo del correo, de arriba abajo.</summary>
    public List<Bloque> Bloques { get; init; } = [];

    /// <summary>
    /// Enums are stored by name, so renaming a TipoBloque member breaks content already saved. Null
    /// fields are left out, so a block carries only the fields its type uses.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ComoJson() => JsonSerializer.Serialize(this, Opciones);

    /// <summary>null si el texto no es contenido de componedor (una plantilla libre).</summary>
    public static ContenidoCorreo? DesdeJson(string? json)
    {
        // Blank text is a free template and is never parsed.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Text that is not valid JSON throws JsonException and counts as a free template. The
        // literal "null" also yields null.
        try { return JsonSerializer.Deserialize<ContenidoCorreo>(json, Opciones); }
        catch (JsonException) { return null; }
    }

    /// <summary>Contenido nuevo de un cuadro de texto, en el componedor sobrio.</summary>
    public static ContenidoCorreo DeTexto(string texto, string diseno = DisenosCorreo.Carta) =>
        new() { Diseno = diseno, Bloques = [new Bloque(TipoBloque.Texto, Texto: texto)] };
}

/// <summary>Un bloque del cuerpo, con los campos que su tipo usa (el resto, <c>null</c>).</summary>
public sealed record Bloque(
    TipoBloque Tipo,
    string? Texto = null,     // título, subtítulo, párrafo, destacado o el del botón
    string? Url = null,       // botón, imagen
    string? Alt = null,       // imagen: sin él, la imagen no se pone
    string? Enlace = null);   // imagen: a dónde lleva al pulsarla
