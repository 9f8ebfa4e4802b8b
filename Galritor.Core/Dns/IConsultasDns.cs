using System.Net;

namespace Galritor.Core.Dns;

public interface IConsultasDns
{
	Task<(EstadoDnsbl, string)> DnsblAsync(string nombre, CancellationToken ct);

	/// <summary>TXT del nombre; null si la consulta no obtuvo respuesta, que no es lo mismo que no tener ninguno.</summary>
	Task<IReadOnlyList<string>?> TxtAsync(string nombre, CancellationToken ct);

	Task<IReadOnlyList<IPAddress>> DireccionesAsync(string nombre, CancellationToken ct);

	Task<IReadOnlyList<string>> MxAsync(string nombre, CancellationToken ct);

	Task<IReadOnlyList<string>> PtrAsync(IPAddress ip, CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);

	/// <summary>NS del dominio (opcional: por defecto, ninguno).</summary>
	Task<IReadOnlyList<string>> NsAsync(string nombre, CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);
}
