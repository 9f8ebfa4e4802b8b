using System.Net.Http;
using System.Security.Cryptography;

using Microsoft.Extensions.Localization;

using Galritor.Core.Sincronizacion;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Los errores que puede dar la conexión con Galritor.Api, ya dichos en castellano.
/// </summary>
/// <remarks>
/// Un código que aún no tenga texto cae al mensaje de carácter general.
/// </remarks>
public static class ErroresApi
{
    /// <summary>
    /// El mensaje de un error de la API, o el de carácter general si <paramref name="ex"/> no lo es.
    /// </summary>
    public static string Texto(IStringLocalizer<TextosPrograma> t, Exception ex)
    {
        // The 429 case must stay above the general ErrorApiException case; in the other order it
        // would build "ErrorApi.429" instead of its shared key.
        string clave = ex switch
        {
            ErrorApiException { Codigo: "429" } => "ErrorApi.demasiadas",
            ErrorApiException e => "ErrorApi." + e.Codigo,
            HttpRequestException or TaskCanceledException => "ErrorApi.SinConexion",
            CryptographicException => "ErrorApi.TokenNoValido",
            _ => "ErrorApi.Otro",
        };

        var texto = t[clave];
        // Any key without a resource, such as an API code with no text yet, falls back to the
        // general message.
        return texto.ResourceNotFound ? t["ErrorApi.Otro"] : texto;
    }

    /// <summary>Si <paramref name="ex"/> viene de la API o de la conexión con ella.</summary>
    public static bool EsDeLaApi(Exception ex) =>
        ex is ErrorApiException or HttpRequestException or TaskCanceledException or CryptographicException;
}
