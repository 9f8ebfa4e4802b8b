using System.Collections.Generic;
using System.Linq;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>Host, puerto y seguridad de uno de los dos extremos del correo.</summary>
public sealed record ServidorCorreo(string Host, int Puerto, SeguridadConexion Seguridad);

/// <summary>
/// Un proveedor de correo conocido: los servidores a los que se conecta y lo que el dominio del cliente
/// necesita para autenticar el envío.
/// </summary>
/// <param name="Id">Identificador estable (<c>gmail</c>, <c>ionos</c>, <c>zoho</c>…): el que viaja en los datos.</param>
/// <param name="Nombre">Cómo se llama el proveedor en la pantalla.</param>
/// <param name="Smtp">Servidor de salida.</param>
/// <param name="Imap">Servidor de entrada; null cuando el servicio no lo ofrece (Amazon SES, Brevo).</param>
/// <param name="CupoDiario">Envíos al día que admite el proveedor.</param>
/// <param name="CupoHora">Envíos a la hora que admite el proveedor.</param>
/// <param name="Autenticacion">Cómo se entra en el buzón.</param>
/// <param name="DominiosCorreo">
/// Dominios cuyo correo aloja el proveedor (<c>gmail.com</c>). Sirven para deducir el proveedor del dominio
/// remitente.
/// </param>
/// <param name="PatronesMx">
/// Fragmentos de los registros MX que delatan al proveedor cuando aloja el correo de un dominio.
/// </param>
public sealed record ProveedorCorreo(
    string Id,
    string Nombre,
    ServidorCorreo Smtp,
    ServidorCorreo? Imap,
    int CupoDiario,
    int CupoHora,
    AutenticacionBuzon Autenticacion,
    IReadOnlyList<string> DominiosCorreo,
    IReadOnlyList<string> PatronesMx)
{
    /// <summary>Lo que el proveedor pide para autorizar el envío desde un dominio; <c>null</c> si no pide nada.</summary>
    public string? IncludeSpf { get; init; }

    /// <summary>Selectores de DKIM que firman el correo.</summary>
    public IReadOnlyList<string> SelectoresDkim { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// Los proveedores de correo conocidos:
/// Gmail, Google Workspace, Microsoft 365, Outlook, IONOS, Arsys, Dinahosting, Hostinger, OVH, STRATO,
/// Aruba, Register.it, Orange, Free, GMX, Zoho, Amazon SES y Brevo.
/// </summary>
public static class Proveedores
{
    /// <summary>Id del caso frecuente: cualquier SMTP y cualquier IMAP, sin preajustes.</summary>
    public const string Otro = "otro";

    public static readonly ProveedorCorreo Gmail = new(
        "gmail", "Gmail",
        Ssl("smtp.gmail.com"), Imap("imap.gmail.com"),
        CupoDiario: 100, CupoHora: 20,
        Autenticacion: AutenticacionBuzon.ContrasenaAplicacion,
        DominiosCorreo: ["gmail.com", "googlemail.com"],
        PatronesMx: System.Array.Empty<string>());

    public static readonly ProveedorCorreo GoogleWorkspace = new(
        "google-workspace", "Google Workspace",
        Ssl("smtp.gmail.com"), Imap("imap.gmail.com"),
        CupoDiario: 400, CupoHora: 60,
        Autenticacion: AutenticacionBuzon.ContrasenaAplicacion,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["google.com", "googlemail.com", "smtp.goog"])
    {
        IncludeSpf = "_spf.google.com",
        SelectoresDkim = ["google"],
    };

    public static readonly ProveedorCorreo Microsoft365 = new(
        "microsoft365", "Microsoft 365",
        StartTls("smtp.office365.com"), Imap("outlook.office365.com"),
        CupoDiario: 400, CupoHora: 60,
        Autenticacion: AutenticacionBuzon.Microsoft365,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["mail.protection.outlook.com", "outlook.com"])
    {
        IncludeSpf = "spf.protection.outlook.com",
        SelectoresDkim = ["selector1", "selector2"],
    };

    public static readonly ProveedorCorreo OutlookCom = new(
        "outlook", "Outlook.com",
        StartTls("smtp-mail.outlook.com"), Imap("outlook.office365.com"),
        CupoDiario: 100, CupoHora: 20,
        Autenticacion: AutenticacionBuzon.Microsoft365,
        DominiosCorreo: ["outlook.com", "outlook.es", "outlook.fr", "outlook.it", "outlook.de",
                         "hotmail.com", "hotmail.es", "hotmail.fr", "hotmail.it", "hotmail.de",
                         "live.com", "live.fr", "live.it", "msn.com"],
        PatronesMx: ["olc.protection.outlook.com"]);

    public static readonly ProveedorCorreo Ionos = new(
        "ionos", "IONOS",
        StartTls("smtp.ionos.es"), Imap("imap.ionos.es"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["ionos.es", "ionos.de", "ionos.fr", "ionos.it", "ionos.co.uk", "ionos.com",
                     "kundenserver.de", "perfora.net"])
    {
        IncludeSpf = "_spf-eu.ionos.com",
        SelectoresDkim = ["s1-ionos", "s2-ionos"],
    };

    public static readonly ProveedorCorreo Arsys = new(
        "arsys", "Arsys",
        Ssl("smtp.serviciodecorreo.es"), Imap("imap.serviciodecorreo.es"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["serviciodecorreo.es", "arsmtp.com", "arsys.es"]);

    public static readonly ProveedorCorreo Dinahosting = new(
        "dinahosting", "Dinahosting",
        StartTls("smtp.dinahosting.com"), Imap("imap.dinahosting.com"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["dinahosting.com"]);

    public static readonly ProveedorCorreo Hostinger = new(
        "hostinger", "Hostinger",
        Ssl("smtp.hostinger.com"), Imap("imap.hostinger.com"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["hostinger.com", "hostinger.es", "hostinger.fr", "hostinger.it", "hostinger.de"])
    {
        IncludeSpf = "_spf.mail.hostinger.com",
        SelectoresDkim = ["hostingermail1", "hostingermail2"],
    };

    public static readonly ProveedorCorreo Ovh = new(
        "ovh", "OVHcloud",
        Ssl("ssl0.ovh.net"), Imap("ssl0.ovh.net"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["mail.ovh.net", "ovh.net"])
    {
        IncludeSpf = "mx.ovh.com",
        SelectoresDkim = ["ovhmo1", "ovhex"],
    };

    public static readonly ProveedorCorreo Strato = new(
        "strato", "STRATO",
        Ssl("smtp.strato.de"), Imap("imap.strato.de"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["rzone.de", "strato.de"]);

    public static readonly ProveedorCorreo Aruba = new(
        "aruba", "Aruba",
        Ssl("smtps.aruba.it"), Imap("imaps.aruba.it"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["aruba.it"])
    {
        IncludeSpf = "_spf.aruba.it",
        SelectoresDkim = ["default"],
    };

    public static readonly ProveedorCorreo RegisterIt = new(
        "register-it", "Register.it",
        Ssl("authsmtp.securemail.pro"), Imap("imaps.securemail.pro"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: ["register.it", "securemail.pro"]);

    public static readonly ProveedorCorreo Orange = new(
        "orange", "Orange",
        Ssl("smtp.orange.fr"), Imap("imap.orange.fr"),
        CupoDiario: 100, CupoHora: 20,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: ["orange.fr", "wanadoo.fr"],
        PatronesMx: ["orange.fr"]);

    public static readonly ProveedorCorreo Free = new(
        "free", "Free",
        Ssl("smtp.free.fr"), Imap("imap.free.fr"),
        CupoDiario: 100, CupoHora: 20,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: ["free.fr"],
        PatronesMx: ["free.fr"]);

    public static readonly ProveedorCorreo Gmx = new(
        "gmx", "GMX",
        StartTls("mail.gmx.net"), Imap("imap.gmx.net"),
        CupoDiario: 100, CupoHora: 20,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: ["gmx.de", "gmx.net", "gmx.at", "gmx.ch", "gmx.es", "gmx.fr", "gmx.com"],
        PatronesMx: ["gmx.net", "gmx.com"]);

    public static readonly ProveedorCorreo Zoho = new(
        "zoho", "Zoho Mail",
        Ssl("smtp.zoho.eu"), Imap("imap.zoho.eu"),
        CupoDiario: 200, CupoHora: 40,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: ["zohomail.eu", "zoho.eu"],
        PatronesMx: ["zoho.eu", "zoho.com", "zohomail.com"])
    {
        IncludeSpf = "zoho.eu",
        SelectoresDkim = ["zmail"],
    };

    public static readonly ProveedorCorreo AmazonSes = new(
        "amazon-ses", "Amazon SES",
        StartTls("email-smtp.eu-west-1.amazonaws.com"), Imap: null,
        CupoDiario: 1000, CupoHora: 200,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: System.Array.Empty<string>())
    {
        IncludeSpf = "amazonses.com",
    };

    public static readonly ProveedorCorreo Brevo = new(
        "brevo", "Brevo",
        StartTls("smtp-relay.brevo.com"), Imap: null,
        CupoDiario: 1000, CupoHora: 200,
        Autenticacion: AutenticacionBuzon.Contrasena,
        DominiosCorreo: System.Array.Empty<string>(),
        PatronesMx: System.Array.Empty<string>())
    {
        IncludeSpf = "spf.brevo.com",
        SelectoresDkim = ["mail"],
    };

    /// <summary>Todos, en el orden en que los eligen al configurar un buzón.</summary>
    public static readonly IReadOnlyList<ProveedorCorreo> Todos =
    [
        Gmail, GoogleWorkspace, Microsoft365, OutlookCom,
        Ionos, Arsys, Dinahosting, Hostinger, Ovh, Strato, Aruba, RegisterIt,
        Orange, Free, Gmx, Zoho, AmazonSes, Brevo,
    ];

    /// <summary>Proveedor al que pertenece el identificador; <c>null</c> cuando es <see cref="Otro"/> o no se conoce.</summary>
    public static ProveedorCorreo? PorId(string id) =>
        Todos.FirstOrDefault(p => p.Id == id);

    /// <summary>Proveedor cuyos dominios de correo cubre el dominio; <c>null</c> cuando no es de ninguno.</summary>
    public static ProveedorCorreo? PorDominio(string dominio) =>
        Todos.FirstOrDefault(p => p.DominiosCorreo.Contains(dominio.ToLowerInvariant()));

    /// <summary>Proveedor cuyo patrón aparece en alguno de los registros MX de un dominio.</summary>
    public static ProveedorCorreo? PorMx(IEnumerable<string> mx)
    {
        foreach (var registro in mx.Select(m => m.ToLowerInvariant().TrimEnd('.')))
        {
            ProveedorCorreo? p = Todos.FirstOrDefault(p => p.PatronesMx.Any(patron =>
                registro == patron || registro.EndsWith("." + patron, System.StringComparison.Ordinal)));
            if (p is not null)
                return p == OutlookCom || p == Microsoft365
                    ? registro.EndsWith("olc.protection.outlook.com", System.StringComparison.Ordinal) ? OutlookCom : Microsoft365
                    : p;
        }
        return null;
    }

    /// <summary>
    /// Algunos proveedores asignan el servidor según la región del dominio, como IONOS o Zoho.
    /// Con el primer MX a la vista se cambian los servidores por los de su región.
    /// </summary>
    public static ProveedorCorreo AjustarAlMx(ProveedorCorreo p, IEnumerable<string> mx)
    {
        string registro = (mx.FirstOrDefault() ?? "").ToLowerInvariant().TrimEnd('.');
        if (p == Ionos)
        {
            string? sufijo = new[] { "ionos.de", "ionos.fr", "ionos.it", "ionos.co.uk", "ionos.com" }
                .FirstOrDefault(registro.EndsWith);
            sufijo ??= registro.EndsWith("kundenserver.de", System.StringComparison.Ordinal) ? "ionos.de" : null;
            if (sufijo is not null)
                return p with { Smtp = StartTls("smtp." + sufijo), Imap = Imap("imap." + sufijo) };
        }
        if (p == Zoho && registro.EndsWith("zoho.com", System.StringComparison.Ordinal))
        {
            return p with
            {
                Smtp = Ssl("smtp.zoho.com"),
                Imap = Imap("imap.zoho.com"),
                IncludeSpf = "zoho.com",
            };
        }
        return p;
    }

    // Los puertos habituales de cada modo de conexión: los mismos que se proponen al crear el buzón.
    private static ServidorCorreo Ssl(string host) => new(host, 465, SeguridadConexion.SslImplicito);
    private static ServidorCorreo StartTls(string host) => new(host, 587, SeguridadConexion.StartTls);
    private static ServidorCorreo Imap(string host) => new(host, 993, SeguridadConexion.SslImplicito);
}
