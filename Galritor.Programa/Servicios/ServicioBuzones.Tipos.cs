using Galritor.Core.Comprobaciones;
using Galritor.Datos.Modelo;
namespace Galritor.Programa.Servicios;

/// <summary>Lo que un buzón lleva gastado hoy y en la hora, sus cupos y, si está calentando, el día del calentamiento.</summary>
public sealed record ConsumoBuzon(int Hoy, int Hora, int CupoHoy, int CupoHora, int? DiaCalentamiento);

/// <summary>Un buzón con su consumo, cuántas campañas lo usan y sus comprobaciones.</summary>
public sealed record ResumenBuzon(Remitente Remitente, ConsumoBuzon Consumo, int Campanas, InformeRemitente Comprobaciones);

/// <summary>El buzón aún lo usan campañas.</summary>
public sealed class BuzonEnUsoException(int campanas) : InvalidOperationException("BuzonEnUsoException")
{
    /// <summary>
    /// How many campaigns still use the mailbox, so the refusal can say how many.
    /// </summary>
    public int Campanas { get; } = campanas;
}

/// <summary>Otro buzón ya tiene ese nombre.</summary>
public sealed class NombreBuzonRepetidoException() : InvalidOperationException("NombreBuzonRepetidoException");
