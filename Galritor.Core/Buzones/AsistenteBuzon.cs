using Galritor.Core.Correo;
using Galritor.Core.Dns;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>
/// Deduce la configuración de un buzón a partir de su dirección.
/// </summary>
public sealed class AsistenteBuzon
{
    /// <summary>Límite de envío que se supone a un proveedor desconocido.</summary>
    public static readonly (int Dia, int Hora) ProveedorPorDefecto = (200, 40);

    private readonly IAutoconfiguracionCorreo autoconfiguracion;
    private readonly IConsultasDns dns;

    public AsistenteBuzon(IConsultasDns dns, IAutoconfiguracionCorreo autoconfiguracion)
    {
        this.dns = dns;
        this.autoconfiguracion = autoconfiguracion;
    }

    /// <summary>
    /// Deduce la configuración del buzón a partir de la dirección. El orden importa: primero lo
    /// que se reconoce de serie (el dominio y los registros MX), luego el servicio de
    /// autoconfiguración de Thunderbird, y solo como último recurso la suposición por nombre.
    /// </summary>
    public async Task<SugerenciaBuzon> DeducirAsync(string email, CancellationToken ct = default)
    {
        email = email.Trim();
        var dominio = ValidadorEmail.DominioDe(email);

        var preset = Proveedores.PorDominio(dominio);
        if (preset != null)
        {
            return De(email, preset, OrigenSugerencia.Direccion);
        }

        // El dominio no es conocido: ¿quién lo sirve en realidad? Muchas direcciones propias son
        // solo un apodo sobre Gmail o Outlook.
        var mx = await dns.MxAsync(dominio, ct);
        var porMx = Proveedores.PorMx(mx);
        if (porMx != null)
        {
            return De(email, Proveedores.AjustarAlMx(porMx, mx), OrigenSugerencia.Mx);
        }

        // Sin proveedor conocido, se busca la autoconfiguración del propio dominio y, después, la
        // del dominio organizativo de su primer MX.
        var candidatos = new List<string> { dominio };
        var host = mx.FirstOrDefault();
        if (host != null)
        {
            var organizacion = Dominio(host);
            if (organizacion != null && organizacion != dominio)
            {
                candidatos.Add(organizacion);
            }
        }

        foreach (var candidato in candidatos)
        {
            var hallado = await autoconfiguracion.BuscarAsync(candidato, ct);
            if (hallado is var (smtp, imap, nombre, soloParteLocal))
            {
                var usuario = soloParteLocal ? email[..email.IndexOf('@', StringComparison.Ordinal)] : email;
                return new SugerenciaBuzon(email, null, nombre.Length > 0 ? nombre : dominio,
                    smtp, imap, usuario, ProveedorPorDefecto.Dia, ProveedorPorDefecto.Hora,
                    AutenticacionBuzon.Contrasena, OrigenSugerencia.Autoconfiguracion);
            }
        }

        return new SugerenciaBuzon(email, null, dominio,
            Smtp: new ServidorCorreo("smtp." + dominio, 587, SeguridadConexion.StartTls),
            Imap: new ServidorCorreo("imap." + dominio, 993, SeguridadConexion.SslImplicito),
            Usuario: email,
            ProveedorPorDefecto.Dia, ProveedorPorDefecto.Hora,
            AutenticacionBuzon.Contrasena, OrigenSugerencia.Suposicion);
    }

    /// <summary>Convierte la ficha de un proveedor conocido en una sugerencia.</summary>
    public static SugerenciaBuzon De(string email, ProveedorCorreo p, OrigenSugerencia origen)
    {
        return new SugerenciaBuzon(email, p, p.Nombre, p.Smtp ?? new ServidorCorreo("", 587, SeguridadConexion.StartTls), p.Imap,
            Usuario: email, CupoDiario: p.CupoDiario, CupoHora: p.CupoHora,
            Autenticacion: p.Autenticacion, origen);
    }

    /// <summary>Reduce un host a su dominio organizativo («mx.google.com» →
    /// «google.com»), porque ahí viven los registros de la organización.</summary>
    private static string? Dominio(string host)
    {
        var partes = host.ToLowerInvariant().TrimEnd('.').Split('.');
        return partes.Length < 2 ? null : DominioOrganizativo.De(string.Join('.', partes));
    }
}
