namespace Galritor.Core.Dns;

/// <summary>
/// El dominio organizativo de un nombre: sus dos últimas etiquetas, o tres cuando terminan en un sufijo doble
/// conocido (p.ej. "co.uk").
/// </summary>
public static class DominioOrganizativo
{
	private static readonly HashSet<string> SufijosDobles = new()
	{
		"co.uk", "org.uk", "ac.uk", "gov.uk", "com.es", "org.es", "nom.es", "gob.es", "edu.es", "com.mx", "com.ar", "com.br",
		"co.jp", "com.au", "co.nz", "com.co", "com.pe", "com.cl"
	};

	public static string De(string dominio)
	{
		string[] etiquetas = dominio.ToLowerInvariant().Trim('.').Split('.');
		// Two labels or fewer are returned whole, lowercased and without outer dots.
		if (etiquetas.Length <= 2)
		{
			return string.Join('.', etiquetas);
		}

		string final = etiquetas[^2] + "." + etiquetas[^1];
		// Example: "mail.shop.co.uk" ends in "co.uk", so three labels remain, "shop.co.uk";
		// "a.b.com" gives "b.com".
		int n = SufijosDobles.Contains(final) ? 3 : 2;
		return string.Join('.', etiquetas[^Math.Min(n, etiquetas.Length)..]);
	}
}
