using System.Linq;

namespace Galritor.Textos;

/// <summary>Los slugs de cada página de la web: su ruta en cada idioma.</summary>
/// <remarks>Con esto se montan los enlaces de la web, y de aquí se lee a qué página y a qué idioma corresponde
/// una ruta.</remarks>
public static class RutasWeb
{
    public const string BajaUnClic = "/lista-espera/baja-un-clic";

    public const string MarcadorArticulo = "{Articulo}";

    private static readonly Dictionary<PaginaWeb, string[]> Slugs = new()
    {
        [PaginaWeb.Inicio] = ["", "", "", "", ""],
        [PaginaWeb.Precios] = ["precios", "pricing", "tarifs", "prezzi", "preise"],
        [PaginaWeb.Descargar] = ["descargar", "download", "telecharger", "scarica", "herunterladen"],
        [PaginaWeb.Academy] = ["academy", "academy", "academy", "academy", "academy"],
        [PaginaWeb.ArticuloAcademy] = ["academy/" + MarcadorArticulo, "academy/" + MarcadorArticulo, "academy/" + MarcadorArticulo, "academy/" + MarcadorArticulo, "academy/" + MarcadorArticulo],
        [PaginaWeb.Novedades] = ["novedades", "whats-new", "nouveautes", "novita", "neuigkeiten"],
        [PaginaWeb.Contacto] = ["contacto", "contact", "contact", "contatti", "kontakt"],
        [PaginaWeb.AvisoLegal] = ["aviso-legal", "legal-notice", "mentions-legales", "note-legali", "impressum"],
        [PaginaWeb.Privacidad] = ["privacidad", "privacy", "confidentialite", "privacy", "datenschutz"],
        [PaginaWeb.Cookies] = ["cookies", "cookies", "cookies", "cookie", "cookies"],
        [PaginaWeb.Condiciones] = ["condiciones", "terms", "conditions", "condizioni", "agb"],
        [PaginaWeb.Encargado] = ["encargado-del-tratamiento", "data-processing-agreement", "sous-traitance-des-donnees", "accordo-trattamento-dati", "auftragsverarbeitung"],
        [PaginaWeb.UsoAceptable] = ["uso-aceptable", "acceptable-use", "utilisation-acceptable", "uso-accettabile", "nutzungsrichtlinie"],
        [PaginaWeb.ConfirmarLista] = ["lista-espera/confirmar", "waiting-list/confirm", "liste-attente/confirmer", "lista-attesa/conferma", "warteliste/bestaetigen"],
        [PaginaWeb.BajaLista] = ["lista-espera/baja", "waiting-list/leave", "liste-attente/desinscription", "lista-attesa/disiscrizione", "warteliste/abmelden"],
        [PaginaWeb.Comprar] = ["comprar", "buy", "acheter", "acquista", "kaufen"],
        [PaginaWeb.CompraCompletada] = ["comprar/completada", "buy/done", "acheter/termine", "acquista/completato", "kaufen/abgeschlossen"],
        [PaginaWeb.MiCuenta] = ["mi-cuenta", "my-account", "mon-compte", "il-mio-account", "mein-konto"],
        [PaginaWeb.EntrarMiCuenta] = ["mi-cuenta/entrar", "my-account/sign-in", "mon-compte/connexion", "il-mio-account/accesso", "mein-konto/anmelden"],
    };

    /// <summary>Las páginas que se pueden indexar, en su orden.</summary>
    public static readonly IReadOnlyList<PaginaWeb> Indexables =
    [
        PaginaWeb.Inicio,
        PaginaWeb.Precios,
        PaginaWeb.Descargar,
        PaginaWeb.Academy,
        PaginaWeb.Novedades,
        PaginaWeb.Contacto,
        PaginaWeb.AvisoLegal,
        PaginaWeb.Privacidad,
        PaginaWeb.Cookies,
        PaginaWeb.Condiciones,
        PaginaWeb.Encargado,
        PaginaWeb.UsoAceptable,
    ];

    /// <summary>Todas las páginas que tienen ruta.</summary>
    public static IEnumerable<PaginaWeb> Todas => Slugs.Keys;

    /// <summary>La ruta de una página en un idioma, con el idioma delante: <c>/fr/tarifs</c>.</summary>
    public static string Ruta(PaginaWeb pagina, string idioma)
    {
        var posicion = IndiceIdioma(idioma);

        return "/" + Idiomas.Todos[posicion] + "/" + Slugs[pagina][posicion];
    }

    /// <summary>La ruta de un artículo de la Academy en un idioma: <c>/fr/academy/premiers-pas</c>.</summary>
    public static string Articulo(string articulo, string idioma)
    {
        return Ruta(PaginaWeb.ArticuloAcademy, idioma).Replace(MarcadorArticulo, ArticulosAcademy.Slug(articulo, idioma), StringComparison.Ordinal);
    }

    /// <summary>A qué página corresponde una ruta, y en qué idioma, o <c>null</c> si no es de la web.</summary>
    public static (PaginaWeb Pagina, string Idioma)? Buscar(string ruta)
    {
        if (string.IsNullOrEmpty(ruta))
        {
            return null;
        }

        // Outer slashes are dropped, so "/fr/acheter/termine/" gives idioma "fr" and resto
        // "acheter/termine". A bare "/fr" gives an empty resto, which matches Inicio.
        var partes = ruta.Trim('/').Split('/');
        var idioma = partes[0];
        var resto = string.Join('/', partes.Skip(1));

        // Only an exact two-letter first segment is accepted here, whatever else EsSoportado might
        // allow.
        if (idioma.Length != 2 || !Idiomas.EsSoportado(idioma))
        {
            return null;
        }

        var posicion = IndiceIdioma(idioma);

        foreach (var (pagina, slugs) in Slugs)
        {
            // The match ignores case, and the returned language is the canonical code, not the
            // casing found in the path.
            if (string.Equals(slugs[posicion], resto, StringComparison.OrdinalIgnoreCase))
            {
                return (pagina, Idiomas.Todos[posicion]);
            }
        }

        // Lo que queda: la página de un artículo, que lleva su slug detrás.
        return BuscarArticulo(ruta) is not null ? (PaginaWeb.ArticuloAcademy, Idiomas.Todos[posicion]) : null;
    }

    /// <summary>La clave del artículo de la Academy al que lleva una ruta, o <c>null</c> si no es la de un artículo.
    /// El slug se busca con <see cref="ArticulosAcademy.Clave"/>, así que vale también el de otro idioma.</summary>
    public static string? BuscarArticulo(string ruta)
    {
        // A null path is treated as empty. Only exactly three segments count: language, the
        // article root and the article slug.
        var partes = (ruta ?? "").Trim('/').Split('/');
        if (partes.Length != 3 || !Idiomas.EsSoportado(partes[0]))
        {
            return null;
        }

        // La raíz de las rutas de los artículos, sin el comodín.
        var raiz = Slugs[PaginaWeb.ArticuloAcademy][IndiceIdioma(partes[0])].Replace("/" + MarcadorArticulo, "", StringComparison.Ordinal);

        // The root comparison ignores case. The slug is handed to ArticulosAcademy.Clave with the
        // path's language.
        return string.Equals(partes[1], raiz, StringComparison.OrdinalIgnoreCase) ? ArticulosAcademy.Clave(partes[2], partes[0]) : null;
    }

    private static int IndiceIdioma(string idioma)
    {
        // An unrecognized or unnormalizable language falls back to Castellano, and a value missing
        // from the list becomes index 0. So this never returns a negative index.
        var indice = Idiomas.Todos.ToList().IndexOf(Idiomas.Normalizar(idioma) ?? Idiomas.Castellano);
        return indice < 0 ? 0 : indice;
    }
}
