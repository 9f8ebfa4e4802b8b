namespace Galritor.Contratos.Api;

/// <summary>Dispositivo estimado de una apertura; el valor por defecto es que no se sabe.</summary>
public enum Dispositivo
{
    Desconocido = 0,
    Escritorio = 1,
    Movil = 2,
    Tableta = 3
}
