using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Galritor.Textos;

/// <summary>Los idiomas en los que se escriben los textos del producto, y sus normas para reconocerlos</summary>
/// <remarks>Los códigos llegan con regiones (<c>es-ES</c>) o en mayúsculas (<c>EN</c>); aquí se reducen a la
/// lengua base, que es por lo que se encuentran los nuestros.</remarks>
public static class Idiomas
{
    public const string Castellano = "es";

    public const string Ingles = "en";

    public const string Frances = "fr";

    public const string Italiano = "it";

    public const string Aleman = "de";

    /// <summary>Los cinco, en su orden: castellano, inglés, francés, italiano y alemán.</summary>
    public static readonly IReadOnlyList<string> Todos = [Castellano, Ingles, Frances, Italiano, Aleman];

    /// <summary>La cultura con la que se ponen fechas y decimales en cada idioma: a cada uno le toca una
    /// región (<c>de</c> es de Alemania, <c>fr</c> de Francia).</summary>
    private static readonly Dictionary<string, string> CulturaDeFormato = new(StringComparer.OrdinalIgnoreCase)
    {
        [Castellano] = "es-ES",
        [Ingles] = "en-GB",
        [Frances] = "fr-FR",
        [Italiano] = "it-IT",
        [Aleman] = "de-DE",
    };

    /// <summary>Cada idioma, con su nombre escrito en ese mismo idioma.</summary>
    private static readonly Dictionary<string, string> Autonimos = new(StringComparer.OrdinalIgnoreCase)
    {
        [Castellano] = "Español",
        [Ingles] = "English",
        [Frances] = "Français",
        [Italiano] = "Italiano",
        [Aleman] = "Deutsch",
    };

    /// <summary>Si el código es el de alguno de los nuestros, sin distinguir mayúsculas (<c>ES</c> vale);
    /// con región (<c>es-ES</c>) o vacío no vale.</summary>
    public static bool EsSoportado([NotNullWhen(true)] string? codigo)
    {
        return codigo != null && CulturaDeFormato.ContainsKey(codigo);
    }

    /// <summary>La lengua base de un código (<c>es-ES</c> -> <c>es</c>, <c>IT</c> -> <c>it</c>), o <c>null</c> si no
    /// es de las nuestras o no se puede leer.</summary>
    public static string? Normalizar(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        // Se mira lo que hay delante de la región: "es-ES" y "es_419" son "es".
        var lengua = codigo.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();

        return EsSoportado(lengua) ? lengua : null;
    }

    /// <summary>La cultura con la que se formatean fechas, números y demás en ese idioma. Para cualquier
    /// código que no lo sea, castellano: el idioma de reserva del producto.</summary>
    public static CultureInfo Cultura(string codigo)
    {
        return CultureInfo.GetCultureInfo(CulturaDeFormato.TryGetValue(codigo, out var cultura) ? cultura : CulturaDeFormato[Castellano]);
    }

    /// <summary>La cultura de la interfaz: la que dicta de qué fichero <c>.resx</c> se lee cada texto.
    /// Va en minúsculas. Solo un código de los nuestros (<see cref="EsSoportado"/>) la elige; los demás se
    /// tratan como el castellano.</summary>
    public static CultureInfo CulturaInterfaz(string? codigo)
    {
        return CultureInfo.GetCultureInfo(EsSoportado(codigo) ? codigo.ToLowerInvariant() : Castellano);
    }

    /// <summary>El nombre de un idioma escrito en ese idioma, o el propio código si no le conocemos.</summary>
    public static string Autonimo(string codigo)
    {
        return Autonimos.TryGetValue(codigo, out var nombre) ? nombre : codigo;
    }

    /// <summary>Del idioma que piden las cabeceras del navegador (<c>Accept-Language</c>), el que le toca a la
    /// persona.</summary>
    /// <remarks>El navegador trae <c>[idioma-región];q=X</c> por idioma: <c>it-IT,it;q=0.9,en-US;q=0.8,en;q=0.7</c>.
    /// Se ordenan por peso, de mayor a menor, y a igual peso por el orden en que vienen; gana el primero que sea
    /// de los nuestros. Si ninguno lo es, el de respaldo.</remarks>
    public static string DesdeAcceptLanguage(string? cabecera, string respaldo = Castellano)
    {
        if (string.IsNullOrWhiteSpace(cabecera))
        {
            return respaldo;
        }

        var cultura = cabecera
            .Split(',')
            .Select((parte, orden) =>
            {
                var piezas = parte.Split(';');

                // Sin peso, vale 1.
                var fuerza = 1.0;
                foreach (var opcion in piezas.Skip(1))
                {
                    var valor = opcion.Trim();
                    if (valor.StartsWith("q=", StringComparison.OrdinalIgnoreCase)
                        && double.TryParse(valor[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out var q))
                    {
                        fuerza = q;
                    }
                }

                return (Lengua: Normalizar(piezas[0]), Fuerza: fuerza, Orden: orden);
            })
            .Where(cultura => cultura.Lengua != null && cultura.Fuerza > 0)
            .OrderByDescending(cultura => cultura.Fuerza)
            .ThenBy(cultura => cultura.Orden)
            .Select(cultura => cultura.Lengua)
            .FirstOrDefault();

        return cultura ?? respaldo;
    }
}
