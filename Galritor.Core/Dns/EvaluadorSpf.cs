/*
 * Evaluates a domain's SPF policy for one sender address. TXT records come through IConsultasDns,
 * exactly one "v=spf1" record must remain, and its terms are walked left to right; the first
 * matching mechanism returns the result its qualifier maps to. One counter, created per public
 * call and passed down as the otraConsulta closure, is shared by every nested include and
 * redirect, so they all draw on the same MaximoConsultas budget. Partir splits each term, and
 * EnRed does the masked address comparison.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace Galritor.Core.Dns;

/// <summary>
/// Evalúa el registro SPF de un dominio para la dirección de un remitente.
/// </summary>

public sealed class EvaluadorSpf
{
	private IConsultasDns _dns;

	public EvaluadorSpf(IConsultasDns dns)
	{
		_dns = dns;
	}

	public async Task<ResultadoSpf> EvaluarAsync(IPAddress ip, string dominio, CancellationToken ct = default)
	{
		int consultas = 0;
		// Increments before comparing, so the first ten calls succeed and the eleventh returns
		// false.
		Func<bool> otraConsulta = () => ++consultas <= MaximoConsultas;
		return await EvaluarAsync(ip, dominio, otraConsulta, 0, ct);
	}

	private async Task<ResultadoSpf> EvaluarAsync(IPAddress ip, string dominio, Func<bool> otraConsulta, int nivel, CancellationToken ct)
	{
		// nivel grows by one per include or redirect, so this caps nesting depth independently of
		// the shared counter.
		if (nivel > MaximoConsultas)
		{
			return ResultadoSpf.PermError;
		}

		IReadOnlyList<string>? txt = await _dns.TxtAsync(dominio, ct);
		if (txt == null)
		{
			// Sin respuesta del DNS no se sabe si hay SPF: es un error temporal, no la falta de registro.
			return ResultadoSpf.TempError;
		}

		// The length or space check keeps a tag such as "v=spf10" from counting as an SPF record.
		List<string> registros = txt.Where(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase) &&
			(t.Length == 6 || t[6] == ' ')).ToList();
		if (registros.Count == 0)
		{
			return ResultadoSpf.None;
		}

		if (registros.Count > 1)
		{
			return ResultadoSpf.PermError;
		}

		string redireccion = null;

		// Skip(1) drops the version tag; RemoveEmptyEntries absorbs repeated spaces.
		foreach (string mecanismo in registros[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
		{
			if (mecanismo.StartsWith("redirect=", StringComparison.OrdinalIgnoreCase))
			{
				// Only the last redirect is kept, and it is applied only after no mechanism has
				// matched.
				redireccion = mecanismo[9..];
				continue;
			}
			// Any other modifier is ignored.
			if (mecanismo.Contains('=', StringComparison.Ordinal))
			{
				continue;
			}

			char calificador = mecanismo[0] is '+' or '-' or '~' or '?' ? mecanismo[0] : '+';
			string definicion = calificador == mecanismo[0] ? mecanismo[1..] : mecanismo;
			(string clave, string valor, string prefijo) = Partir(definicion);

			switch (clave.ToLowerInvariant())
			{
				case "all":
					return calificador switch
					{
						'-' => ResultadoSpf.Fail,
						'~' => ResultadoSpf.SoftFail,
						'?' => ResultadoSpf.Neutral,
						_ => ResultadoSpf.Pass
					};

				case "ip4":
				case "ip6":
					if (valor != null && EnRed(ip, valor, prefijo))
					{
						return calificador switch
						{
							'-' => ResultadoSpf.Fail,
							'~' => ResultadoSpf.SoftFail,
							'?' => ResultadoSpf.Neutral,
							_ => ResultadoSpf.Pass
						};
					}
					break;

				case "a":
					if (!otraConsulta())
					{
						return ResultadoSpf.PermError;
					}
					// Without a value the current domain is used. A failed lookup yields an empty
					// list, so it counts as no match rather than TempError.
					if ((await _dns.DireccionesAsync(valor ?? dominio, ct)).Any(d => EnRed(ip, d.ToString(), prefijo)))
					{
						return calificador switch
						{
							'-' => ResultadoSpf.Fail,
							'~' => ResultadoSpf.SoftFail,
							'?' => ResultadoSpf.Neutral,
							_ => ResultadoSpf.Pass
						};
					}
					break;

				case "mx":
					if (!otraConsulta())
					{
						return ResultadoSpf.PermError;
					}
					bool coincide = false;
					IReadOnlyList<string> mxs = await _dns.MxAsync(valor ?? dominio, ct);
					// Only the first ten hosts by preference are resolved, and those address
					// lookups do not consume the shared counter.
					foreach (string hostMx in mxs.Take(MaximoConsultas))
					{
						IReadOnlyList<IPAddress> direcciones = await _dns.DireccionesAsync(hostMx, ct);
						if (direcciones.Any(d => EnRed(ip, d.ToString(), prefijo)))
						{
							coincide = true;
							break;
						}
					}
					if (coincide)
					{
						return calificador switch
						{
							'-' => ResultadoSpf.Fail,
							'~' => ResultadoSpf.SoftFail,
							'?' => ResultadoSpf.Neutral,
							_ => ResultadoSpf.Pass
						};
					}
					break;

				case "include":
					if (valor == null || !otraConsulta())
					{
						return ResultadoSpf.PermError;
					}
					ResultadoSpf interno = await EvaluarAsync(ip, valor, otraConsulta, nivel + 1, ct);
					// Only an inner Pass counts as a match; inner Fail, SoftFail or Neutral let
					// evaluation continue with the next term.
					if (interno is ResultadoSpf.TempError or ResultadoSpf.PermError)
					{
						return interno;
					}
					if (interno == ResultadoSpf.None)
					{
						return ResultadoSpf.PermError;
					}
					if (interno == ResultadoSpf.Pass)
					{
						return calificador switch
						{
							'-' => ResultadoSpf.Fail,
							'~' => ResultadoSpf.SoftFail,
							'?' => ResultadoSpf.Neutral,
							_ => ResultadoSpf.Pass
						};
					}
					break;

				default:
					// exists, ptr o un mecanismo desconocido: no se interpretan.
					if (!otraConsulta())
					{
						return ResultadoSpf.PermError;
					}
					break;
			}
		}

		if (redireccion != null)
		{
			if (!otraConsulta())
			{
				return ResultadoSpf.PermError;
			}
			ResultadoSpf interno = await EvaluarAsync(ip, redireccion, otraConsulta, nivel + 1, ct);
			// The redirected domain's result is final, except that a missing record becomes
			// PermError.
			return interno == ResultadoSpf.None ? ResultadoSpf.PermError : interno;
		}

		// Sin mecanismo que case ni redirect, el resultado es Neutral.
		return ResultadoSpf.Neutral;
	}

	private static (string clave, string valor, string prefijo) Partir(string mecanismo)
	{
		string prefijo = null;
		int barra = mecanismo.IndexOf('/', StringComparison.Ordinal);
		if (barra >= 0)
		{
			prefijo = mecanismo[(barra + 1)..];
			mecanismo = mecanismo[..barra];
		}

		int doble = mecanismo.IndexOf(':', StringComparison.Ordinal);
		// The slash is cut first, so "ip6:2001:db8::/32" gives ("ip6", "2001:db8::", "32"). A
		// missing colon, or one at position 0, leaves the value null.
		return doble <= 0 ? (mecanismo, null, prefijo) : (mecanismo[..doble], mecanismo[(doble + 1)..], prefijo);
	}

	/// <summary>Si una dirección está dentro de una red con prefijo. Una red de otra familia no la contiene.</summary>
	public static bool EnRed(IPAddress ip, string red, string prefijo)
	{
		if (!IPAddress.TryParse(red, out IPAddress origen) || origen.AddressFamily != ip.AddressFamily)
		{
			return false;
		}

		int total = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
		// A missing, non-numeric or out-of-range prefix falls back to the full length, which
		// requires an exact match.
		int n = int.TryParse(prefijo, out int p) && p >= 0 && p <= total ? p : total;

		// Sin signo y big-endian: los bytes de la dirección van en orden de red.
		var a = new BigInteger(ip.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
		var b = new BigInteger(origen.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
		// For n = 24 in IPv4, (1 << 24) - 1 shifted left by 8 gives 0xFFFFFF00. With n = 0 the
		// mask is zero, so every address matches.
		BigInteger mascara = n == 0 ? BigInteger.Zero : (BigInteger.One << n) - 1 << total - n;
		return (a & mascara) == (b & mascara);
	}

	/// <summary>
	/// Also serves as the nesting depth limit and the cap on MX hosts resolved.
	/// </summary>
	public const int MaximoConsultas = 10;
}
