using Galritor.Textos;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Las direcciones y los avisos del propio programa, unos y otros en la configuración: cambiar
/// el titular, el proveedor de firma o la dirección de la API no lleva a tocar el código. La opción
/// <c>Galritor</c>.
/// </summary>
public sealed class OpcionesPrograma
{
    /// <summary>El titular de los documentos.</summary>
    public const string Titular = "Rendaria Consultores Informáticos, S.L.";

    /// <summary>La dirección de Galritor.Api.</summary>
    public string UrlApi { get; set; } = "https://api.galritor.com";

    /// <summary>La de la web: donde se inicia sesión, se <em>registra</em> y se hace el checkout.</summary>
    public string UrlWeb { get; set; } = "https://www.galritor.com";

    /// <summary>Los instaladores.</summary>
    public string UrlDescargas { get; set; } = "https://www.galritor.com/descargas";

    /// <summary>«Descargas/{canal}» de la web: desde ella se miran y se instalan las nuevas.</summary>
    public string Descargas(string canal) => UrlDescargas.TrimEnd('/') + "/" + canal;

    /// <summary>Un artículo de la web en el idioma dado.</summary>
    public string Academy(string idioma, string articulo) =>
        UrlWeb.TrimEnd('/') + RutasWeb.Articulo(articulo, idioma);

    /// <summary>La página de novedades, en el idioma que toque.</summary>
    public string Novedades(string idioma) => Pagina(PaginaWeb.Novedades, idioma);

    /// <summary>
    /// Comprar: precios y pago están en la web, así que el programa abre la página de comprar <em>[A48]</em>;
    /// con la instalación, para atar la licencia <em>[A49]</em>.
    /// </summary>
    public string Comprar(string idioma, Guid? instalacion) =>
        Pagina(PaginaWeb.Comprar, idioma) + (instalacion is { } i ? "?instalacion=" + i.ToString("N") : "");

    /// <summary>Mi cuenta, en la web.</summary>
    public string MiCuenta(string idioma) => Pagina(PaginaWeb.MiCuenta, idioma);

    /// <summary>Una página de la web en el idioma que toque: las rutas, una, en un solo sitio.</summary>
    public string Pagina(PaginaWeb pagina, string idioma) =>
        UrlWeb.TrimEnd('/') + RutasWeb.Ruta(pagina, idioma);

    /// <summary>
    /// Una dirección de la web en el idioma que toque —
    /// «<c>{Web}/{Idioma}/{Ruta}</c>»— quitando lo que sobre.
    /// </summary>
    public string Web(string idioma, string ruta = "") =>
        $"{UrlWeb.TrimEnd('/')}/{idioma}/{ruta.TrimStart('/')}".TrimEnd('/');

    /// <summary>
    /// Los servidores DNS de las comprobaciones de dominios y remitentes. Vacío: los de siempre (los públicos
    /// para los dominios, los del sistema para los remitentes).
    /// </summary>
    public IReadOnlyList<System.Net.IPEndPoint> ServidoresDns { get; set; } = [];

    /// <summary>
    /// El identificador de la aplicación en el proveedor de firma: un GUID, no un secreto.
    /// </summary>
    public string IdAplicacionMicrosoft { get; set; } = "";

    /// <summary>
    /// La <b>clave pública</b> con la que el programa comprueba cada licencia <b>sin necesitar la red</b> <c>[A37]</c>:
    /// la otra mitad —la privada— está solo en la API.
    /// </summary>
    public string ClavePublicaLicencias { get; set; } =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuvrCJly8JQ3lXQn5IB/heJytyy0bKk7mL/2kUms+MeEQQu0n+xHhQ8lVxCf5xgU7Yi/7PuG9ElA3k4GkqiLfsQ==";

    /// <summary>La versión vigente de las condiciones.</summary>
    public string VersionCondiciones { get; set; } = "2026-10";

    /// <summary>El correo de soporte.</summary>
    public string CorreoSoporte { get; set; } = "info@galritor.com";

    /// <summary>
    /// Las copias de la base que se guardan.
    /// </summary>
    /// <remarks>La opción <c>Galritor:CopiasQueSeGuardan</c>.</remarks>
    public int CopiasQueSeGuardan { get; set; } = 14;
}
