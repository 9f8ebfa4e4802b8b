namespace Galritor.Contratos.Api;

/// <summary>
/// Datos del titular para el alta de una cuenta nueva.
/// </summary>
public sealed record DatosAlta(
    string Nombre,
    string Empresa,
    string Nif,
    bool Comunicaciones,
    string? Pais = null);

/// <summary>
/// Registro de una instalación. <paramref name="Alta"/> y
/// <paramref name="VersionCondiciones"/> acompañan al alta de una cuenta nueva;
/// <paramref name="CodigoTraspaso"/> pide traspasar la instalación.
/// </summary>
public sealed record PeticionRegistro(
    string Email,
    string Idioma,
    string Pais,
    string Version,
    string Windows,
    string HuellaPc,
    string Reto,
    long Solucion,
    string? VersionCondiciones = null,
    DatosAlta? Alta = null,
    string? CodigoTraspaso = null);
