using System.Linq;

namespace Galritor.Textos;

/// <summary>Las claves de los artículos de la Academy, en el orden en el que se presentan, y
/// sus slugs en cada idioma.</summary>
/// <remarks>La clave se usa en el código; el slug, en la ruta (<c>/es/academy/primeros-pasos</c>), y cambia con
/// cada idioma (<c>/en/academy/getting-started</c>, <c>/fr/academy/premiers-pas</c>...). Los manuales
/// <c>Manual</c>, <c>Prompts</c> y <c>Correos</c> se generan de los textos de la app.</remarks>
public static class ArticulosAcademy
{
    public const string PrimerosPasos = "primeros-pasos";
    public const string Inicio = "inicio";
    public const string Buzon = "buzon";
    public const string Dominio = "dominio";
    public const string Contactos = "contactos";
    public const string Importar = "importar";
    public const string Campanas = "campanas";
    public const string Editor = "editor";
    public const string Ia = "ia";
    public const string Plantillas = "plantillas";
    public const string Resultados = "resultados";
    public const string Seguridad = "seguridad";
    public const string Devueltos = "devueltos";
    public const string Altas = "altas";
    public const string Ajustes = "ajustes";
    public const string Licencia = "licencia";
    public const string GuiaRapida = "guia-rapida";
    public const string Entregabilidad = "entregabilidad";
    public const string EnviosLegales = "envios-legales";
    public const string Preguntas = "preguntas";
    public const string Manual = "manual";
    public const string Prompts = "prompts";
    public const string Correos = "correos";

    /// <summary>Las claves de los manuales de consulta, en su orden.</summary>
    public static readonly IReadOnlyList<string> Manuales =
    [
        GuiaRapida,
        Manual,
        Entregabilidad,
        EnviosLegales,
        Preguntas,
        Prompts,
        Correos,
    ];

    /// <summary>Las claves de los principios en el orden del recorrido.</summary>
    public static readonly IReadOnlyList<string> Todos =
    [
        PrimerosPasos,
        Buzon,
        Dominio,
        Importar,
        Contactos,
        Campanas,
        Editor,
        Ia,
        Plantillas,
        Inicio,
        Resultados,
        Seguridad,
        Devueltos,
        Altas,
        Ajustes,
        Licencia,
    ];

    /// <summary>Los slugs de cada artículo, en el orden de <see cref="Idiomas.Todos"/> (es-en-fr-it-de).</summary>
    private static readonly Dictionary<string, string[]> Slugs = new()
    {
        [PrimerosPasos] = ["primeros-pasos", "getting-started", "premiers-pas", "primi-passi", "erste-schritte"],
        [Inicio] = ["inicio", "home", "accueil", "home", "start"],
        [Buzon] = ["buzon", "mailbox", "boite-mail", "casella-email", "postfach"],
        [Dominio] = ["dominio", "domain", "domaine", "dominio", "domain"],
        [Contactos] = ["contactos", "contacts", "contacts", "contatti", "kontakte"],
        [Importar] = ["importar", "import", "importer", "importare", "importieren"],
        [Campanas] = ["campanas", "campaigns", "campagnes", "campagne", "kampagnen"],
        [Editor] = ["editor", "editor", "editeur", "editor", "editor"],
        [Ia] = ["ia", "ai", "ia", "ia", "ki"],
        [Plantillas] = ["plantillas", "templates", "modeles", "modelli", "vorlagen"],
        [Resultados] = ["resultados", "results", "resultats", "risultati", "ergebnisse"],
        [Seguridad] = ["seguridad-del-envio", "sending-safety", "securite-de-l-envoi", "sicurezza-dell-invio", "versandsicherheit"],
        [Devueltos] = ["correos-devueltos", "bounced-emails", "e-mails-non-distribues", "email-non-recapitate", "unzustellbare-e-mails"],
        [Altas] = ["formulario-y-api", "form-and-api", "formulaire-et-api", "modulo-e-api", "formular-und-api"],
        [Ajustes] = ["ajustes", "settings", "parametres", "impostazioni", "einstellungen"],
        [Licencia] = ["licencia", "licence", "licence", "licenza", "lizenz"],
        [GuiaRapida] = ["guia-rapida", "quick-start", "demarrage-rapide", "guida-rapida", "schnellstart"],
        [Manual] = ["manual", "manual", "manuel", "manuale", "handbuch"],
        [Entregabilidad] = ["entregabilidad", "deliverability", "delivrabilite", "recapito", "zustellbarkeit"],
        [EnviosLegales] = ["envios-legales", "legal-sending", "envois-conformes", "invii-a-norma", "rechtssicher-versenden"],
        [Preguntas] = ["preguntas-frecuentes", "faq", "faq", "domande-frequenti", "haeufige-fragen"],
        [Prompts] = ["prompts-de-ia", "ai-prompts", "prompts-ia", "prompt-ia", "ki-prompts"],
        [Correos] = ["correos-de-galritor", "galritor-emails", "e-mails-de-galritor", "email-di-galritor", "e-mails-von-galritor"],
    };

    /// <summary>Todos los artículos: primero los manuales de consulta y luego los principios.</summary>
    public static IEnumerable<string> Publicados => Manuales.Concat(Todos);

    /// <summary>Si un artículo se genera de los textos de la app, y no se edita a mano.</summary>
    public static bool EsGenerado(string clave)
    {
        return clave is Manual or Prompts or Correos;
    }

    /// <summary>Si un artículo es uno de los manuales de consulta (<see cref="Manuales"/>), y no un principio del
    /// recorrido.</summary>
    public static bool EsManual(string clave)
    {
        return Manuales.Contains(clave);
    }

    /// <summary>El slug de un artículo en un idioma (en castellano si el idioma no es de los nuestros).</summary>
    public static string Slug(string articulo, string idioma)
    {
        return Slugs[articulo][Indice(idioma)];
    }

    /// <summary>La clave de un artículo, a partir de su slug en cualquier idioma. <c>null</c> si no es uno.</summary>
    /// <remarks>Primero se busca el slug en el idioma indicado; si no está, se busca como clave y entre los
    /// slugs de todos los idiomas.</remarks>
    public static string? Clave(string slug, string idioma)
    {
        var indice = Indice(idioma);
        foreach (var (clave, slugs) in Slugs)
        {
            if (string.Equals(slugs[indice], slug, StringComparison.OrdinalIgnoreCase))
            {
                return clave;
            }
        }

        foreach (var (clave, slugs) in Slugs)
        {
            if (string.Equals(clave, slug, StringComparison.OrdinalIgnoreCase)
                || slugs.Contains(slug, StringComparer.OrdinalIgnoreCase))
            {
                return clave;
            }
        }

        return null;
    }

    private static int Indice(string idioma)
    {
        var indice = Idiomas.Todos.ToList().IndexOf(Idiomas.Normalizar(idioma) ?? Idiomas.Castellano);
        return indice < 0 ? 0 : indice;
    }
}
