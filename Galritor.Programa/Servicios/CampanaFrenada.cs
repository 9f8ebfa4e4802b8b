/*
 * Immutable value pairing a campaign's id and name with a reason text.
 */
namespace Galritor.Programa.Servicios;

public sealed record CampanaFrenada(int Id, string Nombre, string Motivo);
