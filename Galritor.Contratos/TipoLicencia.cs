namespace Galritor.Contratos;

/// <summary>Plan de una instalación. Viaja por su nombre en el token de licencia.</summary>
public enum TipoLicencia
{
    Gratis = 0,
    Pro = 1
}
