using Microsoft.EntityFrameworkCore;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>Un buzón en la página de seguridad: su estado y sus registros SPF, DKIM y DMARC de la última comprobación.</summary>
public sealed record BuzonSeguridad(int Id, string Nombre, string Email, bool Activo, bool Frenado, int? DiaDeCalentamiento,
    ResultadoComprobacion Spf, ResultadoComprobacion Dkim, ResultadoComprobacion Dmarc);

/// <summary>Lo que está frenado ahora y las cifras de los últimos <see cref="ServicioSeguridad.Dias"/> días.</summary>
public sealed record EstadoSeguridad(
    IReadOnlyList<CampanaFrenada> Campanas,
    IReadOnlyList<BuzonSeguridad> Buzones,
    IReadOnlyList<ProveedorPausado> Proveedores,
    int Enviados, double? TasaDevueltos, double? TasaBajas, double? TasaQuejas, int Inactivos)
{
    public bool HayFrenos => Campanas.Count > 0 || Proveedores.Count > 0 || Buzones.Any(b => b.Frenado);
}

/// <summary>Los datos de la página de seguridad.</summary>
public sealed class ServicioSeguridad(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan)
{
    /// <summary>Los días que cubren las cifras.</summary>
    public const int Dias = 30;

    public async Task<EstadoSeguridad> LeerAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ahora = reloj.GetUtcNow().UtcDateTime;
        var desde = ahora.AddDays(-Dias);
        var hoy = DateOnly.FromDateTime(reloj.GetLocalNow().DateTime);
        var ajustes = new Ajustes(bd);

        var campanas = await bd.Campanas.AsNoTracking().Where(c => c.PausadaPorFreno != null)
            .Select(c => new CampanaFrenada(c.Id, c.Nombre, c.MotivoPausa ?? "")).ToListAsync(ct);

        var buzones = new List<BuzonSeguridad>();
        foreach (var r in await bd.Remitentes.AsNoTracking().OrderBy(r => r.Nombre).ToListAsync(ct))
        {
            var informe = InformeRemitente.DesdeJson(await ajustes.TextoAsync(InformeRemitente.Clave(r.Id), ct));
            ResultadoComprobacion De(TipoComprobacion tipo) =>
                informe?.Resultados.FirstOrDefault(x => x.Tipo == tipo)?.Resultado ?? ResultadoComprobacion.Desconocido;
            buzones.Add(new BuzonSeguridad(r.Id, r.Nombre, r.EmailDe, r.Activo, r.PausadoPorFreno != null,
                r.DiaDeCalentamiento(hoy), De(TipoComprobacion.Spf), De(TipoComprobacion.Dkim), De(TipoComprobacion.Dmarc)));
        }

        var proveedores = await bd.ProveedoresPausados.AsNoTracking().OrderByDescending(p => p.Desde).ToListAsync(ct);

        var total = await new ConsultasResultados(bd, reloj, plan).TotalAsync(new FiltroResultados(desde), ct);
        var quejas = await bd.Contactos.CountAsync(c => c.Estado == EstadoContacto.Queja && c.Baja >= desde, ct);
        var inactivos = await bd.Contactos.CountAsync(c => c.Estado == EstadoContacto.Inactivo, ct);

        return new EstadoSeguridad(campanas, buzones, proveedores, total.Enviados, total.TasaRebote, total.TasaBaja,
            total.Enviados == 0 ? null : (double)quejas / total.Enviados, inactivos);
    }
}
