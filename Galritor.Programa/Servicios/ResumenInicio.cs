using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>Las cifras del Resumen del día.</summary>
public sealed record CifrasHoy(int EnCola, int EnviadosHoy, int AbiertosHoy, int ClicsHoy, int BajasHoy, int Devueltos24h);
/// <summary>Un buzón con su salud y lo que lleva hoy (cuadro «Buzones» del Resumen).</summary>
public sealed record EstadoBuzon(int Id, string Nombre, string Email, SaludBuzon Salud, int HoyEnviados, int CupoHoy);
/// <summary>Una respuesta reciente recibida en los buzones propios.</summary>
public sealed record RespuestaReciente(int IdContacto, string Email, string? Nombre, string? Asunto, DateTime Fecha);

/// <summary>
/// Lo que pinta el Resumen del día: las cifras, el diagnóstico, los buzones, el último freno,
/// las respuestas recientes y los avisos.
/// </summary>
public sealed record ResumenInicio(
    CifrasHoy Cifras,
    IReadOnlyList<PuntoRevision> Revision,
    IReadOnlyList<EstadoBuzon> Buzones,
    AvisoFreno? UltimoFreno,
    IReadOnlyList<RespuestaReciente> Respuestas,
    IReadOnlyList<Galritor.Contratos.Api.AvisoGalritor> Avisos);
