using Microsoft.Extensions.Localization;
using System.Globalization;

namespace Galritor.Textos;

/// <summary>Los textos de una cantidad: el singular y el plural de cada idioma</summary>
/// <remarks>Apartados de los recursos con un sufijo que marca el número al que se refieren (<c>_uno</c> y
/// <c>_otros</c>); así se pueden escribir, corregir y traducir de una en una, como cualquier otra cadena, y no
/// en el código. Cuál de los dos le toca a un número lo decide el idioma (<see cref="EsSingular"/>).</remarks>
public static class Plurales
{
    /// <summary>El apartado de los textos con que se llama a una cosa cuando es una.</summary>
    public const string SufijoUno = "_uno";

    /// <summary>El apartado de los textos con que se llama a una cosa cuando son cero o más de una.</summary>
    public const string SufijoOtros = "_otros";

    /// <summary>Si a una cantidad le toca la forma singular en ese idioma: en francés, el cero y el uno; en los
    /// demás, solo el uno.</summary>
    public static bool EsSingular(long cantidad, CultureInfo cultura)
    {
        return cultura.TwoLetterISOLanguageName == Idiomas.Frances ? cantidad is 0 or 1 : cantidad == 1;
    }

    /// <summary>Pide la forma que toca leer: <c>{clave}_uno</c> para un caso, <c>{clave}_otros</c> para el
    /// resto; todo ello en el idioma con el que se está leyendo, y con la cantidad, formateada a la manera del
    /// idioma, como primer parámetro.</summary>
    /// <param name="mas">Los demás parámetros que pida el texto, detrás de la cantidad.</param>
    public static string Plural(this IStringLocalizer localizador, string clave, long cantidad, params object[] mas)
    {
        var cultura = CultureInfo.CurrentUICulture;
        var apartado = EsSingular(cantidad, cultura) ? SufijoUno : SufijoOtros;
        var parametros = new object[] { Formato.Numero(cantidad, Idiomas.Cultura(cultura.TwoLetterISOLanguageName)) }.Concat(mas).ToArray();

        return localizador[clave + apartado, parametros].Value;
    }
}
