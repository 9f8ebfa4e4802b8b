namespace Galritor.Core.Correo;

/// <summary>Gravedad de un <see cref="Hallazgo"/>, de la más grave a la menos.</summary>
public enum Gravedad
{
    Critica,
    Alta,
    Media,
    Baja,
    Informativa,
}
