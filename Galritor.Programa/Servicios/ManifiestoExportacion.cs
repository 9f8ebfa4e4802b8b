namespace Galritor.Programa.Servicios;

/// <summary>
/// Las marcas con las que se guarda una exportación, para leerla sin adivinar
/// cómo está hecha.
/// </summary>
/// <remarks>
/// La contraseña <b>no</b> se guarda aquí; solo la sal y las iteraciones con
/// las que se deriva la clave.
/// </remarks>
public sealed record ManifiestoExportacion(
    int    Formato,
    string Version,
    DateTime Fecha,
    bool   ConContrasenas,
    string? Sal,
    int    Iteraciones);
