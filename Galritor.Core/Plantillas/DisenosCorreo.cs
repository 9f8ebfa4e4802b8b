using System.Text.RegularExpressions;
using Mjml.Net;
using Galritor.Core.Correo;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Plantillas;

/// <summary>
/// El MJML compuesto no es válido: se lanza con los errores del renderizador en vez
/// de devolver un correo roto.
/// </summary>
public sealed class DisenoNoValidoException(string detalle) : InvalidOperationException(detalle);

/// <summary>
/// Los diseños de letra y colores del componedor. La plantilla guarda el nombre;
/// el renderizado, los colores de la empresa y el idioma se ponen al ensamblar.
/// </summary>
public static class DisenosCorreo
{
    /// <summary>La carta: el diseño sobrio.</summary>
    public const string Carta = "carta";
    /// <summary>La de marca: con la cabecera del color del negocio.</summary>
    public const string Marca = "marca";

    /// <summary>Los diseños conocidos.</summary>
    public static IReadOnlyList<string> Todos { get; } = [Carta, Marca];

    private const string F = "Arial, Helvetica, sans-serif";
    private static readonly MjmlRenderer Mjml = new();

    // Los colores fijos del componedor; el de acento sale de la empresa.
    private const string ColTexto = "#2b3137", ColTitulo = "#14181c", ColSuave = "#6b7280", ColFondo = "#f4f5f7", ColLinea = "#e8eaed";

    /// <summary>Compone el contenido a HTML con el diseño elegido.</summary>
    public static string Componer(ContenidoCorreo c, string idioma, FichaEmpresa ficha, string titulo = "")
    {
        var estilo = EstiloCorreo.De(ficha);
        return c.Diseno == Marca
            ? ComponerMarca(c, idioma, ficha, estilo, titulo)
            : ComponerCarta(c, idioma, ficha, estilo, titulo);
    }

    /// <summary>El diseño sobrio: el cuerpo como texto de carta, dentro de la plantilla común.</summary>
    private static string ComponerCarta(ContenidoCorreo c, string idioma, FichaEmpresa ficha, EstiloCorreo estilo, string titulo)
    {
        var cuerpo = new System.Text.StringBuilder();
        foreach (var b in c.Bloques)
        {
            cuerpo.Append(b.Tipo switch
            {
                TipoBloque.Titulo => PlantillaCorreo.Titulo(E(b.Texto)),
                TipoBloque.Subtitulo => PlantillaCorreo.Seccion(E(b.Texto)),
                TipoBloque.Texto => TextoCarta(b.Texto, estilo),
                TipoBloque.Boton => Url(b.Url) is { } ur && !string.IsNullOrWhiteSpace(b.Texto)
                    ? PlantillaCorreo.Boton(b.Texto, ur, estilo) : "",
                TipoBloque.Imagen => Imagen(b),
                TipoBloque.Separador =>
                    "<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:8px 0 26px 0;\"><tr>" +
                        $"<td style=\"border-top:1px solid {ColLinea};font-size:1px;line-height:1px;\">&nbsp;</td>" +
                    "</tr></table>",
                TipoBloque.Destacado => PlantillaCorreo.Destacado(TextoEnLinea(b.Texto, estilo), estilo),
                _ => "",
            });
            cuerpo.Append('\n');
        }

        return PlantillaCorreo.Envolver(cuerpo.ToString().Trim(), idioma, ficha, titulo);
    }

    private static string TextoCarta(string texto, EstiloCorreo estilo) =>
        $"<div style=\"font-family:{F};font-size:16px;line-height:26px;color:" +
        $"{ColTexto};\">{TextoAHtml.Convertir(texto, estilo.Acento)}</div>";

    /// <summary>
    /// El diseño de marca, en MJML: la cabecera del color de acento, la columna de
    /// 600 px, la firma de la empresa y el pie legal.
    /// </summary>
    private static string ComponerMarca(ContenidoCorreo c, string idioma, FichaEmpresa ficha, EstiloCorreo estilo, string titulo)
    {
        var cuerpo = new System.Text.StringBuilder();
        var firmaPuesta = false;
        foreach (var b in c.Bloques)
        {
            cuerpo.Append(b.Tipo switch
            {
                TipoBloque.Titulo => $"<mj-text font-size=\"26px\" line-height=\"34px\" font-weight=\"bold\" color=\"{ColTitulo}\" padding=\"0 0 20px 0\"><h1 style=\"margin:0;font-size:26px;line-height:34px;font-weight:bold;\">{E(b.Texto)}</h1></mj-text>",
                TipoBloque.Subtitulo => $"<mj-text font-size=\"19px\" line-height=\"27px\" font-weight=\"bold\" color=\"{ColTitulo}\" padding=\"10px 0 14px 0\"><h2 style=\"margin:0;font-size:19px;line-height:27px;font-weight:bold;\">{E(b.Texto)}</h2></mj-text>",
                TipoBloque.Texto => $"<mj-text>{TextoAHtml.Convertir(b.Texto, estilo.Acento)}</mj-text>",
                TipoBloque.Boton => Url(b.Url) is { } accion && !string.IsNullOrWhiteSpace(b.Texto)
                    ? $"<mj-button href=\"{E(accion)}\">{E(b.Texto)}</mj-button>" : "",
                TipoBloque.Imagen => Url(b.Url) is { } src && !string.IsNullOrWhiteSpace(b.Alt)
                    ? $"<mj-image src=\"{E(src)}\" alt=\"{E(b.Alt)}\" width=\"520px\"{(Url(b.Enlace) is { } donde ? $" href=\"{E(donde)}\"" : "")} />" : "",
                TipoBloque.Separador => "<mj-divider />",
                TipoBloque.Destacado => "<mj-text padding=\"0 0 22px 0\">" +
                    PlantillaCorreo.Destacado(TextoEnLinea(b.Texto, estilo), estilo)
                        .Replace("margin:0 0 20px 0;", "margin:0;", StringComparison.Ordinal) + "</mj-text>",
                // El bloque de firma pone la de la empresa en su sitio, una sola vez.
                TipoBloque.Firma when !firmaPuesta => FirmaMjml(ficha, estilo, ref firmaPuesta),
                _ => "",
            });
            cuerpo.Append('\n');
        }

        // El correo sin bloques, o sin firma entre ellos, acaba con la de la empresa.
        if (!firmaPuesta) cuerpo.Append(FirmaMjml(ficha, estilo, ref firmaPuesta));

        var mjml =
            $"<mjml lang=\"{idioma}\">\n  <mj-head>\n    <mj-title>{E(titulo)}</mj-title>\n    <mj-attributes>\n      <mj-all font-family=\"{F}\" />\n      <mj-section padding=\"0\" />\n      <mj-column padding=\"0\" />\n      <mj-text font-size=\"16px\" line-height=\"26px\" color=\"{ColTexto}\" padding=\"0\" />\n      <mj-button background-color=\"{estilo.Acento}\" color=\"#ffffff\" font-size=\"16px\" font-weight=\"bold\" border-radius=\"6px\" inner-padding=\"14px 30px\" padding=\"6px 0 24px 0\" align=\"left\" />\n      <mj-image padding=\"0 0 22px 0\" />\n      <mj-divider border-color=\"{ColLinea}\" border-width=\"1px\" padding=\"8px 0 26px 0\" />\n    </mj-attributes>\n  </mj-head>\n"
            + $"  <mj-body background-color=\"{ColFondo}\" width=\"600px\">\n"
            + $"    <mj-section padding=\"28px 0 0 0\"><mj-column><mj-spacer height=\"1px\" /></mj-column></mj-section>\n"
            + "    <mj-raw><!-- SoloHtml --></mj-raw>\n"
            + $"    <mj-section padding=\"0 40px 10px 40px\">\n      <mj-column>\n        <mj-text align=\"right\" font-size=\"12px\" line-height=\"18px\" color=\"{ColSuave}\">{VerEnNavegador(idioma)}</mj-text>\n      </mj-column>\n    </mj-section>\n"
            + "    <mj-raw><!-- /SoloHtml --></mj-raw>\n"
            + Cabecera(ficha, estilo)
            + $"\n    <mj-raw><!-- Contenido --></mj-raw>\n"
            + $"    <mj-section background-color=\"#ffffff\" padding=\"30px 40px 8px 40px\" border-left=\"1px solid {ColLinea}\" border-right=\"1px solid {ColLinea}\">\n      <mj-column>\n{cuerpo}\n      </mj-column>\n    </mj-section>\n"
            + $"    <mj-raw><!-- /Contenido --></mj-raw>\n    <mj-section background-color=\"#fafbfc\" border=\"1px solid {ColLinea}\" border-radius=\"0 0 10px 10px\" padding=\"20px 40px 24px 40px\">\n      <mj-column>\n        <mj-text font-size=\"12px\" line-height=\"19px\" color=\"{ColSuave}\">{PlantillaCorreo.PieLegal(idioma, ficha)}</mj-text>\n      </mj-column>\n    </mj-section>\n"
            + $"    <mj-section padding=\"0 0 28px 0\"><mj-column><mj-spacer height=\"1px\" /></mj-column></mj-section>\n  </mj-body>\n</mjml>";

        // El componedor lee XML: las etiquetas vacías del HTML (<br>, <hr>, <img>) van cerradas.
        mjml = Regex.Replace(mjml, @"<(br|hr|img)\b([^>]*?)\s*/?>", "<$1$2 />");
        var r = Mjml.Render(mjml, new MjmlOptions { KeepComments = true, Beautify = false });
        if (r.Errors.Count > 0) throw new DisenoNoValidoException(string.Join("; ", r.Errors.Select(e => e.Error)));
        return r.Html;
    }

    /// <summary>
    /// Cabecera de marca: una franja del color de acento sobre el logo, o el nombre de la
    /// empresa sobre el color de acento si no hay logo.
    /// </summary>
    private static string Cabecera(FichaEmpresa ficha, EstiloCorreo estilo)
    {
        var nombre = E(ficha.NombreComercial ?? ficha.RazonSocial);
        if (string.IsNullOrWhiteSpace(ficha.LogoUrl))
            return $"<mj-section background-color=\"{estilo.Acento}\" border-radius=\"10px 10px 0 0\" padding=\"26px 40px\">\n" +
                   $"  <mj-column><mj-text font-size=\"22px\" line-height=\"30px\" font-weight=\"bold\" color=\"#ffffff\">{nombre}</mj-text></mj-column>\n" +
                   "</mj-section>";
        return $"<mj-section background-color=\"{estilo.Acento}\" border-radius=\"10px 10px 0 0\" padding=\"0\">\n  <mj-column><mj-spacer height=\"6px\" /></mj-column>\n</mj-section>\n"
            + $"<mj-section background-color=\"#ffffff\" padding=\"28px 40px 0 40px\" border-left=\"1px solid {ColLinea}\" border-right=\"1px solid {ColLinea}\">\n"
            + $"  <mj-column><mj-image src=\"{E(ficha.LogoUrl)}\" alt=\"{nombre}\" width=\"170px\" align=\"left\" padding=\"0\" /></mj-column>\n</mj-section>";
    }

    /// <summary>El enlace «ver en el navegador», con la regla {{UrlVerEnNavegador}} como dirección.</summary>
    private static string VerEnNavegador(string idioma) =>
        "<a href=\"{{UrlVerEnNavegador}}\" style=\"color:" + ColSuave + ";text-decoration:underline;\">" +
        E(TextosCore.En(idioma, "Plantilla.VerEnNavegador")) + "</a>";

    /// <summary>Las líneas de la firma de la empresa como un párrafo MJML, o vacío si falta todo.</summary>
    private static string FirmaMjml(FichaEmpresa ficha, EstiloCorreo estilo, ref bool puesta)
    {
        puesta = true;
        return PlantillaCorreo.LineasFirma(ficha, estilo) is { } firma
            ? $"<mj-divider padding=\"6px 0 20px 0\" /><mj-text font-size=\"15px\" line-height=\"24px\" padding=\"0 0 28px 0\">{firma}</mj-text>"
            : "";
    }

    /// <summary>Escapar para el cuerpo de texto del componedor.</summary>
    private static string E(string? texto) => TextoAHtml.Escapar(texto ?? "");

    /// <summary>
    /// Dirección segura para un enlace del componedor: solo web (http, https) o correo
    /// (mailto). Una dirección sin esquema recibe https://; las reglas {{...}} pasan tal
    /// cual; cualquier otra (javascript:, data:) da null.
    /// </summary>
    public static string? Url(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        if (url.StartsWith("{{", StringComparison.Ordinal)) return url;
        if (!url.Contains("://", StringComparison.Ordinal) && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeMailto)
            ? url : null;
    }

    private static string Imagen(Bloque b)
    {
        if (Url(b.Url) is not { } src || string.IsNullOrWhiteSpace(b.Alt)) return "";
        var imagen = $"<img src=\"{E(src)}\" alt=\"{E(b.Alt)}\" width=\"520\" style=\"display:block;width:100%;max-width:520px;height:auto;border:0;margin:0 0 22px 0;\">";
        return Url(b.Enlace) is { } donde ? $"<a href=\"{E(donde)}\" style=\"text-decoration:none;\">{imagen}</a>" : imagen;
    }

    /// <summary>El texto convertido, pero en línea: una caja no es el sitio de los párrafos.</summary>
    private static string TextoEnLinea(string texto, EstiloCorreo estilo)
    {
        var html = TextoAHtml.Convertir(texto, estilo.Acento);
        // Los saltos de párrafo pasan a <br><br>.
        var salto = Regex.Replace(html, "</p>\\s*<p[^>]*>", "<br><br>")
            .Replace("</p>", "", StringComparison.Ordinal);
        return Regex.Replace(salto, "<p[^>]*>", "").Trim();
    }
}
