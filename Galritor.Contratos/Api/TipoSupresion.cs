namespace Galritor.Contratos.Api;

/// <summary>Qué identifica una supresión subida a la API: la huella de un correo o la de un vetado.</summary>
public enum TipoSupresion
{
    Correo = 0,
    Vetado = 1
}
