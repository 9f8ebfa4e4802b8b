/*
 * Audits a sender's mail setup: the connection's encryption plus DNS checks for SPF, DKIM, DMARC,
 * MX, PTR, MTA-STS and BIMI. Each check returns a ResultadoRemitente holding a severity, finding
 * codes, a data dictionary, the record name, the current record and an optional proposed record.
 * ComprobarAsync is the entry point: it takes the domain from the sender address and, when that
 * domain belongs to a known provider, marks SPF, DKIM and DMARC as passing without querying them;
 * otherwise it runs every check in sequence through the injected DNS lookups. Etiqueta and
 * Reemplazar read and rewrite semicolon-separated tags for DKIM and DMARC, while Fusionar and
 * Propuesta build suggested SPF records.
 */
using System.Globalization;
using System.Security.Cryptography;
using Galritor.Contratos.Api;
using Galritor.Core.Buzones;
using Galritor.Core.Dns;
using Galritor.Core.Correo;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Comprobaciones;

/// <summary>
/// The DNS lookups and the clock are captured primary-constructor parameters shared by every
/// instance method; the clock is used only to stamp the report time.
/// </summary>
public sealed class ComprobacionesRemitente(IConsultasDns dns, TimeProvider reloj)
{
    /// <summary>Selectores habituales que se prueban tras el conocido y los del proveedor.</summary>
    public static readonly IReadOnlyList<string> SelectoresHabituales =
        ["default", "dkim", "mail", "selector1", "selector2", "google", "s1", "s2",
            "k1", "k2", "key1", "smtp", "mx", "email"];

    // --- cifrado y entrega ---

    public async Task<InformeRemitente> ComprobarAsync(Datos.Modelo.Remitente r, string? selectorConocido = null, CancellationToken ct = default)
    {
        // The sender domain drives all DNS checks; the configured provider and the provider owning
        // the domain are looked up separately and may differ.
        var dominio = ValidadorEmail.DominioDe(r.EmailDe);
        var proveedor = Proveedores.PorId(r.Proveedor);
        var delProveedor = Proveedores.PorDominio(dominio) is not null;
        // Name servers are queried on the organizational domain, and only when the domain is not a
        // provider's; otherwise an empty list reaches ProveedoresDns.De.
        var registros = delProveedor ? [] : await dns.NsAsync(DominioOrganizativo.De(dominio), ct);

        // The encryption check comes first in both branches and needs no DNS.
        List<ResultadoRemitente> resultados = [Cifrado(r)];
        if (delProveedor)
        {
            // El proveedor firma y publica lo suyo: el DNS no aplica al
            // dominio, y darlo por malo confundiría.
            foreach (var tipo in new[] { TipoComprobacion.Spf, TipoComprobacion.Dkim, TipoComprobacion.Dmarc })
                resultados.Add(new(tipo, ResultadoComprobacion.Cumple, ["proveedor"],
                    new Dictionary<string, string> { ["proveedor"] = proveedor?.Nombre ?? dominio }, null, null, null));
        }
        else
        {
            // Checks are awaited one after another, so the report lists them in this order.
            resultados.Add(await SpfAsync(dominio, r, proveedor, ct));
            resultados.Add(await DkimAsync(dominio, proveedor, selectorConocido, ct));
            resultados.Add(await DmarcAsync(dominio, ct));
            resultados.Add(await MxAsync(dominio, ct));
            resultados.Add(await PtrAsync(r, proveedor, ct));
            // MTA-STS and BIMI go through the informational path, so a missing record never lowers
            // the severity below Desconocido.
            resultados.Add(await InformativoAsync(TipoComprobacion.MtaSts, "_mta-sts." + dominio, "v=STSv1", ct));
            resultados.Add(await InformativoAsync(TipoComprobacion.Bimi, "default._bimi." + dominio, "v=BIMI1", ct));
        }
        return new(r.Id, dominio, ProveedoresDns.De(registros), delProveedor,
            reloj.GetUtcNow().UtcDateTime, resultados);
    }

    /// <summary>
    /// Any security mode other than Ninguna passes; the port is added to the data only in the
    /// failing case.
    /// </summary>
    private static ResultadoRemitente Cifrado(Datos.Modelo.Remitente r) =>
        r.Seguridad != SeguridadConexion.Ninguna
            ? new(TipoComprobacion.Cifrado, ResultadoComprobacion.Cumple, [],
                Datos(("servidor", r.Servidor)), null, null, null)
            : new(TipoComprobacion.Cifrado, ResultadoComprobacion.Critico, ["cifrado.no"],
                Datos(("servidor", r.Servidor), ("puerto", r.Puerto.ToString(CultureInfo.InvariantCulture))), null, null, null);

    // --- SPF ---

    public async Task<ResultadoRemitente> SpfAsync(string dominio, Datos.Modelo.Remitente r,
        ProveedorCorreo? proveedor, CancellationToken ct = default)
    {
        // A null TXT answer is treated as empty, and only records that EsSpf accepts are kept.
        var registros = (await dns.TxtAsync(dominio, ct) ?? []).Where(EsSpf).ToList();
        Dictionary<string, string> datos = new() { ["dominio"] = dominio };
        if (proveedor?.IncludeSpf is { } inc) datos["include"] = inc;

        // Without a record, the proposal is built from the provider's include alone and is null
        // when the provider has none.
        if (registros.Count == 0)
            return new(TipoComprobacion.Spf, ResultadoComprobacion.Critico, ["spf.no-existe"], datos,
                dominio, null, Propuesta(null, proveedor?.IncludeSpf));
        // Several SPF records are critical; the proposal merges them first, e.g. "v=spf1 a ~all"
        // and "v=spf1 mx -all" merge to "v=spf1 a mx ~all", and Propuesta then puts the provider
        // include at the front.
        if (registros.Count > 1)
            return new(TipoComprobacion.Spf, ResultadoComprobacion.Critico, ["spf.varios"], datos,
                dominio, string.Join(Environment.NewLine, registros), Propuesta(Fusionar(registros), proveedor?.IncludeSpf));

        var registro = registros[0];
        List<string> hallazgos = [];
        // The lookup count comes from a separate recursive walk that queries the TXT records
        // again, starting at depth 0.
        var consultas = await ContarConsultasAsync(dominio, 0, ct);
        datos["consultas"] = consultas.ToString(CultureInfo.InvariantCulture);
        if (consultas > EvaluadorSpf.MaximoConsultas) hallazgos.Add("spf.demasiadas-consultas");

        // `all` va el último en el código; un mecanismo detrás de él se ignora.
        var pedazos = registro.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last all-like token is taken, whatever qualifier it has; a redirect counts as an
        // ending, so "v=spf1 redirect=x" raises no spf.sin-all, while "v=spf1 mx ?all" raises
        // spf.all-abierto.
        var comodin = pedazos.LastOrDefault(t => t.TrimStart('+', '-', '~', '?')
            .Equals("all", StringComparison.OrdinalIgnoreCase));
        var redirigido = pedazos.Any(t => t.StartsWith("redirect=", StringComparison.OrdinalIgnoreCase));
        if (comodin is null && !redirigido) hallazgos.Add("spf.sin-all");
        else if (comodin is "+all" or "all" or "?all") hallazgos.Add("spf.all-abierto");

        // The provider include counts as present whenever its text appears anywhere in the record,
        // compared case-insensitively as a substring.
        var incluye = proveedor?.IncludeSpf is { } incP &&
            registro.Contains(incP, StringComparison.OrdinalIgnoreCase);
        if (!incluye)
        {
            // Sin el include del proveedor, se mira si el SPF autoriza
            // alguna de las direcciones del servidor.
            var evaluador = new EvaluadorSpf(dns);
            // At most three addresses of the sending server are evaluated, stopping at the first
            // that gets Pass.
            foreach (var ip in (await dns.DireccionesAsync(r.Servidor, ct)).Take(3))
                if (await evaluador.EvaluarAsync(ip, dominio, ct) == ResultadoSpf.Pass) { incluye = true; break; }
        }
        // With a known provider include the finding is spf.falta-proveedor, otherwise
        // spf.servidor-sin-confirmar.
        if (!incluye)
            hallazgos.Add(proveedor?.IncludeSpf is null ? "spf.servidor-sin-confirmar" : "spf.falta-proveedor");

        // Too many lookups, an open all or a missing provider include are critical; spf.sin-all
        // and spf.servidor-sin-confirmar alone give only Aviso.
        var peor = hallazgos.Count == 0 ? ResultadoComprobacion.Cumple
            : hallazgos.Any(h => h is "spf.demasiadas-consultas" or "spf.all-abierto" or "spf.falta-proveedor")
                ? ResultadoComprobacion.Critico : ResultadoComprobacion.Aviso;
        // The include is suggested only when the record did not already authorize the server.
        var propuesta = hallazgos.Count == 0 ? null : Propuesta(registro, incluye ? null : proveedor?.IncludeSpf);
        // A proposal equal to the current record is dropped; e.g. "v=spf1 mx ~all" with only
        // spf.servidor-sin-confirmar rebuilds to the same text and yields null.
        return new(TipoComprobacion.Spf, peor, hallazgos, datos, dominio, registro, propuesta == registro ? null : propuesta);
    }

    /// <summary>
    /// Accepts "v=spf1" on its own or followed by a space, case-insensitively, so "v=spf10" is not
    /// taken as SPF.
    /// </summary>
    private static bool EsSpf(string t) =>
        t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase) && (t.Length == 6 || t[6] == ' ');

    /// <summary>Consultas DNS que un SPF dispararía, contando los `include` y `redirect` anidados.</summary>
    public async Task<int> ContarConsultasAsync(string dominio, int nivel, CancellationToken ct = default)
    {
        // Past the maximum depth, one more than the limit is returned so that the total always
        // exceeds it and the caller flags the record.
        if (nivel > EvaluadorSpf.MaximoConsultas) return EvaluadorSpf.MaximoConsultas + 1; // bucle descubierto
        // Only the first SPF record is followed; a domain without one adds zero.
        var spf = (await dns.TxtAsync(dominio, ct) ?? []).FirstOrDefault(EsSpf);
        if (spf is null) return 0;

        var consultas = 0;
        // Skip(1) drops the version token.
        foreach (var mec in spf.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            // Qualifiers are stripped and the text lowercased, so the prefix tests below are plain
            // ordinal comparisons.
            var limpio = mec.TrimStart('+', '-', '~', '?').ToLowerInvariant();
            // The slice offsets 8 and 9 are the lengths of "include:" and "redirect="; e.g.
            // "v=spf1 include:P mx -all", where P publishes "v=spf1 a", counts 1 + 1 for the
            // include and 1 for mx, giving 3, while ip4, ip6 and all count nothing.
            if (limpio.StartsWith("include:", StringComparison.Ordinal))
                consultas += 1 + await ContarConsultasAsync(limpio[8..], nivel + 1, ct);
            else if (limpio.StartsWith("redirect=", StringComparison.Ordinal))
                consultas += 1 + await ContarConsultasAsync(limpio[9..], nivel + 1, ct);
            else if (limpio is "a" or "mx" or "ptr" || limpio.StartsWith("a:", StringComparison.Ordinal)
                || limpio.StartsWith("a/", StringComparison.Ordinal) || limpio.StartsWith("mx:", StringComparison.Ordinal)
                || limpio.StartsWith("mx/", StringComparison.Ordinal) || limpio.StartsWith("ptr:", StringComparison.Ordinal)
                || limpio.StartsWith("exists:", StringComparison.Ordinal))
                consultas++;
        }
        // The total includes every nested level below this one.
        return consultas;
    }

    /// <summary>Junta varios SPF en uno: mecanismos sin repetir y un solo `all` al final (el primero hallado, o `~all`).</summary>
    public static string Fusionar(IEnumerable<string> registros)
    {
        // Mechanisms keep their first spelling and order, and duplicates are detected
        // case-insensitively.
        List<string> mecanismos = [];
        string? comodin = null;
        foreach (var mec in registros.SelectMany(r => r.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)))
        {
            // Only the first all-like token met across all records is kept, whatever its
            // qualifier, so a merged record can keep "+all".
            if (mec.TrimStart('+', '-', '~', '?').Equals("all", StringComparison.OrdinalIgnoreCase))
            { comodin ??= mec; continue; }
            if (!mecanismos.Contains(mec, StringComparer.OrdinalIgnoreCase)) mecanismos.Add(mec);
        }
        // "~all" is used when none of the records has an all token.
        return string.Join(' ', ["v=spf1", .. mecanismos, comodin ?? "~all"]);
    }

    /// <summary>Sobre el SPF actual, añade el `include` del proveedor y deja un `all` que no sea abierto al final.</summary>
    public static string? Propuesta(string? actual, string? includeProveedor)
    {
        // With nothing to edit, a record is proposed only when there is an include to add.
        if (actual is null)
            return includeProveedor is null ? null : $"v=spf1 include:{includeProveedor} ~all";
        // Every all-like token is removed from the list; the last one found is kept separately and
        // moved to the end.
        var mecanismos = actual.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Where(t => !t.TrimStart('+', '-', '~', '?').Equals("all", StringComparison.OrdinalIgnoreCase)).ToList();
        var comodin = actual.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(t =>
            t.TrimStart('+', '-', '~', '?').Equals("all", StringComparison.OrdinalIgnoreCase));
        // A missing or open all becomes "~all"; "-all" and "~all" stay as they were.
        if (comodin is null or "+all" or "all" or "?all") comodin = "~all";
        // The include goes first unless an identical include already exists; e.g. "v=spf1 mx +all"
        // with include P becomes "v=spf1 include:P mx ~all".
        if (includeProveedor is not null && !mecanismos.Any(t => t.Equals("include:" + includeProveedor, StringComparison.OrdinalIgnoreCase)))
            mecanismos.Insert(0, "include:" + includeProveedor);
        return string.Join(' ', ["v=spf1", .. mecanismos, comodin]);
    }

    // --- DKIM ---
    public async Task<ResultadoRemitente> DkimAsync(string dominio, ProveedorCorreo? proveedor,
        string? selectorConocido, CancellationToken ct = default)
    {
        // Probamos el selector que ya conocemos, los del proveedor y un
        // puñado de habituales; el primero que devuelva una clave, gana.
        var probar = new[] { selectorConocido }.Concat(proveedor?.SelectoresDkim ?? [])
            .Concat(SelectoresHabituales)
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct(StringComparer.OrdinalIgnoreCase);
        // Candidates come in order: the known selector, the provider's selectors, then the common
        // ones, with blanks removed and case-insensitive duplicates skipped; each costs one DNS
        // query until one answers.
        foreach (var selector in probar)
        {
            var nombre = selector + "._domainkey." + dominio;
            // Any TXT text containing "p=" is accepted as a key record.
            var registro = (await dns.TxtAsync(nombre, ct) ?? []).FirstOrDefault(t => t.Contains("p=", StringComparison.OrdinalIgnoreCase));
            if (registro is null) continue;

            Dictionary<string, string> datos = new() { ["selector"] = selector, ["dominio"] = dominio };
            var bits = BitsClave(registro);
            if (bits is not null) datos["bits"] = bits.Value.ToString(CultureInfo.InvariantCulture);

            // `p=` vacío revoca la clave: la firma no valdría nada.
            if (Etiqueta(registro, "p") is { Length: 0 })
                return new(TipoComprobacion.Dkim, ResultadoComprobacion.Critico, ["dkim.revocada"], datos,
                    nombre, registro, null);
            // A null size, for non-RSA or unreadable keys, falls through to Cumple; revocation is
            // checked first, so an empty key never reaches this test.
            if (bits is < 2048)
                return new(TipoComprobacion.Dkim, ResultadoComprobacion.Aviso, ["dkim.clave-corta"], datos,
                    nombre, registro, null);
            return new(TipoComprobacion.Dkim, ResultadoComprobacion.Cumple, [], datos, nombre, registro, null);
        }
        // Finding no selector is only a warning, since the real selector may not be among those
        // tried.
        return new(TipoComprobacion.Dkim, ResultadoComprobacion.Aviso, ["dkim.no-encontrada"],
            Datos(("dominio", dominio)), null, null, null);
    }

    public static int? BitsClave(string registro)
    {
        // Sólo las claves RSA tienen una longitud que medir: con otro `k=`
        // se devuelve null y la comprobación da la clave por buena.
        var k = Etiqueta(registro, "k");
        // A missing k tag is treated as RSA.
        if (k is not null && !k.Equals("rsa", StringComparison.OrdinalIgnoreCase)) return null;
        var p = Etiqueta(registro, "p");
        // An empty key is revoked and has no size.
        if (p is null or { Length: 0 }) return null;
        try
        {
            using var rsa = RSA.Create();
            // The tag value must be base64 of a DER SubjectPublicKeyInfo; Etiqueta has already
            // removed spaces, so keys split across TXT strings still decode. A 1024-bit key
            // returns 1024, which then gives dkim.clave-corta.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p), out _);
            return rsa.KeySize;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }

    // --- DMARC ---
    public async Task<ResultadoRemitente> DmarcAsync(string dominio, CancellationToken ct = default)
    {
        // The organizational domain also names the reported domain and the rua mailbox in
        // proposals.
        var organizativo = DominioOrganizativo.De(dominio);  // si el subdominio no publica política, vale la de la organización
        Dictionary<string, string> datos = new() { ["dominio"] = organizativo };
        string? registro = null, nombre = "_dmarc." + dominio;
        // The exact domain is tried before the organizational one; Distinct makes this a single
        // query when both are the same.
        foreach (var d in new[] { dominio, organizativo }.Distinct())
        {
            registro = (await dns.TxtAsync("_dmarc." + d, ct) ?? []).FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));
            if (registro is not null) { nombre = "_dmarc." + d; break; }
        }

        // The proposal for a missing record only asks for reports, with policy none.
        var propuesta = "v=DMARC1; p=none; rua=mailto:dmarc@" + organizativo;
        if (registro is null)
            return new(TipoComprobacion.Dmarc, ResultadoComprobacion.Critico, ["dmarc.no-existe"], datos,
                "_dmarc." + organizativo, null, propuesta);

        // Sin registro propio, al subdominio le aplica `sp=` de la organización si lo hay.
        var clavePolitica = nombre != "_dmarc." + dominio && Etiqueta(registro, "sp") is not null ? "sp" : "p";
        // A missing policy tag is treated as none.
        var politica = Etiqueta(registro, clavePolitica)?.ToLowerInvariant() ?? "none";
        datos["politica"] = politica;
        List<string> hallazgos = [];
        if (Etiqueta(registro, "rua") is null) hallazgos.Add("dmarc.sin-rua");

        // `none` no impide que suplanten al dominio: sólo pide informes.
        string? nuevo = null;
        // p-none goes first among the findings, and the proposal tightens the policy used to
        // quarantine.
        if (politica == "none") { hallazgos.Insert(0, "dmarc.p-none"); nuevo = Reemplazar(registro, clavePolitica, "quarantine"); }
        // The rua rewrite builds on the policy rewrite; e.g. "v=DMARC1; p=none" for organization O
        // becomes "v=DMARC1; p=quarantine; rua=mailto:dmarc@O".
        if (hallazgos.Contains("dmarc.sin-rua")) nuevo = Reemplazar(nuevo ?? registro, "rua", "mailto:dmarc@" + organizativo);

        // Once a record exists, DMARC never reaches Critico: any finding gives Aviso, and only an
        // enforcing policy with rua gives Cumple.
        var peor = politica == "none" ? ResultadoComprobacion.Aviso
            : hallazgos.Count > 0 ? ResultadoComprobacion.Aviso : ResultadoComprobacion.Cumple;
        return new(TipoComprobacion.Dmarc, peor, hallazgos, datos, nombre, registro, nuevo);
    }

    // --- los registros fijos ---
    private async Task<ResultadoRemitente> MxAsync(string dominio, CancellationToken ct)
    {
        // No MX hosts is critical; the data shows up to three hosts, and the record field lists
        // all of them, one per line.
        var mx = await dns.MxAsync(dominio, ct);
        return mx.Count == 0
            ? new(TipoComprobacion.Mx, ResultadoComprobacion.Critico, ["mx.no-existe"], Datos(("dominio", dominio)), dominio, null, null)
            : new(TipoComprobacion.Mx, ResultadoComprobacion.Cumple, [], Datos(("dominio", dominio), ("mx", string.Join(", ", mx.Take(3)))),
                dominio, string.Join(Environment.NewLine, mx), null);
    }

    /// <summary>
    /// Reverse DNS is checked only for servers outside a known provider.
    /// </summary>
    private async Task<ResultadoRemitente> PtrAsync(Datos.Modelo.Remitente r, ProveedorCorreo? proveedor, CancellationToken ct)
    {
        // El PTR lo pone quien tiene la dirección: en correo de proveedor
        // es cosa suya.
        if (proveedor is not null)
            return new(TipoComprobacion.Ptr, ResultadoComprobacion.Cumple, ["ptr.proveedor"],
                Datos(("proveedor", proveedor.Nombre)), null, null, null);

        var ips = await dns.DireccionesAsync(r.Servidor, ct);
        // Only the first address of the server is tested.
        var ip = ips.FirstOrDefault();
        // An unresolvable server gives Desconocido rather than a warning.
        if (ip is null)
            return new(TipoComprobacion.Ptr, ResultadoComprobacion.Desconocido, ["ptr.sin-ip"],
                Datos(("servidor", r.Servidor)), null, null, null);

        Dictionary<string, string> datos = Datos(("servidor", r.Servidor), ("ip", ip.ToString()));
        // Only the first PTR name is checked in the forward direction.
        var ptr = await dns.PtrAsync(ip, ct);
        if (ptr.Count == 0)
            return new(TipoComprobacion.Ptr, ResultadoComprobacion.Aviso, ["ptr.no-existe"], datos, null, null, null);
        datos["ptr"] = ptr[0];

        // Ida y vuelta: el PTR no vale si el nombre no te lleva a la IP.
        var direccionesPtr = await dns.DireccionesAsync(ptr[0], ct);
        // Forward-confirmed: the PTR name must resolve back to the very same address.
        var concuerda = direccionesPtr.Any(d => d.Equals(ip));
        return concuerda
            ? new(TipoComprobacion.Ptr, ResultadoComprobacion.Cumple, [], datos, null, ptr[0], null)
            : new(TipoComprobacion.Ptr, ResultadoComprobacion.Aviso, ["ptr.no-coincide"], datos, null, ptr[0], null);
    }

    /// <summary>MTA-STS y BIMI: sólo aportan, nadie obliga a tenerlos.</summary>
    private async Task<ResultadoRemitente> InformativoAsync(TipoComprobacion tipo, string nombre, string prefijo, CancellationToken ct)
    {
        // A missing record is Desconocido, with a code built from the enum name, e.g.
        // "mtasts.no-existe" or "bimi.no-existe".
        var registro = (await dns.TxtAsync(nombre, ct) ?? []).FirstOrDefault(t => t.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase));
        return registro is null
            ? new(tipo, ResultadoComprobacion.Desconocido, [tipo.ToString().ToLowerInvariant() + ".no-existe"],
                Datos(("nombre", nombre)), nombre, null, null)
            : new(tipo, ResultadoComprobacion.Cumple, [], Datos(("nombre", nombre)), nombre, registro, null);
    }

    /// <summary>
    /// Keys are compared ordinally, and repeating a key throws, as ToDictionary does.
    /// </summary>
    private static Dictionary<string, string> Datos(params (string Clave, string Valor)[] pares) =>
        pares.ToDictionary(p => p.Clave, p => p.Valor, StringComparer.Ordinal);

    // --- lectura y reescritura de las etiquetas v=, p=, rua=... -----------

    /// <summary>Valor de una etiqueta (<c>p=reject; rua=…</c>); <c>null</c> si falta.</summary>
    public static string? Etiqueta(string registro, string clave) =>
        registro.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase))
            .Select(p => p[1].Replace(" ", "").Trim())
            .FirstOrDefault();

    /// <summary>Devuelve el registro con esa etiqueta cambiada (o añadida), conservando las demás y su orden.</summary>
    public static string Reemplazar(string registro, string clave, string valor)
    {
        // Pieces are trimmed and empty ones dropped, so a trailing ";" disappears from the result.
        var piezas = registro.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // The key is matched case-insensitively, and only the first matching tag is replaced.
        var indice = piezas.FindIndex(p => p.Split('=', 2)[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase));
        // The new tag is written with the key exactly as passed, and a missing tag is appended at
        // the end.
        if (indice >= 0) piezas[indice] = clave + "=" + valor;
        else piezas.Add(clave + "=" + valor);
        // Pieces are rejoined with "; ", e.g. Reemplazar("v=DMARC1; p=none;", "p", "quarantine")
        // gives "v=DMARC1; p=quarantine".
        return string.Join("; ", piezas);
    }
}
