/*
 * Builds plain-text prompts for an outside AI assistant from a DatosPrompt and a language, taking
 * every fixed phrase from embedded resources. Texto is the single lookup path: it normalizes the
 * language, picks its culture and formats the phrase only when arguments are given, and Etiqueta,
 * NombreIdioma and Componer all go through it. Componer appends sections in a fixed order (role,
 * business profile, task, findings, current email, rules, output format) and branches on the
 * prompt type. Etiquetas gathers one field's label across every language, and Asistentes pairs
 * each assistant name with its start page.
 */
using System.Resources;
using System.Text;

namespace Galritor.Textos.Prompts;

/// <summary>Los prompts, en el idioma pedido, listos para copiarlos a cualquier asistente.</summary>
public static class CatalogoPrompts
{
    /// <summary>
    /// Display name and start page of each assistant a finished prompt can be pasted into.
    /// </summary>
    public static readonly IReadOnlyList<(string Nombre, string Url)> Asistentes =
    [
        ("ChatGPT", "https://chatgpt.com/"),
        ("Claude", "https://claude.ai/new"),
        ("Gemini", "https://gemini.google.com/app"),
        ("Copilot", "https://copilot.microsoft.com/"),
    ];

    /// <summary>Revisión del catálogo.</summary>
    public const string Version = "2026-10";

    /// <summary>
    /// Shared resource lookup; the base name and assembly must match the embedded resource file, or
    /// every lookup returns null.
    /// </summary>
    private static readonly ResourceManager Recursos = new("Galritor.Textos.Prompts.Prompts", typeof(Prompts).Assembly);

    /// <summary>Con <paramref name="argumentos"/> la clave lleva marcadores y se formatea con la cultura del
    /// idioma pedido.</summary>
    public static string Texto(string idioma, string clave,  params object[] argumentos)
    {
        // An unrecognized language falls back to "es" before the culture is chosen.
        var cultura = Idiomas.CulturaInterfaz(Idiomas.Normalizar(idioma) ?? "es");
        // A missing key yields the key itself, so a gap shows up in the prompt instead of
        // throwing.
        var texto = Recursos.GetString(clave, cultura) ?? clave;
         // With no arguments the text is returned unformatted, so literal braces in such phrases
         // are left alone.
         return argumentos.Length == 0 ? texto : string.Format(cultura, texto, argumentos);
    }

    /// <summary>El nombre de un idioma escrito en otro idioma.</summary>
    public static string NombreIdioma(string idioma, string enIdioma) =>
        Texto(enIdioma, "Prompt.Idioma." + (Idiomas.Normalizar(idioma) ?? "es"));

    public static string Componer(DatosPrompt d, string idiomaUsuario)
    {
        // Only Traducir can target another language, and it falls back to the email's own language
        // when none is set; the rules line below uses this value.
        var idiomaDestino = d.Tipo == TipoPrompt.Traducir ? d.IdiomaDestino ?? d.IdiomaCorreo : d.IdiomaCorreo;
        var p = new StringBuilder();
        p.AppendLine(Texto(idiomaUsuario, "Prompt.Rol")).AppendLine();

        // Linea skips blank profile fields, so the heading can stand with no lines under it.
        p.AppendLine(Texto(idiomaUsuario, "Prompt.Perfil"));
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Empresa"), d.Perfil.Empresa);
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Producto"), d.Perfil.Producto);
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Destinatarios"), d.Perfil.Destinatarios);
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Tono"), d.Perfil.Tono);
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Objetivo"), d.Perfil.Objetivo);
        Linea(p, Texto(idiomaUsuario, "Prompt.Perfil.Llamada"), d.Perfil.Llamada);
        p.AppendLine();

        p.AppendLine(Texto(idiomaUsuario, "Prompt.Tarea"));
        // Position wording is checked in order: Puesto 1 of 3 gives Primero, 3 of 3 gives Ultimo,
        // 2 of 3 gives Medio, and 1 of 1 gives Primero. A requested count of 7 is clamped to 5 and
        // 2 to 3. Other types use the enum name as the key suffix, such as
        // "Prompt.Tarea.MasCorto".
        p.AppendLine(d.Tipo switch
        {
            TipoPrompt.EscribirCorreo => Texto(idiomaUsuario, "Prompt.Tarea.EscribirCorreo", d.Puesto, d.Total) + " " + Texto(idiomaUsuario,
                d.Puesto == 1 ? "Prompt.Puesto.Primero" : d.Puesto >= d.Total ? "Prompt.Puesto.Ultimo" : "Prompt.Puesto.Medio"),
            TipoPrompt.SecuenciaCompleta => Texto(idiomaUsuario, "Prompt.Tarea.SecuenciaCompleta", Math.Clamp(d.Correos, 3, 5)),
            TipoPrompt.Traducir => Texto(idiomaUsuario, "Prompt.Tarea.Traducir", NombreIdioma(idiomaDestino, idiomaUsuario)),
            _ => Texto(idiomaUsuario, "Prompt.Tarea." + d.Tipo),
        });

        // Findings are listed only for Antispam, and only when there are any.
        if (d.Tipo == TipoPrompt.Antispam && d.Hallazgos.Count > 0)
        {
            p.AppendLine().AppendLine(Texto(idiomaUsuario, "Prompt.Hallazgos"));
            foreach (var hallazgo in d.Hallazgos) p.Append("- ").AppendLine(hallazgo);
        }

        // The current email is included only for types that rework an existing text and only when
        // its body has content.
        if (d.Tipo is not (TipoPrompt.EscribirCorreo or TipoPrompt.SecuenciaCompleta)
            && !string.IsNullOrWhiteSpace(d.Cuerpo))
        {
            p.AppendLine().AppendLine(Texto(idiomaUsuario, "Prompt.CorreoActual"));
            // A null subject prints as an empty value after the label.
            p.Append(Etiqueta("Asunto", idiomaUsuario)).Append(": ").AppendLine(d.Asunto ?? "");
            p.Append(Etiqueta("Cuerpo", idiomaUsuario)).AppendLine(":");
            p.AppendLine(d.Cuerpo.Trim());
        }

        p.AppendLine();
        p.AppendLine(Texto(idiomaUsuario, "Prompt.Reglas"));
        p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.Idioma", NombreIdioma(idiomaDestino, idiomaUsuario)));
        p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.TextoPlano"));
        // Asuntos asks only for subject lines, so the word-count and single call-to-action rules
        // are left out; MasCorto gets the shorter word limit.
        if (d.Tipo != TipoPrompt.Asuntos)
            p.Append("- ").AppendLine(Texto(idiomaUsuario, d.Tipo == TipoPrompt.MasCorto
                ? "Prompt.Regla.PalabrasCorto" : "Prompt.Regla.Palabras"));
        p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.SinSpam"));
        if (d.Tipo != TipoPrompt.Asuntos)
            p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.UnaLlamada"));
        p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.Campos"));
        p.Append("- ").AppendLine(Texto(idiomaUsuario, "Prompt.Regla.NoInventar"));
        p.AppendLine();

        p.AppendLine(Texto(idiomaUsuario, "Prompt.Formato"));
        // Example layouts show the assistant two entries to repeat for sequences and subject
        // lists, and one email otherwise.
        switch (d.Tipo)
        {
            case TipoPrompt.SecuenciaCompleta:
                p.AppendLine($"{Etiqueta("Correo", idiomaUsuario)} 1");
                p.AppendLine($"{Etiqueta("Dias", idiomaUsuario)}: {Texto(idiomaUsuario, "Prompt.Formato.Dias")}");
                p.AppendLine($"{Etiqueta("Asunto", idiomaUsuario)}: …");
                p.AppendLine($"{Etiqueta("Preheader", idiomaUsuario)}: …");
                p.AppendLine($"{Etiqueta("Cuerpo", idiomaUsuario)}:");
                p.AppendLine("…");
                p.AppendLine();
                p.AppendLine($"{Etiqueta("Correo", idiomaUsuario)} 2");
                p.AppendLine("…");
                break;
            case TipoPrompt.Asuntos:
                p.AppendLine($"1. {Etiqueta("Asunto", idiomaUsuario)}: … | {Etiqueta("Preheader", idiomaUsuario)}: …");
                p.AppendLine($"2. {Etiqueta("Asunto", idiomaUsuario)}: … | {Etiqueta("Preheader", idiomaUsuario)}: …");
                p.AppendLine("…");
                break;
            default:
                p.AppendLine($"{Etiqueta("Asunto", idiomaUsuario)}: …");
                p.AppendLine($"{Etiqueta("Preheader", idiomaUsuario)}: …");
                p.AppendLine($"{Etiqueta("Cuerpo", idiomaUsuario)}:");
                p.AppendLine("…");
                break;
        }
        // Trailing blank lines are trimmed so the prompt always ends with exactly one line break.
        return p.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>Los nombres de los campos también van en el idioma pedido.</summary>
    public static string Etiqueta(string campo, string idioma) => Texto(idioma, "Prompt.Etiqueta." + campo);

    /// <summary>Las etiquetas de un campo escritas en todos los idiomas a la vez, sin repetidas.</summary>
    public static IReadOnlyList<string> Etiquetas(string campo) => [.. Idiomas.Todos.Select(i => Etiqueta(campo, i)).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Blank or null values are skipped and the rest are trimmed, so empty profile fields leave no
    /// line.
    /// </summary>
    private static void Linea(StringBuilder p, string etiqueta, string valor)
    {
        if (!string.IsNullOrWhiteSpace(valor)) p.Append("- ").Append(etiqueta).Append(": ").AppendLine(valor.Trim());
    }
}
