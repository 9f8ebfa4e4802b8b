namespace Galritor.Contratos.Api;

/// <summary>Una campaña con registro desde la página.</summary>
/// <param name="Codigo">El código de campaña que el formulario nombra.</param>
/// <param name="IdCampana">La campaña de la cuenta a la que se atribuyen las altas.</param>
/// <param name="Idioma">El idioma de la página.</param>
/// <param name="UrlGracias">La página de gracias de la campaña, si la campaña la tiene.</param>
public sealed record EntradaAltas(string Codigo, int IdCampana, string Idioma, string? UrlGracias);

/// <summary>El envío <em>entero</em> de campañas con registro desde la página.</summary>
/// <param name="Campanas">Las campañas, con sus atribuciones.</param>
/// <param name="HuellaClave">La huella de la clave de ingesta.</param>
public sealed record PublicarAltas(IReadOnlyList<EntradaAltas> Campanas, string HuellaClave);

/// <summary>Una imagen subida y aceptada, con sus medidas.</summary>
/// <param name="Id">El identificador de la imagen.</param>
/// <param name="Url">Por dónde se sirve.</param>
/// <param name="Nombre">El nombre de archivo con el que la mandó quien la subió.</param>
/// <param name="Tipo">El tipo de la imagen.</param>
/// <param name="Ancho">El ancho en píxeles.</param>
/// <param name="Alto">El alto en píxeles.</param>
/// <param name="Bytes">Lo que pesa.</param>
/// <param name="Creada">Instante en que se subió.</param>
public sealed record ImagenSubida(
    string Id,
    string Url,
    string Nombre,
    string Tipo,
    int Ancho,
    int Alto,
    int Bytes,
    DateTime Creada);
