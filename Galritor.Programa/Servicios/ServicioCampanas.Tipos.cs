using Microsoft.EntityFrameworkCore;
using Galritor.Core.Resultados;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>Un resumen de campaña: dónde estamos y cuánto ha pasado.</summary>
public sealed record ResumenCampana(
    int Id,
    string Nombre,
    EstadoCampana Estado,
    string Buzon,
    int Correos,
    int CorreosActivos,
    int Personas,
    int EnCola,
    Metricas Metricas);

/// <summary>Un correo de la campaña, con cuánto ha recorrido solo ese correo.</summary>
public sealed record ResumenCorreo(
    int Id,
    string Orden,
    string Variante,
    int DiasDeEspera,
    bool Activo,
    string Asunto,
    IReadOnlyList<string> Idiomas,
    decimal? Spam,
    int EnCola,
    Metricas Metricas);

/// <summary>Una campaña abierta: la campaña y cada su correo, en orden, con cuánto ha recorrido cada uno.</summary>
public sealed record FichaCampana(
    Campana Campana,
    EstadoCampana Estado,
    int Personas,
    int EnCola,
    int Sacados,
    Metricas Total,
    IReadOnlyList<ResumenCorreo> Mensajes);

/// <summary>
/// De dónde viene una campaña nueva: una plantilla, una secuencia o una campaña propia.
/// Si no se da ninguno, el correo va por su cuenta y se edita él.
/// </summary>
public sealed record OrigenCampana(
    string? Plantilla = null,
    string? Secuencia = null,
    int? Propia = null);

/// <summary>Un nombre de campaña que ya existe. El nombre, no la campaña: se distingue de los demás errores para poder avisar justo cuando se teclea.</summary>
public sealed class NombreCampanaRepetidoException : InvalidOperationException
{
    /// <summary>
    /// The message is only the type name, so callers tell this case apart by catching this type
    /// rather than by reading the message.
    /// </summary>
    public NombreCampanaRepetidoException() : base("NombreCampanaRepetidoException") { }
}

/// <summary>
/// El correo no se puede cambiar o borrar si ya se han mandado personas con él: serían cifras de lo
/// que se ha mandado que dejarían de cuadrar. Se tumba, y se dice cuántos han salido.
/// </summary>
public sealed class MensajeConEnviosException : InvalidOperationException
{
    /// <summary>
    /// The message stays fixed, so the number of people already sent travels only in Enviados;
    /// anything reporting the count must read that property, not the message text.
    /// </summary>
    public MensajeConEnviosException(int enviados) : base("MensajeConEnviosException")
    {
        // Stored as given, with no check: zero or a negative count passes through unchanged.
        Enviados = enviados;
    }

    /// <summary>Cuántas personas ya han recibido este correo.</summary>
    public int Enviados { get; }
}
