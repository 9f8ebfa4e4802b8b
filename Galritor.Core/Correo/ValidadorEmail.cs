using System.Text.RegularExpressions;
using Galritor.Contratos.Api;

namespace Galritor.Core.Correo;

/// <summary>Resultado de comprobar un correo, con datos para pulir la captura.</summary>
public sealed record ResultadoValidacion(ProblemaEmail Problema, string? Sugerencia = null, bool EsGenerico = false)
{
    public bool Valido => Problema == ProblemaEmail.Ninguno;
}

/// <summary>
/// Validación del correo antes de guardarlo. Por este orden: que no esté vacío ni sea
/// demasiado largo, que lleve un solo arroba, que el formato sea válido, que no tenga
/// puntos dobles y que el dominio no sea una errata conocida (en ese caso se devuelve la
/// propuesta corregida). Si todo está bien se indica además si el correo es genérico de
/// un negocio y no de una persona.
/// </summary>
public static partial class ValidadorEmail
{
    /// <summary>
    /// Prefijos que delatan un correo del negocio y no de una persona. Se comparan también
    /// quitando los puntos, los guiones y las rayas bajas.
    /// </summary>
    private static readonly HashSet<string> Genericos = new(StringComparer.OrdinalIgnoreCase)
    {
        "info","administracion","contabilidad","ventas","comercial","soporte","atencioncliente","recepcion","contacto",
        "pedidos","facturacion","rrhh","marketing","noreply","no-reply","postmaster","abuse","webmaster","sales","support",
        "admin","office","hello","enquiries","inquiries","accounts","billing","hr","help","team","mail","email","contact",
        "ventes","accueil","compta","comptabilite","serviceclient","direction","secretariat","commercial",
        "contatto","contatti","vendite","commerciale","amministrazione","ufficio","segreteria","assistenza","ordini",
        "kontakt","vertrieb","verkauf","buchhaltung","service","buero","büro","empfang","personal","bestellung","zentrale"
    };

    /// <summary>Dominios mal escritos y su forma correcta.</summary>
    private static readonly Dictionary<string, string> Erratas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail.es"] = "gmail.com",
        ["gmal.com"] = "gmail.com",
        ["gmai.com"] = "gmail.com",
        ["gmial.com"] = "gmail.com",
        ["gmail.con"] = "gmail.com",
        ["gmail.co"] = "gmail.com",
        ["hotmai.com"] = "hotmail.com",
        ["hotmail.con"] = "hotmail.com",
        ["hotmial.com"] = "hotmail.com",
        ["outlok.com"] = "outlook.com",
        ["outloo.com"] = "outlook.com",
        ["yaho.es"] = "yahoo.es",
        ["yahooo.com"] = "yahoo.com",
        ["telefonica.ne"] = "telefonica.net",
        ["gmail.fr"] = "gmail.com",
        ["gmail.it"] = "gmail.com",
        ["gamil.com"] = "gmail.com",
        ["gnail.com"] = "gmail.com",
        ["hotmal.com"] = "hotmail.com",
        ["outlook.con"] = "outlook.com",
        ["icloud.con"] = "icloud.com",
        ["iclod.com"] = "icloud.com",
        ["orage.fr"] = "orange.fr",
        ["ornage.fr"] = "orange.fr",
        ["orange.fe"] = "orange.fr",
        ["fre.fr"] = "free.fr",
        ["free.fe"] = "free.fr",
        ["wanado.fr"] = "wanadoo.fr",
        ["wanadoo.fe"] = "wanadoo.fr",
        ["sfr.fe"] = "sfr.fr",
        ["lapost.net"] = "laposte.net",
        ["laposte.ne"] = "laposte.net",
        ["hotmial.fr"] = "hotmail.fr",
        ["hotmail.fe"] = "hotmail.fr",
        ["yaho.fr"] = "yahoo.fr",
        ["outlok.fr"] = "outlook.fr",
        ["libero.ti"] = "libero.it",
        ["liberto.it"] = "libero.it",
        ["libro.it"] = "libero.it",
        ["virgillio.it"] = "virgilio.it",
        ["virgilo.it"] = "virgilio.it",
        ["alice.ti"] = "alice.it",
        ["tiscalli.it"] = "tiscali.it",
        ["hotmial.it"] = "hotmail.it",
        ["yaho.it"] = "yahoo.it",
        ["outlok.it"] = "outlook.it",
        ["gmx.ed"] = "gmx.de",
        ["gxm.de"] = "gmx.de",
        ["wed.de"] = "web.de",
        ["web.ed"] = "web.de",
        ["tonline.de"] = "t-online.de",
        ["t-onlien.de"] = "t-online.de",
        ["t-online.ed"] = "t-online.de",
        ["yaho.de"] = "yahoo.de",
        ["outlok.de"] = "outlook.de",
        ["hotmial.de"] = "hotmail.de",
    };

    /// <summary>Comprueba un correo capturado antes de guardarlo.</summary>
    public static ResultadoValidacion Validar(string? email)
    {
        string correo = (email ?? "").Trim();
        if (correo.Length == 0) return new(ProblemaEmail.Vacio);
        if (correo.Length > LimitesAltas.LargoEmail) return new(ProblemaEmail.Demasiado_largo);
        if (correo.Count(c => c == '@') != 1) return new(ProblemaEmail.Sin_arroba);
        if (!Formato().IsMatch(correo)) return new(ProblemaEmail.Formato_invalido);
        if (correo.Contains("..")) return new(ProblemaEmail.Punto_doble);

        string[] partes = correo.Split('@');
        string local = partes[0].ToLowerInvariant();
        string dominio = partes[1].ToLowerInvariant();

        if (Erratas.TryGetValue(dominio, out string? bien))
            return new(ProblemaEmail.Errata_dominio, $"{local}@{bien}");

        bool generico = Genericos.Contains(local.Replace(".", "").Replace("_", "").Replace("-", "")) || Genericos.Contains(local);
        return new(ProblemaEmail.Ninguno, EsGenerico: generico);
    }

    /// <summary>Comprobación rápida cuando solo importa si vale o no (por ejemplo antes de guardar una captura).</summary>
    public static bool EsValida(string? email) => Validar(email).Valido;

    /// <summary>Forma canónica que se guarda y con la que se compara duplicados: recortado y en minúsculas.</summary>
    public static string Normalizar(string? email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>El dominio del correo normalizado; vacío si no lo hay.</summary>
    public static string DominioDe(string? email)
    {
        int arroba = Normalizar(email).LastIndexOf('@');
        return arroba <= 0 || arroba >= Normalizar(email).Length - 1 ? "" : Normalizar(email)[(arroba + 1)..];
    }

    /// <summary>Formato mínimo aceptable de un correo (un arroba, sin espacios, dominio con su extensión).</summary>
    [GeneratedRegex(@"^[^@\s]{1,64}@(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,}$")]
    private static partial Regex Formato();
}
