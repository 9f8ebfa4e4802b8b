using DnsClient;
using DnsClient.Protocol;
using System.Net;
using System.Net.Sockets;

namespace Galritor.Core.Dns;

/// <summary>Consultas DNS con DnsClient.</summary>
public sealed class ConsultasDnsClient : IConsultasDns
{
	private readonly LookupClient _dns;

	public async Task<(EstadoDnsbl, string)> DnsblAsync(string nombre, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse r = await _dns.QueryAsync(nombre, QueryType.A, cancellationToken: ct);

			// NXDOMAIN = no está listado. Es la respuesta normal y, además, la que confirma que el resolver funciona.
			if (r.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain)
			{
				return (EstadoDnsbl.NoListado, null);
			}
			if (r.HasError)
			{
				return (EstadoDnsbl.Error, r.ErrorMessage);
			}

			var respuesta = r.Answers.ARecords().FirstOrDefault()?.Address;
			return respuesta == null ? (EstadoDnsbl.NoListado, null) : (Interpretar(respuesta), respuesta.ToString());
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			// Sin resolver no hay clasificación posible. No se presenta como "no listado": ocultaría que
			// el diagnóstico está inválido.
			return (EstadoDnsbl.Error, e.Message);
		}
	}

	/// <summary>
	/// Una respuesta fuera de 127.0.0.0/8, una 127.255.x.x o la 127.0.0.1 no expresan un listado: son un error
	/// de la consulta. Cualquier otra 127.x.x.x es un listado.
	/// </summary>
	public static EstadoDnsbl Interpretar(IPAddress respuesta)
	{
		byte[] b = respuesta.GetAddressBytes();
		if (b.Length != 4 || b[0] != 127)
		{
			return EstadoDnsbl.Error;
		}

		bool centinela = b[1] == 255 || b[1] == 0 && b[2] == 0 && b[3] == 1;

		return centinela ? EstadoDnsbl.Error : EstadoDnsbl.Listado;
	}

	public async Task<IReadOnlyList<string>?> TxtAsync(string nombre, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse r = await _dns.QueryAsync(nombre, QueryType.TXT, cancellationToken: ct);

			// NXDOMAIN es que no hay registros; otro código de error (SERVFAIL, REFUSED...) es que no se sabe.
			if (r.HasError && r.Header.ResponseCode != DnsHeaderResponseCode.NotExistentDomain)
			{
				return null;
			}

			var cadenas = new List<string>();
			cadenas.AddRange(r.Answers.TxtRecords().Select(t => string.Concat(t.Text)));
			return new ReadOnlyListView<string>(cadenas);
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			// Sin respuesta no se sabe si hay registros: no se devuelve como una lista vacía.
			return null;
		}
	}

	public async Task<IReadOnlyList<IPAddress>> DireccionesAsync(string nombre, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse a = await _dns.QueryAsync(nombre, QueryType.A, cancellationToken: ct);
			IDnsQueryResponse aaaa = await _dns.QueryAsync(nombre, QueryType.AAAA, cancellationToken: ct);

			var direcciones = new List<IPAddress>();
			direcciones.AddRange(a.Answers.ARecords().Select(x => x.Address));
			direcciones.AddRange(aaaa.Answers.AaaaRecords().Select(x => x.Address));
			return new ReadOnlyListView<IPAddress>(direcciones);
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			return [];
		}
	}

	public async Task<IReadOnlyList<string>> MxAsync(string nombre, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse r = await _dns.QueryAsync(nombre, QueryType.MX, cancellationToken: ct);

			var mx = new List<string>();
			mx.AddRange(r.Answers.MxRecords().OrderBy(m => m.Preference).Select(m => m.Exchange.Value.TrimEnd('.')));
			return new ReadOnlyListView<string>(mx);
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			return [];
		}
	}

	public async Task<IReadOnlyList<string>> PtrAsync(IPAddress ip, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse r = await _dns.QueryReverseAsync(ip, ct);

			var nombres = new List<string>();
			nombres.AddRange(r.Answers.PtrRecords().Select(p => p.PtrDomainName.Value.TrimEnd('.')));
			return new ReadOnlyListView<string>(nombres);
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			return [];
		}
	}

	public async Task<IReadOnlyList<string>> NsAsync(string nombre, CancellationToken ct)
	{
		try
		{
			IDnsQueryResponse r = await _dns.QueryAsync(nombre, QueryType.NS, cancellationToken: ct);

			var nombres = new List<string>();
			nombres.AddRange(r.Answers.NsRecords().Select(n => n.NSDName.Value.TrimEnd('.')));
			return new ReadOnlyListView<string>(nombres);
		}
		catch (Exception e) when (e is DnsResponseException or SocketException)
		{
			return [];
		}
	}

	/// <param name="servidores">Los servidores DNS a los que preguntar; sin ellos, los del sistema.</param>
	public ConsultasDnsClient(IReadOnlyList<IPEndPoint>? servidores = null)
	{
		var opciones = servidores is { Count: > 0 } ? new LookupClientOptions([.. servidores]) : new LookupClientOptions();
		opciones.Timeout = TimeSpan.FromSeconds(5);
		opciones.Retries = 1;
		opciones.UseCache = true;
		opciones.ThrowDnsErrors = false;
		_dns = new LookupClient(opciones);
	}
}
