using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Galritor.Textos;

namespace Galritor.Core.Correo;

/// <summary>Personalización de un correo con datos del destinatario. Un marcador
/// es <c>{{Campo}}</c> o <c>{{Campo|por defecto}}</c>, y el mismo campo puede escribirse
/// en varios idiomas: <c>{{Nombre}}</c> o <c>{{Name}}</c> dan igual.</summary>
public static partial class Personalizacion
{
    // Campos canónicos.
    public const string Email = "Email";
    public const string Nombre = "Nombre";
    public const string PrimerNombre = "PrimerNombre";
    public const string Apellidos = "Apellidos";
    public const string Empresa = "Empresa";
    public const string Cargo = "Cargo";
    public const string Telefono = "Telefono";
    public const string Ciudad = "Ciudad";
    public const string Pais = "Pais";
    public const string Web = "Web";
    public const string Campana = "Campana";
    public const string Fecha = "Fecha";
    public const string Anio = "Anio";
    public const string Dominio = "Dominio";
    public const string UrlBaja = "UrlBaja";
    public const string UrlVerEnNavegador = "UrlVerEnNavegador";
    public const string Remitente = "Remitente";

    /// <summary>La marca literal heredada que se sustituye por el email del destinatario.</summary>
    public const string MarcadorHeredado = "DESTINATARIO_ENVIO";

    /// <summary>Cada campo canónico y cómo se escribe en cada idioma, en el orden de
    /// <see cref="Idiomas.Todos"/>.</summary>
    private static readonly Dictionary<string, string[]> Alias = new()
    {
        [Email] = ["Email", "Email", "Email", "Email", "Email"],
        [Nombre] = ["Nombre", "Name", "NomComplet", "NomeCompleto", "Name"],
        [PrimerNombre] = ["PrimerNombre", "FirstName", "Prenom", "Nome", "Vorname"],
        [Apellidos] = ["Apellidos", "LastName", "Nom", "Cognome", "Nachname"],
        [Empresa] = ["Empresa", "Company", "Entreprise", "Azienda", "Firma"],
        [Cargo] = ["Cargo", "JobTitle", "Poste", "Ruolo", "Position"],
        [Telefono] = ["Telefono", "Phone", "Telephone", "Telefono", "Telefon"],
        [Ciudad] = ["Ciudad", "City", "Ville", "Citta", "Stadt"],
        [Pais] = ["Pais", "Country", "Pays", "Paese", "Land"],
        [Web] = ["Web", "Website", "SiteWeb", "SitoWeb", "Webseite"],
        [Campana] = ["Campana", "Campaign", "Campagne", "Campagna", "Kampagne"],
        [Fecha] = ["Fecha", "Date", "Date", "Data", "Datum"],
        [Anio] = ["Anio", "Year", "Annee", "Anno", "Jahr"],
        [Dominio] = ["Dominio", "Domain", "Domaine", "Dominio", "Domain"],
        [UrlBaja] = ["UrlBaja", "UnsubscribeUrl", "UrlDesinscription", "UrlDisiscrizione", "AbmeldeUrl"],
        [UrlVerEnNavegador] = ["UrlVerEnNavegador", "ViewInBrowserUrl", "UrlNavigateur", "UrlBrowser", "BrowserUrl"],
        [Remitente] = ["Remitente", "Sender", "Expediteur", "Mittente", "Absender"],
    };

    /// <summary>
    /// This must stay below Alias. Static initializers run in textual order, so moving it up would
    /// make CrearCanonica read a null Alias.
    /// </summary>
    private static readonly Dictionary<string, string> Canonica = CrearCanonica();

    /// <summary>Los nombres canónicos de los campos.</summary>
    public static IReadOnlyCollection<string> CamposConocidos => Alias.Keys;

    /// <summary>Los valores de cada campo para un destinatario concreto. Las claves son
    /// los nombres canónicos, sin distinguir mayúsculas; el diseño puede escribir cada campo
    /// en su idioma y se encuentra igual al aplicarlo.</summary>
    public static Dictionary<string, string> Campos(DatosDestinatario d, string idioma,
        DateOnly hoy, string? nombreCampana = null)
    {
        // The name is trimmed once here, so Nombre and PrimerNombre agree.
        var nombre = (d.Nombre ?? "").Trim();
        var cultura = Idiomas.Cultura(idioma);
        // The comparer ignores case, so {{email}} and {{EMAIL}} both find Email.
        var contexto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Email] = d.Email,
            [Nombre] = nombre,
            [PrimerNombre] = CalcularPrimerNombre(nombre),
            [Apellidos] = (d.Apellidos ?? "").Trim(),
            [Empresa] = (d.Empresa ?? "").Trim(),
            [Cargo] = (d.Cargo ?? "").Trim(),
            [Telefono] = (d.Telefono ?? "").Trim(),
            [Ciudad] = (d.Ciudad ?? "").Trim(),
            [Pais] = (d.Pais ?? "").Trim(),
            [Web] = (d.Web ?? "").Trim(),
            [Campana] = nombreCampana ?? "",
            [Fecha] = Formato.FechaLarga(hoy, cultura),
            [Anio] = hoy.Year.ToString(CultureInfo.InvariantCulture),
            [Dominio] = DominioDe(d.Email),
        };
        // Los que ya traía el lector no se pierden: van por su nombre original y sin
        // chocar con los canónicos.
        foreach (var (k, v) in d.Personalizados ?? new Dictionary<string, string>())
            contexto.TryAdd(k, v);
        return contexto;
    }

    /// <summary>Sustituye cada marcador por su valor. Sin valor, o con un valor en blanco,
    /// pone el valor por defecto, y si no lo hay, nada.</summary>
    public static string Aplicar(string texto, IReadOnlyDictionary<string, string> campos)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        // A field name may hold only letters, digits and underscore, so {{Primer Nombre}} stays as
        // literal text. A default cannot contain a closing brace.
        return Patron().Replace(texto, m =>
        {
            // Group 2 is empty for both {{Nombre}} and {{Nombre|}}. The default is used untrimmed
            // here, unlike in SinCampos.
            var defecto = m.Groups[2].Success ? m.Groups[2].Value : "";
            var valor = Valor(m.Groups[1].Value, campos);
            // A whitespace-only value counts as missing, so a blank Empresa shows the default.
            return valor is null || string.IsNullOrWhiteSpace(valor) ? defecto : valor;
        });
    }

    /// <summary>Sustituye la marca literal <c>DESTINATARIO_ENVIO</c> por el email del
    /// destinatario: sustitución de cadena, sin alias ni valor por defecto.</summary>
    public static string AplicarHeredados(string texto, string email) =>
        texto.Replace(MarcadorHeredado, email, StringComparison.Ordinal);

    /// <summary>Los campos que el diseño pide y el destinatario no tiene, tal como están
    /// escritos y sin repetir.</summary>
    public static List<string> CamposDesconocidos(string texto, IReadOnlyDictionary<string, string> campos)
    {
        var res = new List<string>();
        if (string.IsNullOrEmpty(texto)) return res;
        foreach (Match m in Patron().Matches(texto))
        {
            var clave = m.Groups[1].Value;
            // A field that exists but is empty is not reported. Repeats are compared
            // case-insensitively, and the first spelling seen is kept.
            if (Valor(clave, campos) is null && !res.Contains(clave, StringComparer.OrdinalIgnoreCase))
                res.Add(clave);
        }
        return res;
    }

    /// <summary>Los marcadores de un texto, en el orden en que aparecen.</summary>
    public static IEnumerable<(string Escrito, string? Canonico, bool TieneDefecto)> CamposUsados(string texto)
    {
        // This is an iterator: nothing runs until the result is enumerated.
        if (string.IsNullOrEmpty(texto)) yield break;
        foreach (Match m in Patron().Matches(texto))
            yield return (m.Groups[1].Value, ClaveCanonica(m.Groups[1].Value), m.Groups[2].Success);
    }

    /// <summary>Partes de un texto: los marcadores por separado del texto normal.</summary>
    public static IEnumerable<(string Texto, bool EsMarcador)> Trozos(string texto)
    {
        if (string.IsNullOrEmpty(texto)) yield break;
        var desde = 0;
        foreach (Match m in Patron().Matches(texto))
        {
            // Only non-empty stretches of plain text are yielded, so two adjacent markers give no
            // empty piece between them.
            if (m.Index > desde) yield return (texto[desde..m.Index], false);
            yield return (m.Groups[1].Value, true);
            // Skip the whole marker, including any |default part.
            desde = m.Index + m.Length;
        }
        if (desde < texto.Length) yield return (texto[desde..], false);
    }

    /// <summary>El texto con cada marcador cambiado por su valor por defecto o, si no
    /// tiene, por el nombre del campo.</summary>
    public static string SinCampos(string texto)
    {
        // Null or empty input gives an empty string, not null.
        if (string.IsNullOrEmpty(texto)) return "";
        return Patron().Replace(texto, m =>
        {
            // A blank default counts as none: {{Nombre| }} becomes "Nombre".
            var defecto = m.Groups[2].Value.Trim();
            return defecto.Length > 0 ? defecto : m.Groups[1].Value;
        });
    }

    /// <summary>El campo canónico de lo que el usuario ha escrito, venga en el idioma que
    /// venga, o <see langword="null"/> si ese campo no existe.</summary>
    public static string? ClaveCanonica(string escrito) =>
        Canonica.GetValueOrDefault(Normalizar(escrito));

    /// <summary>Cómo se escribe un campo en un idioma concreto.</summary>
    public static string AliasEn(string canonico, string idioma)
    {
        // An unknown field comes back as written.
        if (!Alias.TryGetValue(canonico, out var traducciones)) return canonico;
        var i = Idiomas.Todos.ToList().IndexOf(Idiomas.Normalizar(idioma) ?? "es");
        return traducciones[Math.Max(0, i)];
    }

    /// <summary>El primer nombre de un nombre completo, cortado por el primer espacio
    /// (o lo que sigue a la coma en «Apellidos, Nombre») y capitalizado.</summary>
    public static string CalcularPrimerNombre(string nombreCompleto)
    {
        var nombre = (nombreCompleto ?? "").Trim();
        if (nombre.Length == 0) return "";
        // «Apellidos, Nombre» → «Nombre»
        var coma = nombre.IndexOf(',', StringComparison.Ordinal);
        // A comma at either end is ignored. For example, "GARCÍA, ANA MARÍA" becomes "ANA MARÍA",
        // then "ANA", then "Ana".
        if (coma > 0 && coma < nombre.Length - 1) nombre = nombre[(coma + 1)..].Trim();
        var espacio = nombre.IndexOf(' ', StringComparison.Ordinal);
        if (espacio > 0) nombre = nombre[..espacio];
        return Capitalizar(nombre);
    }

    /// <summary>Pone la primera letra en mayúscula y el resto en minúscula. Una palabra
    /// que ya traiga alguna minúscula se deja como está.</summary>
    public static string Capitalizar(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto;
        // Any lowercase letter leaves the word as written, so "McDonald" and "ana" are unchanged.
        // Only text with no lowercase letters is recased, such as "JOSÉ" to "José".
        if (texto.Any(char.IsLower)) return texto;
        return char.ToUpper(texto[0], CultureInfo.InvariantCulture) +
            texto[1..].ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>La parte de después de la <c>@</c>, en minúscula.</summary>
    public static string DominioDe(string email)
    {
        var i = email.LastIndexOf('@');
        return i <= 0 || i == email.Length - 1 ? "" : email[(i + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// Lookup order: the exact key, then the canonical field for any language's alias, then any key
    /// that matches once normalised.
    /// </summary>
    private static string? Valor(string escrito, IReadOnlyDictionary<string, string> campos)
    {
        // El nombre exacto que se escribió.
        if (campos.TryGetValue(escrito, out var tal)) return tal;
        // El mismo campo dicho en otro idioma: {{Vorname}} y {{Prenom}} los dos llegan.
        if (ClaveCanonica(escrito) is { } canonica && campos.TryGetValue(canonica, out var canon)) return canon;
        // Y el que trajo el lector con su propio nombre, sin acentos ni mayúsculas.
        var buscado = Normalizar(escrito);
        // This scans every key. With no match, FirstOrDefault yields a default pair whose Value is
        // null, and null is what marks a missing field. If several keys normalise alike, the first
        // enumerated wins.
        return campos.FirstOrDefault(kv => Normalizar(kv.Key) == buscado).Value;
    }

    /// <summary>Cada nombre de campo en cada idioma, normalizado, apunta a su campo
    /// canónico. El nombre canónico se escribe siempre; un nombre en otro idioma que ya
    /// esté se deja con el primero que lo añadió.</summary>
    private static Dictionary<string, string> CrearCanonica()
    {
        // Keys are already normalised, so an ordinal comparison is enough.
        var res = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (canonico, nombres) in Alias)
        {
            res[Normalizar(canonico)] = canonico;
            // TryAdd keeps the first owner of a repeated spelling, such as "Telefono" listed
            // twice. The indexer above still lets a canonical name always map to itself.
            foreach (var nombre in nombres) res.TryAdd(Normalizar(nombre), canonico);
        }
        return res;
    }

    /// <summary>Sin acentos y en minúscula, con la <c>ß</c> expandida.</summary>
    internal static string Normalizar(string texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the loop
        // drops the mark. For example, "Année" becomes "annee", which matches Anio.
        var sb = new StringBuilder(texto.Normalize(NormalizationForm.FormD));
        var limpio = new StringBuilder(sb.Length);
        foreach (var ch in sb.ToString())
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                limpio.Append(char.ToLowerInvariant(ch));
        // ß has no decomposition, so it is expanded here: "Straße" becomes "strasse".
        return limpio.ToString().Replace("ß", "ss", StringComparison.Ordinal);
    }

    /// <summary><c>{{Campo}}</c> o <c>{{Campo|por defecto}}</c>.</summary>
    [GeneratedRegex(@"\{\{\s*([\p{L}0-9_]+)\s*(?:\|([^}]*))?\}\}")]
    private static partial Regex Patron();
}
