/*
 * Builds the deletion certificate from an InformeBorrado and the company's FichaEmpresa, once as
 * plain text for the attachment and once as HTML. Both public methods emit the same sections in
 * the same order: header, responsible party, what was deleted with its counts, how it is
 * guaranteed, and a generation footer. Shared iterator helpers supply each section's lines, so the
 * two formats cannot drift apart. All wording comes from TextosCore keys in the requested
 * language, and dates are shown in the clock's local time zone.
 */
using System.Net;
using System.Text;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core.Contactos;

/// <summary>El certificado del borrado. Es el justificante que pide quien ejerce el
/// derecho de supresión o de acceso: qué se ha hecho, con qué pista, y quién lo firma.</summary>
public static class CertificadoSupresion
{
    /// <summary>Lo que viajará en el adjunto de la respuesta.</summary>
    public static string Texto(InformeBorrado i, FichaEmpresa ficha, string idioma, TimeProvider reloj)
    {
        var t = new StringBuilder();
        // The 62-character rule frames the document, sitting under the title and again above the
        // footer.
        var regla = new string('=', 62);
        // The title is uppercased with the language's own culture, so casing follows that
        // language's rules.
        t.AppendLine(T(idioma, "Certificado.Titulo").ToUpper(Idiomas.Cultura(idioma))).AppendLine(regla).AppendLine();

        foreach (var l in Cabecera(i, idioma, reloj))
            t.AppendLine(l);

        t.AppendLine();
        Seccion(t, T(idioma, "Certificado.Responsable"));
        foreach (var l in Responsable(ficha, idioma))
            t.AppendLine(l);

        t.AppendLine();
        Seccion(t, T(idioma, "Certificado.QueSeHaHecho"));
        t.AppendLine(T(idioma, "Certificado.Suprimido", i.Pista)).AppendLine();
        foreach (var p in Partidas(i, idioma))
            t.AppendLine("  · " + p);
        t.AppendLine().AppendLine(T(idioma, "Certificado.NoArchivados")).AppendLine();

        Seccion(t, T(idioma, "Certificado.ComoSeGarantiza"));
        t.AppendLine(T(idioma, "Certificado.Huella")).AppendLine();
        t.AppendLine(T(idioma, "Certificado.BaseLegal")).AppendLine();

        t.AppendLine(regla);
        t.AppendLine(Generado(idioma, reloj));
        return t.ToString();
    }

    /// <summary>La misma noticia, en HTML. Es lo que viaja en el cuerpo, si viaja un cuerpo.</summary>
    public static string Html(InformeBorrado i, FichaEmpresa ficha, string idioma, TimeProvider reloj)
    {
        // This local function shadows the method name and HTML-encodes every piece of text, so a
        // company name or address containing < or & cannot break the markup.
        static string Html(string texto) => WebUtility.HtmlEncode(texto);

        var h = new StringBuilder();
        // The lang attribute and the title also go through encoding, since both take outside
        // values.
        h.Append($"<!DOCTYPE html><html lang=\"{Html(idioma)}\"><head><meta charset=\"utf-8\">" +
                 $"<title>{Html(T(idioma, "Certificado.Titulo"))} {Html(i.Referencia)}</title></head>" +
                 "<body style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#1d2433;max-width:680px;margin:32px auto;\">");

        h.Append($"<h1 style=\"font-size:20px;margin:0 0 16px 0;\">{Html(T(idioma, "Certificado.Titulo"))}</h1>");
        // Each header line is encoded before joining, so the only line breaks are the <br> tags
        // added by the join.
        h.Append("<p>" + string.Join("<br>", Cabecera(i, idioma, reloj).Select(Html)) + "</p>");

        h.Append($"<h2 style=\"font-size:15px;margin:24px 0 8px 0;\">{Html(T(idioma, "Certificado.Responsable"))}</h2>");
        h.Append("<p>" + string.Join("<br>", Responsable(ficha, idioma).Select(Html)) + "</p>");

        h.Append($"<h2 style=\"font-size:15px;margin:24px 0 8px 0;\">{Html(T(idioma, "Certificado.QueSeHaHecho"))}</h2>");
        h.Append($"<p>{Html(T(idioma, "Certificado.Suprimido", i.Pista))}</p><ul>");
        foreach (var p in Partidas(i, idioma))
            h.Append($"<li>{Html(p)}</li>");
        h.Append($"</ul><p>{Html(T(idioma, "Certificado.NoArchivados"))}</p>");

        h.Append($"<h2 style=\"font-size:15px;margin:24px 0 8px 0;\">{Html(T(idioma, "Certificado.ComoSeGarantiza"))}</h2>");
        h.Append($"<p>{Html(T(idioma, "Certificado.Huella"))}</p><p>{Html(T(idioma, "Certificado.BaseLegal"))}</p>");

        h.Append($"<p style=\"color:#5b6475;font-size:11px;border-top:1px solid #d5d9e0;padding-top:8px;margin-top:24px;\">{Html(Generado(idioma, reloj))}</p>");
        h.Append("</body></html>");
        return h.ToString();
    }

    /// <summary>
    /// The requester line is left out when it is empty.
    /// </summary>
    private static IEnumerable<string> Cabecera(InformeBorrado i, string idioma, TimeProvider reloj)
    {
        yield return T(idioma, "Certificado.Referencia", i.Referencia);
        yield return T(idioma, "Certificado.Fecha", FechaYHora(idioma,
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(i.Fecha, DateTimeKind.Utc), reloj.LocalTimeZone)));
        if (i.Solicitante.Length > 0) yield return T(idioma, "Certificado.Solicitante", i.Solicitante);
    }

    /// <summary>
    /// The company name is always printed, while the NIF, address and contact email appear only
    /// when they have content.
    /// </summary>
    private static IEnumerable<string> Responsable(FichaEmpresa f, string idioma)
    {
        yield return f.RazonSocial;
        if (!string.IsNullOrWhiteSpace(f.Nif)) yield return T(idioma, "Pie.Nif", f.Nif);
        if (f.DireccionCompleta.Length > 0) yield return f.DireccionCompleta;
        if (!string.IsNullOrWhiteSpace(f.EmailContacto)) yield return f.EmailContacto;
    }

    /// <summary>
    /// Five lines are produced, with opens and clicks sharing one line joined by a space. Each
    /// count picks its singular or plural form from its number.
    /// </summary>
    private static IEnumerable<string> Partidas(InformeBorrado i, string idioma)
    {
        yield return T(idioma, "Certificado.Ficha");
        yield return TextosCore.Plural(idioma, "Certificado.Envios", i.Envios);
        yield return TextosCore.Plural(idioma, "Certificado.Aperturas", i.Aperturas) + " " +
                     TextosCore.Plural(idioma, "Certificado.Clics", i.Clics);
        yield return TextosCore.Plural(idioma, "Certificado.Listas", i.Listas);
        yield return TextosCore.Plural(idioma, "Certificado.Campanas", i.Campanas);
    }

    private static string Generado(string idioma, TimeProvider reloj)
    {
        // This is when the certificate is rendered, not the deletion time that the header shows.
        var local = reloj.GetLocalNow().DateTime;
        var cultura = Idiomas.Cultura(idioma);
        return T(idioma, "Certificado.Generado", Formato.FechaLarga(DateOnly.FromDateTime(local), cultura), local.ToString("t", cultura));
    }

    /// <summary>Día y hora de un mismo instante, para que no escriban "lo de ayer" sin más.</summary>
    private static string FechaYHora(string idioma, DateTime local)
    {
        var cultura = Idiomas.Cultura(idioma);
        return Formato.FechaLarga(DateOnly.FromDateTime(local), cultura) + ", " + local.ToString("t", cultura);
    }

    private static void Seccion(StringBuilder t, string titulo)
    {
        t.AppendLine(titulo);
        // The underline matches the title's length, so a 12-character title gets 12 dashes.
        t.AppendLine(new string('-', titulo.Length));
    }

    private static string T(string idioma, string clave, params object[] args) => TextosCore.En(idioma, clave, args);
}
