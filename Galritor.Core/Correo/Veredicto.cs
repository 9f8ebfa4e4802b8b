namespace Galritor.Core.Correo;

/// <summary>La conclusión del análisis de spam.</summary>
public enum Veredicto
{
    Bien,
    Revisar,
    RiesgoAlto,
}
