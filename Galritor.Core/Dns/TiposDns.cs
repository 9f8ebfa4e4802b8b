using System.Collections.ObjectModel;

namespace Galritor.Core.Dns;

/// <summary>Lo que dice una lista negra DNS de un nombre.</summary>
public enum EstadoDnsbl
{
	NoListado,
	Listado,
	Error
}

/// <summary>El resultado de evaluar un SPF (RFC 7208).</summary>
public enum ResultadoSpf
{
	None,
	Neutral,
	Pass,
	Fail,
	SoftFail,
	TempError,
	PermError
}

/// <summary>Una lista de solo lectura sobre la que se ha llenado.</summary>
public sealed class ReadOnlyListView<T>(List<T> lista) : ReadOnlyCollection<T>(lista);
