using System.Text.RegularExpressions;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Correo;

/// <summary>
/// Plantilla HTML base de los correos comerciales. El cuerpo que escribe el usuario se
/// envuelve en esta plantilla al enviar o al ver la previsualización.
///
/// Diseño en una sola columna de 600px centrada, todo en CSS en línea, con la fuente
/// Arial / Helvetica / sans-serif. El dimensionamiento se escribe con los atributos
/// clásicos (width, cellpadding...), que los clientes sí entienden.
///
/// Va con DOCTYPE + <html> + <head> + <body>. La zona del cuerpo está delimitada con los
/// comentarios Contenido y /Contenido; entre SoloHtml y /SoloHtml va el enlace para ver
/// el correo en el navegador.
/// </summary>
public static partial class PlantillaCorreo
{
    private const string F = "Arial, Helvetica, sans-serif";

    /// <summary>Escapa un texto para ponerlo en el HTML; nulo cuenta como vacío.</summary>
    private static string H(string? texto) => TextoAHtml.Escapar(texto ?? "");

    /// <summary>Párrafo del cuerpo del correo.</summary>
    public static string Parrafo(string textoHtml) =>
        $"<p style=\"margin:0 0 18px 0;font-family:{F};font-size:16px;line-height:26px;color:#2b3137;\">{textoHtml}</p>";

    /// <summary>Título del correo.</summary>
    public static string Titulo(string texto) =>
        $"<h1 style=\"margin:0 0 20px 0;font-family:{F};font-size:25px;line-height:33px;" +
        $"font-weight:bold;color:#14181c;\">{texto}</h1>";

    /// <summary>Encabezado de una sección, con la separación de arriba que la divide del resto.</summary>
    public static string Seccion(string texto) =>
        $"<h2 style=\"margin:34px 0 14px 0;padding-top:24px;border-top:1px solid #e8eaed;" +
        $"font-family:{F};font-size:19px;line-height:27px;font-weight:bold;color:#14181c;\">{texto}</h2>";

    /// <summary>Lista de puntos, con sangrado e interlínea fijos.</summary>
    public static string Lista(params string[] elementos)
    {
        // Items are inserted as HTML without escaping, and the caller must escape any plain text.
        string filas = string.Join("\n", elementos.Select(e => "  <li style=\"margin:0 0 9px 0;padding-left:2px;\">" + e + "</li>"));
        return $"<ul style=\"margin:0 0 20px 0;padding:0 0 0 22px;font-family:{F};" +
               $"font-size:16px;line-height:26px;color:#2b3137;\">\n{filas}\n</ul>";
    }

    /// <summary>Recuadro destacado, con el borde izquierdo del color de acento.</summary>
    public static string Destacado(string textoHtml, EstiloCorreo estilo) =>
        $"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 20px 0;\">\n" +
        $"  <tr>\n    <td style=\"padding:16px 20px;background-color:#f1f6fd;border-left:3px solid {estilo.Acento};border-radius:4px;\n" +
        $"               font-family:{F};font-size:16px;line-height:26px;color:#2b3137;\">{textoHtml}</td>\n  </tr>\n</table>";

    /// <summary>Botón de acción, hecho con una tabla y un enlace.</summary>
    public static string Boton(string texto, string url, EstiloCorreo estilo) =>
        $"<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:6px 0 24px 0;\">\n" +
        $"  <tr>\n    <td align=\"center\" bgcolor=\"{estilo.Acento}\" style=\"border-radius:6px;\">\n" +
        $"      <a href=\"{H(url)}\" style=\"display:inline-block;padding:14px 30px;font-family:{F};font-size:16px;\n" +
        $"                 font-weight:bold;color:#ffffff;text-decoration:none;border-radius:6px;\">{H(texto)}</a>\n" +
        $"    </td>\n  </tr>\n</table>";

    /// <summary>Plantilla completa en la que el cuerpo ocupa el hueco del Contenido.</summary>
    public static string Envolver(string contenidoHtml, string idioma, FichaEmpresa ficha, string tituloPrevio = "")
    {
        // The accent colour used by the stripe, the buttons and the signature links all comes from
        // this one style.
        EstiloCorreo estilo = EstiloCorreo.De(ficha);
        // A blank body gets a placeholder paragraph, so the preview never shows an empty cell.
        // Otherwise the content is inserted as raw HTML, not escaped.
        string hueco = string.IsNullOrWhiteSpace(contenidoHtml)
            ? Parrafo(TextosCore.En(idioma, "Plantilla.EscribeAqui"))
            : contenidoHtml;

        // With $$, single braces are literal, so the CSS @media block needs no escaping. The
        // nested "{{UrlVerEnNavegador}}" string is written out literally as a per-recipient
        // marker.
        return
            $$"""
              <!DOCTYPE html>
              <html lang="{{idioma}}">
              <head>
              <meta charset="UTF-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <meta http-equiv="X-UA-Compatible" content="IE=edge">
              <meta name="color-scheme" content="light">
              <meta name="supported-color-schemes" content="light">
              <title>{{H(tituloPrevio)}}</title>
              <style>
              @media only screen and (max-width: 620px) { .sz-lado { padding-left: 22px !important; padding-right: 22px !important; } }
              </style>
              </head>
              <body style="margin:0;padding:0;background-color:#f4f5f7;-webkit-text-size-adjust:100%;">

              <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="background-color:#f4f5f7;">
                <tr>
                  <td align="center" style="padding:28px 12px;">

                    <!--[if mso]><table role="presentation" width="600" align="center" cellpadding="0" cellspacing="0" border="0"><tr><td><![endif]-->
                    <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0"
                           style="width:100%;max-width:600px;background-color:#ffffff;border:1px solid #e8eaed;border-radius:10px;">

                      <!-- Franja superior -->
                      <tr>
                        <td style="height:4px;background-color:{{estilo.Acento}};border-radius:10px 10px 0 0;line-height:4px;font-size:4px;">&nbsp;</td>
                      </tr>

                      <!-- SoloHtml -->
                      <tr>
                        <td class="sz-lado" align="right" style="padding:14px 40px 0 40px;font-family:{{F}};font-size:12px;line-height:18px;color:#6b7280;">
                          <a href="{{"{{UrlVerEnNavegador}}"}}" style="color:#6b7280;text-decoration:underline;">{{H(TextosCore.En(idioma, "Plantilla.VerEnNavegador"))}}</a>
                        </td>
                      </tr>
                      <!-- /SoloHtml -->
              {{Logo(ficha)}}
                      <!-- Contenido -->
                      <tr>
                        <td class="sz-lado" style="padding:18px 40px 8px 40px;">
              {{hueco}}
                        </td>
                      </tr>
                      <!-- /Contenido -->
              {{Firma(ficha, estilo)}}
                      <!-- Pie legal -->
                      <tr>
                        <td class="sz-lado" style="padding:20px 40px 24px 40px;background-color:#fafbfc;border-top:1px solid #e8eaed;
                                   border-radius:0 0 10px 10px;font-family:{{F}};font-size:12px;line-height:19px;color:#6b7280;">
                          {{PieLegal(idioma, ficha)}}
                        </td>
                      </tr>

                    </table>
                    <!--[if mso]></td></tr></table><![endif]-->

                  </td>
                </tr>
              </table>

              </body>
              </html>
              """;
    }

    /// <summary>El pie legal del correo, con los marcadores del destinatario ({{Email}} y {{UrlBaja}}).</summary>
    public static string PieLegal(string idioma, FichaEmpresa ficha)
    {
        string encargado = H(ficha.RazonSocial);
        // Missing NIF or address become null and are dropped on the next line. For example, with
        // no NIF the block is "Razón · Dirección" with no doubled separator.
        string[] datos = new[] { encargado, string.IsNullOrWhiteSpace(ficha.Nif) ? null : H(TextosCore.En(idioma, "Pie.Nif", ficha.Nif)), string.IsNullOrWhiteSpace(ficha.DireccionCompleta) ? null : H(ficha.DireccionCompleta) };
        string bloqueDatos = string.Join(" · ", datos.Where(s => s != null));
        // Only a null EmailContacto falls back to FirmaEmail. An empty string is kept and hides
        // the data-protection link.
        string email = ficha.EmailContacto ?? ficha.FirmaEmail ?? "";
        string proteccion = email.Length == 0 ? ""
            : $"""

                        &nbsp;·&nbsp;
                        <a href="mailto:{email}?subject={Uri.EscapeDataString(TextosCore.En(idioma, "Pie.ProteccionDatos"))}" style="color:#6b7280;text-decoration:underline;">{H(TextosCore.En(idioma, "Pie.ProteccionDatos"))}</a>
            """;
        return
            $"""
            {TextosCore.En(idioma, "Pie.RecibesPlantilla", "<strong style=\"color:#2b3137;\">{{Email}}</strong>", bloqueDatos)}
                        <br><br>
                        <a href="{"{{UrlBaja}}"}" style="color:#6b7280;text-decoration:underline;">{H(TextosCore.En(idioma, "Pie.NoQuieroRecibir"))}</a>{proteccion}
                        <br><br>
                        <span style="font-size:11px;line-height:17px;">
                          {H(TextosCore.En(idioma, "Pie.ClausulaRgpd", ficha.RazonSocial, (string.IsNullOrWhiteSpace(ficha.DireccionCompleta) ? ficha.RazonSocial : ficha.DireccionCompleta), email))}
                        </span>
            """;
    }

    /// <summary>Fila del logo; vacía si la ficha no tiene logo.</summary>
    private static string Logo(FichaEmpresa ficha)
    {
        // A blank LogoUrl removes the entire row, not just the image.
        if (string.IsNullOrWhiteSpace(ficha.LogoUrl)) return "";
        // Only a null NombreComercial falls back to RazonSocial.
        string nombre = H(ficha.NombreComercial ?? ficha.RazonSocial);
        return
            $"""

                    <!-- Logo -->
                    <tr>
                      <td class="sz-lado" style="padding:18px 40px 0 40px;">
                        <img src="{H(ficha.LogoUrl)}" alt="{nombre}" width="160" style="display:block;max-width:160px;height:auto;border:0;">
                      </td>
                    </tr>

            """;
    }

    /// <summary>Fila de la firma; vacía si no hay firmante.</summary>
    private static string Firma(FichaEmpresa ficha, EstiloCorreo estilo)
    {
        string? lineas = LineasFirma(ficha, estilo);
        return lineas is null ? "" :
            $"""

                    <!-- Firma -->
                    <tr>
                      <td class="sz-lado" style="padding:8px 40px 28px 40px;">
                        <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0">
                          <tr>
                            <td style="padding-top:22px;border-top:1px solid #e8eaed;font-family:{F};
                                       font-size:15px;line-height:24px;color:#2b3137;">
                              {lineas}
                            </td>
                          </tr>
                        </table>
                      </td>
                    </tr>

            """;
    }

    /// <summary>Líneas de la firma ya escapadas; nulo si no hay firmante.</summary>
    public static string? LineasFirma(FichaEmpresa ficha, EstiloCorreo estilo)
    {
        // Null means there is no signer, and Firma turns it into an empty string so the signature
        // row disappears.
        if (string.IsNullOrWhiteSpace(ficha.FirmaNombre)) return null;
        List<string> filas = new() { $"<strong style=\"color:#14181c;\">{H(ficha.FirmaNombre)}</strong>" };

        // Blank parts are skipped. For example, cargo "Director" with no NombreComercial and
        // RazonSocial "Acme" gives "Director · Acme".
        string puesto = string.Join(" · ", new[] { ficha.FirmaCargo, ficha.NombreComercial ?? ficha.RazonSocial }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (puesto.Length > 0) filas.Add($"<span style=\"color:#6b7280;\">{H(puesto)}</span>");

        List<string> contacto = new();
        // Only spaces are stripped for the tel: link, so "600 123 456" becomes tel:600123456. The
        // visible text keeps its spaces.
        if (!string.IsNullOrWhiteSpace(ficha.FirmaTelefono)) contacto.Add($"<a href=\"tel:{ficha.FirmaTelefono.Replace(" ", "", StringComparison.Ordinal)}\" style=\"color:{estilo.Acento};text-decoration:none;\">{H(ficha.FirmaTelefono)}</a>");
        if (!string.IsNullOrWhiteSpace(ficha.FirmaEmail)) contacto.Add($"<a href=\"mailto:{ficha.FirmaEmail}\" style=\"color:{estilo.Acento};\">{H(ficha.FirmaEmail)}</a>");
        if (!string.IsNullOrWhiteSpace(ficha.Web)) contacto.Add($"<a href=\"{H(ficha.Web)}\" style=\"color:{estilo.Acento};\">{H(WebSinProtocolo(ficha.Web))}</a>");
        // All contact links share one line, separated by middle dots.
        if (contacto.Count > 0) filas.Add(string.Join("\n                  &nbsp;·&nbsp;\n                  ", contacto));

        // The indentation inside the separators only lines up with the surrounding template markup
        // and has no effect on rendering.
        return string.Join("<br>\n                  ", filas);
    }

    /// <summary>La web sin su "http://" o "https://" ni la barra final.</summary>
    public static string WebSinProtocolo(string web) =>
        Regex.Replace(web, "^https?://", "", RegexOptions.IgnoreCase).TrimEnd('/');

    /// <summary>
    /// Recupera el cuerpo a partir del HTML de una plantilla guardada: lo que hay en la
    /// celda entre los comentarios Contenido y /Contenido. Sin esa zona devuelve el HTML tal cual.
    /// </summary>
    public static string ExtraerContenido(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        Match m = ZonaContenido().Match(html);
        // Trim drops the indentation and newlines that sit around the cell content. Without a
        // delimited zone, the whole HTML comes back unchanged as the body.
        return m.Success ? m.Groups["contenido"].Value.Trim() : html;
    }

    /// <summary>Si el HTML ya trae la estructura de plantilla (está delimitado).</summary>
    public static bool UsaPlantilla(string? html) => !string.IsNullOrEmpty(html) && ZonaContenido().IsMatch(html);

    /// <summary>
    /// Mete un contenido nuevo en el hueco de una plantilla ya guardada, que la conserva
    /// entera. Si la plantilla no estuviera delimitada se envuelve como una nueva.
    /// </summary>
    public static string ReemplazarContenido(string? html, string contenidoNuevo, string idioma, FichaEmpresa ficha)
    {
        // Without a delimited zone the stored HTML is discarded and a fresh template is built.
        // tituloPrevio stays empty here.
        if (!UsaPlantilla(html)) return Envolver(contenidoNuevo, idioma, ficha);
        // The regex is lazy but must end at "</td></tr><!-- /Contenido -->". A body holding its
        // own tables, such as Destacado or Boton, still matches as a whole.
        return ZonaContenido().Replace(html!, m =>
        {
            // Offsets are relative to the match. For example, a match at 500 with its group at 620
            // gives cabeza 120. Only the group's text is swapped, so the row, the cell attributes
            // and the comments around it stay byte for byte.
            int cabeza = m.Groups["contenido"].Index - m.Index;
            int largo = m.Groups["contenido"].Length;
            // The newlines added here are removed again by the Trim in ExtraerContenido, so
            // repeated replace and extract cycles do not pile up blank lines.
            return m.Value[..cabeza] + "\n" + contenidoNuevo + "\n" + m.Value[(cabeza + largo)..];
        });
    }

    /// <summary>
    /// La zona del cuerpo: la celda de la fila que va entre los comentarios Contenido y /Contenido.
    /// </summary>
    [GeneratedRegex(@"<!--\s*Contenido\s*-->\s*<tr>\s*<td[^>]*>(?<contenido>.*?)</td>\s*</tr>\s*<!--\s*/Contenido\s*-->",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ZonaContenido();
}
