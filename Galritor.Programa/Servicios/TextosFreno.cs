using System.Globalization;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Los avisos del freno en palabras. El freno guarda sus cifras como «cuántos/de cuántos» (o, en el buzón, la
/// respuesta del servidor) y aquí se dicen en el idioma de la interfaz.
/// </summary>
public static class TextosFreno
{
    public static string Detalle(AvisoFreno aviso, IStringLocalizer t)
    {
        var c = Cifras(aviso.Detalle) ?? ["", ""];
        return aviso.Tipo switch
        {
            TipoFreno.RebotesCampana => t["Freno.Detalle.RebotesCampana", c[0], c[1]],
            TipoFreno.BajasCampana => t["Freno.Detalle.BajasCampana", c[0], c[1]],
            TipoFreno.ProveedorSinRespuesta => t["Freno.Detalle.ProveedorSinRespuesta", aviso.Dominio ?? "", c[0], c[1]],
            _ => t["Freno.Detalle.RechazoAlBuzon", aviso.Detalle],
        };
    }

    /// <summary>Por qué está en pausa un proveedor: los envíos sin respuesta y los días en que se contaron.</summary>
    public static string MotivoProveedor(string motivo, IStringLocalizer t) =>
        Cifras(motivo) is [var n, var de] ? t["Freno.Proveedor", n, de] : motivo;

    private static string[]? Cifras(string texto) =>
        texto.Split('/') is [var a, var b] && int.TryParse(a, CultureInfo.InvariantCulture, out var n)
            && int.TryParse(b, CultureInfo.InvariantCulture, out var de)
            ? [n.ToString("N0", CultureInfo.CurrentCulture), de.ToString("N0", CultureInfo.CurrentCulture)]
            : null;
}
