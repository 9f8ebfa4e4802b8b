namespace Galritor.Programa.Servicios;

/// <summary>
/// Email ya usado por otro contacto de la misma institución. <see cref="IdExistente"/>
/// permite que la UI linkee al registro del que ya existe.
/// </summary>
public sealed class EmailRepetidoException : InvalidOperationException
{
    /// <summary>
    /// The message holds only the type name, so the existing contact's id travels in IdExistente
    /// rather than in the text.
    /// </summary>
    public EmailRepetidoException(int idExistente)
        : base(nameof(EmailRepetidoException))
    {
        IdExistente = idExistente;
    }

    /// <summary>
    /// Id of the contact that already has this email, for the UI to link to.
    /// </summary>
    public int IdExistente { get; }
}

/// <summary>
/// Nombre de campo ya usado por otra definición de la misma institución.
/// </summary>
public sealed class NombreRepetidoException : InvalidOperationException
{
    /// <summary>
    /// The message is just the type name and carries no detail about the field.
    /// </summary>
    public NombreRepetidoException() : base(nameof(NombreRepetidoException)) { }
}

/// <summary>
/// Nombre de campo que no es una clave válida.
/// </summary>
public sealed class ClaveCampoNoValidaException : InvalidOperationException
{
    public ClaveCampoNoValidaException() : base(nameof(ClaveCampoNoValidaException)) { }
}

/// <summary>
/// Resumen liviano de contactos: total, activos y tope de la institución
/// (null si no tiene tope).
/// </summary>
public sealed record ResumenContactos(int Total, int Activos, int? Limite);

/// <summary>
/// Lo que expone el picker para elegir una campaña nominal. Incluye a las
/// archivadas para el selector del filtro.
/// </summary>
public sealed record CampanaParaElegir(int Id, string Nombre, bool Activa, bool Archivada = false);
