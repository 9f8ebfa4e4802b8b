/*
 * Holds one scored finding: severity, points, rule name and arguments. Its description and
 * solution texts are localized lookups under "Spam." plus the rule name, and only the description
 * receives the arguments.
 */
using Galritor.Contratos;

namespace Galritor.Core.Correo;

public sealed class Hallazgo
{
	public Gravedad Gravedad { get; init; }

	public decimal Puntos { get; init; }

	public string Regla { get; init; } = "";

	public IReadOnlyList<object> Argumentos { get; init; } = [];

	public string Descripcion(string idioma) => TextosCore.En(idioma, "Spam." + Regla + ".Descripcion", [.. Argumentos]);

	public string Solucion(string idioma) => TextosCore.En(idioma, "Spam." + Regla + ".Solucion");

	public override string ToString() => $"[{Gravedad}] {Regla} ({Puntos})";
}
