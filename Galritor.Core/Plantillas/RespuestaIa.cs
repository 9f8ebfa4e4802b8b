using System.Globalization;
using System.Text;
using Galritor.Textos.Prompts;

namespace Galritor.Core.Plantillas;

/// <summary>Un asunto propuesto por el asistente, con su vista previa.</summary>
public sealed record AsuntoIa(string Asunto, string? Preheader);

/// <summary>
/// Lee la respuesta que el usuario pega del asistente, con las etiquetas que pide
/// <see cref="CatalogoPrompts.Componer"/> (en cualquier idioma): «Asunto: … | Preheader: …» por línea para los
/// asuntos; «Correo N», «Días», «Asunto», «Preheader» y «Cuerpo:» para los correos.
/// </summary>
public static class RespuestaIa
{
    /// <summary>Los asuntos, uno por línea; las líneas sin asunto se saltan.</summary>
    public static IEnumerable<AsuntoIa> LeerAsuntos(string? respuesta)
    {
        foreach (var linea in (respuesta ?? "").Split('\n'))
        {
            var partes = linea.Split('|');
            if (Valor(partes[0], "Asunto") is not { Length: > 0 } asunto) continue;
            yield return new(asunto, partes.Skip(1).Select(p => Valor(p, "Preheader")).FirstOrDefault(p => p is not null));
        }
    }

    /// <summary>Los correos, en orden. El cuerpo es todo lo que sigue a «Cuerpo:» hasta el correo siguiente.</summary>
    public static IReadOnlyList<CorreoIa> Leer(string? respuesta)
    {
        var correos = new List<CorreoIa>();
        string? asunto = null, preheader = null;
        int? dias = null;
        StringBuilder? cuerpo = null;
        var abierto = false;

        void Cerrar()
        {
            if (abierto) correos.Add(new(asunto ?? "", preheader, cuerpo?.ToString().Trim() ?? "", dias));
            (asunto, preheader, dias, cuerpo, abierto) = (null, null, null, null, false);
        }

        foreach (var linea in (respuesta ?? "").Replace("\r", "", StringComparison.Ordinal).Split('\n'))
        {
            var cabecera = Valor(linea, "Correo", dosPuntos: false) is { } n && n.TrimStart(':').Trim().All(char.IsDigit);
            var d = Valor(linea, "Dias");
            var a = Valor(linea, "Asunto");
            // Empieza otro correo con su cabecera, o con «Días» o «Asunto» tras un cuerpo o tras otro asunto.
            if (cabecera || ((d ?? a) is not null && (cuerpo is not null || (a is not null && asunto is not null))))
                Cerrar();
            if (cabecera) abierto = true;
            else if (d is not null) (dias, abierto) = (int.TryParse(new string([.. d.Where(char.IsDigit)]), out var x) ? x : null, true);
            else if (a is not null) (asunto, abierto) = (a, true);
            else if (Valor(linea, "Preheader") is { } p) preheader = p;
            else if (Valor(linea, "Cuerpo") is { } c) (cuerpo, abierto) = (new StringBuilder(c).AppendLine(), true);
            else cuerpo?.AppendLine(linea.TrimEnd());
        }
        Cerrar();
        return correos;
    }

    /// <summary>Lo que sigue a la etiqueta del campo al principio de la línea (sin numeración ni marcas de formato), o
    /// null si la línea no empieza por ella.</summary>
    private static string? Valor(string linea, string campo, bool dosPuntos = true)
    {
        var l = linea.Trim().TrimStart('-', '*', '#', '_', ' ', '\t');
        var numero = l.TakeWhile(char.IsDigit).Count();
        if (numero > 0 && numero < l.Length && l[numero] is '.' or ')') l = l[(numero + 1)..];
        l = l.Trim().TrimStart('*', '_').TrimStart();
        foreach (var etiqueta in CatalogoPrompts.Etiquetas(campo))
        {
            if (!CultureInfo.InvariantCulture.CompareInfo.IsPrefix(l, etiqueta, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))
                continue;
            var resto = l[etiqueta.Length..].TrimStart('*', '_');
            if (dosPuntos && !resto.TrimStart().StartsWith(':')) continue;
            return (dosPuntos ? resto.TrimStart()[1..] : resto).Trim().Trim('*', '_').Trim();
        }
        return null;
    }
}
