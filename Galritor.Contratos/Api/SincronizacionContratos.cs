namespace Galritor.Contratos.Api;

/// <summary>Una huella suprimida, con su tipo y cuándo se suprimió.</summary>
public sealed record HuellaSupresion(string Huella, TipoSupresion Tipo, DateTime Fecha);

/// <summary>Lote de supresiones que Galritor sube al catálogo. Ida.</summary>
public sealed record SubirSupresiones(IReadOnlyList<HuellaSupresion> Huellas);

/// <summary>
/// Vuelta de la sync de supresiones: una página del catálogo y el
/// punto en que sigue. Si HayMas, se pide la página siguiente con el
/// Siguiente recibido; el flujo termina en la última página.
/// </summary>
public sealed record PaginaSupresiones(
    IReadOnlyList<HuellaSupresion> Huellas,
    int Siguiente,
    bool HayMas);

/// <summary>Una plantilla de la baja en un idioma: asunto y HTML.</summary>
public sealed record VersionWeb(string Idioma, string Asunto, string Html);

/// <summary>Ids de los mensajes activos.</summary>
public sealed record MensajesActivos(IReadOnlyList<int> Ids);

/// <summary>Datos de marca del cliente para su página de baja.</summary>
public sealed record PerfilBaja(
    string Nombre,
    string LogoUrl,
    string Color,
    string Web,
    string Privacidad);
