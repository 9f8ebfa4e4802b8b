// Para qué existe: saber qué proveedor gestiona el DNS de un dominio — o al menos
// reconocerlo.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galritor.Core.Comprobaciones;

public static class ProveedoresDns
{
    /// <summary>No se reconoce el servidor DNS.</summary>
    public const string Desconocido = "otro";

    // Cómo se identifican los proveedores por su servidor DNS, no por el nombre del
    // dominio: el NS es lo que de verdad dice dónde están los registros.
    private static readonly (string Id, string[] Sufijos)[] Tabla =
    {
        ("ionos", new[] { "ui-dns.de", "ui-dns.com", "ui-dns.org", "ui-dns.biz", "ionos.com" }),
        ("arsys", new[] { "servidoresdns.net", "arsys.es" }),
        ("dinahosting", new[] { "dinahosting.com" }),
        ("godaddy", new[] { "domaincontrol.com" }),
        ("cloudflare", new[] { "ns.cloudflare.com" }),
        ("ovh", new[] { "ovh.net", "ovh.ca", "anycast.me" }),
        ("hostinger", new[] { "dns-parking.com", "hostinger.com" }),
        ("strato", new[] { "rzone.de", "strato.de" }),
        ("aruba", new[] { "aruba.it", "technorail.com" }),
        ("gandi", new[] { "gandi.net" }),
        ("namecheap", new[] { "registrar-servers.com" }),
        ("microsoft365", new[] { "bdm.microsoftonline.com", "azure-dns.com", "azure-dns.net", "azure-dns.org", "azure-dns.info" }),
        ("google", new[] { "googledomains.com", "google.com" }),
    };

    /// <summary>
    /// Provider ids in table order.
    /// </summary>
    public static IReadOnlyList<string> Conocidos { get; } = [.. Tabla.Select(t => t.Id)];

    public static string De(IEnumerable<string> ns)
    {
        // Names are lowercased and lose the trailing root dot, so "NS1.OVH.NET." compares as
        // "ns1.ovh.net". A suffix only matches whole labels: "ns1.ovh.net" matches "ovh.net" but
        // "xovh.net" does not. The first name in input order that matches decides, and a null name
        // throws.
        foreach (var nombre in ns.Select(n => n.ToLowerInvariant().TrimEnd('.')))
            foreach (var (id, sufijos) in Tabla)
                if (sufijos.Any(s => nombre == s || nombre.EndsWith("." + s, StringComparison.Ordinal)))
                    return id;

        // This is also the result for an empty list.
        return Desconocido;
    }
}
