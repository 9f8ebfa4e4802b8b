/*
 * Defines two immutable records compared by value: one pairs a key with a check result, the other
 * holds campaign and message IDs, text fields, a nullable subject and a decimal score.
 */
using Microsoft.Extensions.Localization;
using Galritor.Textos;
using Galritor.Contratos.Api;

namespace Galritor.Programa.Servicios;

public sealed record RequisitoGrandes(string Clave, ResultadoComprobacion Resultado);

public sealed record ContenidoRepasado(int IdCampana, int IdMensaje, string Campana, string Orden,
                                       string Idioma, string? Asunto, decimal Puntuacion);
