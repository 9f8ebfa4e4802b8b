namespace Galritor.Core.Envios;

/// <summary>El resultado de generar y mandar el informe diario de un cliente.</summary>
public sealed record ResultadoInforme(bool Correcto, string Detalle);
