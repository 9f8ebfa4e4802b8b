using Microsoft.EntityFrameworkCore;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using static Galritor.Programa.Marco.Secciones;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Antes de mandar nada se mira <b>una sola vez</b> que el envío se pueda hacer bien.
/// </summary>
/// <remarks>
/// Cada punto dice si es <b>imprescindible</b>. Los imprescindibles que no están cumplidos impiden el envío; los
/// demás salen marcados igual para que el dueño sepa que están, pero no paran el envío.
/// <para>
/// Esta clase <b>solo mira</b>. No manda nada, no llama ni a ServicioEnvio ni a la API ni al actualizador: la revisión
/// no puede tener efectos.
/// </para>
/// </remarks>
public sealed class RevisionEnvio
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly IPlanActual _plan;
    private readonly ServicioLicencia _licencia;

    public RevisionEnvio(IDbContextFactory<ContextoLocal> fabrica, IPlanActual plan, ServicioLicencia licencia)
    {
        _fabrica = fabrica;
        _plan = plan;
        _licencia = licencia;
    }

    public async Task<IReadOnlyList<PuntoRevision>> RevisarAsync(CancellationToken ct = default)
    {
        // Una sola apertura para todo: la revisión son muchas consultas.
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var todos = await bd.Remitentes.AsNoTracking().ToListAsync(ct);
        var buzones = todos.Where(r => r.Activo).ToList();

        var activas = await bd.Campanas.Where(c => c.Activa).Select(c => c.Id).ToListAsync(ct);

        var correos = await bd.Mensajes.CountAsync(m => activas.Contains(m.IdCampana) && m.Activo, ct);
        var suscriptores = await bd.Suscripciones
            .CountAsync(s => activas.Contains(s.IdCampana) && s.Activa
                          && s.Contacto.Estado == EstadoContacto.Activo, ct);

        // El plan y los excesos los decide Core.Seguridad; aquí no se vuelve a contar nada.
        var excesos = await new LimitesDelPlan(bd, _plan).ExcesosAsync(ct);

        var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct);
        var ajustes = new Galritor.Core.Ajustes(bd);

        // El informe es el de la última comprobación. Si todavía no se ha hecho ninguna el buzón cuenta como mal:
        // no se puede dar por bueno un buzón que nadie ha comprobado.
        var pruebas = await ajustes.TextoAsync("EmailPruebas", ct);
        int dominioMal = 0;
        foreach (var buzon in buzones)
        {
            var informe = InformeRemitente.DesdeJson(
                await ajustes.TextoAsync(InformeRemitente.Clave(buzon.Id), ct));
            if (informe is null || informe.General == ResultadoComprobacion.Critico) dominioMal++;
        }

        return
        [
            // ── Imprescindibles ────────────────────────────────────────────────
            new PuntoRevision(
                Requisito.Licencia, true,
                _licencia.Registrada,
                MiLicencia.Ruta),

            new PuntoRevision(
                Requisito.Quien, true,
                buzones.Count > 0,
                // Sin ninguno no hay pantalla: se va a crear el primero. Si hay alguno basta con mirar y volver.
                todos.Count == 0 ? "quien-envia/nuevo" : QuienEnvia.Ruta),

            new PuntoRevision(
                Requisito.Campana, true,
                activas.Count > 0,
                Campanas.Ruta),

            new PuntoRevision(
                Requisito.Mensajes, true,
                correos > 0,
                Campanas.Ruta,
                Cantidad: correos),

            new PuntoRevision(
                Requisito.Quienes, true,
                suscriptores > 0,
                Contactos.Ruta,
                Cantidad: suscriptores),

            // Este sí es imprescindible: si se pasa de lo que permite el plan, el envío se pausa.
            new PuntoRevision(
                Requisito.Limite, true,
                !excesos.PausaElEnvio,
                MiLicencia.Ruta),

            // ── Sin tope ───────────────────────────────────────────────────────
            new PuntoRevision(
                Requisito.Ficha, false,
                ficha?.Completa ?? false,
                "ajustes/empresa"),

            new PuntoRevision(
                Requisito.Seguridad, false,
                buzones.All(b => b.Seguridad != SeguridadConexion.Ninguna),
                QuienEnvia.Ruta,
                Cantidad: buzones.Count(b => b.Seguridad == SeguridadConexion.Ninguna)),

            new PuntoRevision(
                Requisito.BuzonBien, false,
                dominioMal == 0,
                QuienEnvia.Ruta,
                Cantidad: dominioMal),

            // La supresión sólo cuenta en el plan Pro; en el gratis no es un pendiente.
            new PuntoRevision(
                Requisito.Supresion, false,
                !_plan.EsPro || buzones.All(b => b.TieneBuzonConfigurado),
                QuienEnvia.Ruta,
                Cantidad: buzones.Count(b => !b.TieneBuzonConfigurado)),

            new PuntoRevision(
                Requisito.Pruebas, false,
                pruebas.Length > 0,
                Marco.Secciones.Ajustes.Ruta),
        ];
    }

    /// <summary>Enviar se autoriza cuando están todos los que no se pueden saltar. Lo demás avisa, pero no para.</summary>
    public static bool PuedeEnviar(IEnumerable<PuntoRevision> puntos)
        => puntos.Where(p => p.Imprescindible).All(p => p.Cumplido);
}
