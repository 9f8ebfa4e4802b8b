using System.Globalization;
using System.Resources;
using System.Text.Json.Serialization;
using Galritor.Textos;

namespace Galritor.Core;

/// <summary>
/// Textos en el idioma <b>del contacto</b>: el idioma lo manda el dato del contacto, normalizado, y no la cultura de la interfaz.
/// Los textos viven en el recurso <c>Galritor.Core.TextosCore</c> del ensamblado; si el idioma no se reconoce se usa castellano.
/// </summary>
public sealed class TextosCore
{
    /// <summary>
    /// Only static members; never instantiated.
    /// </summary>
    private TextosCore()
    {
    }

    /// <summary>Mensaje en el idioma pedido. Si el idioma no es de la tabla, cae a castellano.</summary>
    public static string En(string? idioma, string clave, params object[] argumentos)
    {
        // An unrecognised or null language falls back to Spanish.
        var i = Idiomas.Normalizar(idioma) ?? "es";
        var cultura = Idiomas.CulturaInterfaz(i);
        // A key missing from the resources is returned as is, so a missing text shows its key.
        var valor = Recursos.GetString(clave, cultura) ?? clave;
        return argumentos.Length == 0
            ? valor
            : string.Format(Idiomas.Cultura(cultura.TwoLetterISOLanguageName), valor, argumentos);
    }

    /// <summary>Plural simbólico: <c>clave_uno</c> o <c>clave_otros</c> + el número ya formateado.</summary>
    public static string Plural(string? idioma, string clave, long cantidad, params object[] mas)
    {
        var normalizado = Idiomas.Normalizar(idioma) ?? "es";
        var cultura = Idiomas.Cultura(normalizado);
        // Singular or plural follows the rule of the contact's culture, not a plain comparison
        // with 1.
        var sufijo = Plurales.EsSingular(cantidad, cultura) ? "_uno" : "_otros";
        // The formatted number is always argument {0}; extra arguments start at {1}.
        return En(idioma, clave + sufijo, new[] { Formato.Numero(cantidad, cultura) }.Concat(mas).ToArray());
    }

    /// <summary>
    /// Idioma de la INTERFAZ: el de <c>CultureInfo.CurrentUICulture</c>, normalizado; castellano si no se reconoce.
    /// </summary>
    public static string IdiomaInterfaz =>
        Idiomas.Normalizar(CultureInfo.CurrentUICulture.Name) ?? "es";

    /// <summary>Textos de la interfaz en ese idioma.</summary>
    public static string Interfaz(string clave, params object[] argumentos) =>
        En(IdiomaInterfaz, clave, argumentos);

    /// <summary>
    /// Si una clave existe en el recurso neutro.
    /// </summary>
    public static bool Existe(string clave) =>
        Recursos.GetString(clave, CultureInfo.InvariantCulture) is not null;

    /// <summary>El recurso neutro del ensamblado: <c>Galritor.Core.TextosCore</c>.</summary>
    private static readonly ResourceManager Recursos =
        new("Galritor.Core.TextosCore", typeof(TextosCore).Assembly);
}
