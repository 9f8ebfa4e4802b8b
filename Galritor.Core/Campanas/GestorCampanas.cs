using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Core.Seguridad;

namespace Galritor.Core.Campanas;

public sealed class GestorCampanas
{
    /// <summary>
    /// Ponderación del spam de una variante a partir de la cual se avisa, en la propia puntuación de
    /// SpamAssassin: los correos en torno a los 5 ya hablan de superar el corte, y es donde conviene
    /// mirar.
    /// </summary>
    public const decimal PuntuacionSpamAlta = 5m;

    private readonly ContextoLocal bd;
    private readonly TimeProvider reloj;
    private readonly IPlanActual plan;

    public GestorCampanas(ContextoLocal bd, TimeProvider reloj, IPlanActual plan)
    {
        this.bd = bd;
        this.reloj = reloj;
        this.plan = plan;
    }

    /// <summary>
    /// Todo lo que puede impedir que la secuencia arranque, y todo lo que conviene revisar antes de
    /// hacerlo, calculado de una vez.
    /// </summary>
    public async Task<ComprobacionArranque> ComprobarArranqueAsync(int idCampana, CancellationToken ct = default)
    {
        Campana campana = await bd.Campanas.AsNoTracking()
                                  .Include(x => x.Remitente)
                                  .Include(x => x.Horarios)
                                  .Include(x => x.Mensajes)
                                      .ThenInclude(m => m.Versiones)
                                  .FirstOrDefaultAsync(x => x.Id == idCampana, ct)
                       ?? throw new InvalidOperationException(TextosCore.Interfaz("Previsor.Aviso.NoExiste"));

        List<ProblemaArranque> problemas = [];
        List<AvisoArranque> avisos = [];

        if (campana.Archivada is not null)
            // Una campaña archivada no es una campaña detenida: es una que ya no existe para nadie y
            // que solo se guarda. De ahí no se arranca ningún envío, lo active o no su bandera.
            problemas.Add(ProblemaArranque.CampanaArchivada);

        if (campana.Remitente is null)
            problemas.Add(ProblemaArranque.SinRemitente);
        else if (!campana.Remitente.Activo || campana.Remitente.PausadoPorFreno is not null)
            problemas.Add(ProblemaArranque.RemitenteInactivo);

        List<Mensaje> activos = campana.Mensajes.Where(m => m.Activo).ToList();
        if (activos.Count == 0)
            problemas.Add(ProblemaArranque.SinMensajes);

        if (!campana.Horarios.Any(h => h.Envia))
            problemas.Add(ProblemaArranque.SinDiasDeEnvio);

        int personas = await PersonasAsync(idCampana, ct);
        if (personas == 0)
            problemas.Add(ProblemaArranque.SinPersonas);

        // El límite de campañas activas cuenta las *otras*; la que se está poniendo en marcha, aun
        // estando detenida, no suma.
        if (!campana.Activa && plan.Limites.CampanasActivas is { } limite)
        {
            int otrasActivas = await bd.Campanas.CountAsync(
                x => x.Activa && x.Id != idCampana, ct);
            if (otrasActivas >= limite)
                problemas.Add(ProblemaArranque.LimiteCampanasActivas);
        }

        if (plan.Limites.CorreosPorSecuencia is { } maximo
            && activos.Count > maximo)
        {
            avisos.Add(AvisoArranque.SecuenciaExcesiva);
        }

        if (activos.SelectMany(m => m.Versiones)
                   .Any(v => v.PuntuacionSpam >= PuntuacionSpamAlta))
        {
            avisos.Add(AvisoArranque.SpamElevado);
        }

        if (activos.Any(m => m.Versiones.Count > 0
                          && m.Versiones.All(v => v.Idioma != campana.IdiomaPorDefecto)))
        {
            // Un mensaje que solo existe en un idioma distinto del de la campaña le saldrá a todo el
            // mundo en ese otro: casi siempre es un descuido al crearla, y merece un aviso antes de
            // lanzarla.
            avisos.Add(AvisoArranque.MensajeSinIdiomaPorDefecto);
        }

        return new ComprobacionArranque(problemas, avisos, personas, activos.Count);
    }

    /// <summary>
    /// El único sitio donde una campaña deja de estar detenida. Antes de arrancar vuelve a mirarlo
    /// todo: entre comprobarlo y darle a encenderla puede haberse movido medio mundo (un remitente que
    /// entra en freno, un horario que alguien ha borrado…).
    /// </summary>
    public async Task<ComprobacionArranque> PonerEnMarchaAsync(int idCampana, CancellationToken ct = default)
    {
        ComprobacionArranque comprobacion = await ComprobarArranqueAsync(idCampana, ct);
        if (!comprobacion.PuedeArrancar)
            return comprobacion;

        await bd.Campanas.Where(c => c.Id == idCampana)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.Activa, true), ct);
        return comprobacion;
    }

    /// <summary>
    /// Parar no espera a nada: la campaña deja de elegir en el primer paso siguiente del motor, y lo
    /// que ya esté en cola se ignora al llegar a enviarse.
    /// </summary>
    public Task<int> PararAsync(int idCampana, CancellationToken ct = default) =>
        bd.Campanas.Where(c => c.Id == idCampana)
          .ExecuteUpdateAsync(s => s.SetProperty(c => c.Activa, false), ct);

    /// <summary>
    /// Archivar la detiene y la marca con la fecha de archivo, sin borrar nada de su historial;
    /// desarchivar solo quita esa marca. Parar también es necesario, pero no suficiente: una campaña
    /// se puede parar, y lo que se quiere es que ya no exista.
    /// </summary>
    public Task<int> ArchivarAsync(int idCampana, bool archivar, CancellationToken ct = default)
    {
        DateTime ahora = reloj.GetUtcNow().UtcDateTime;

        return archivar
            ? bd.Campanas.Where(c => c.Id == idCampana && c.Archivada == null)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.Activa, false)
                                          .SetProperty(c => c.Archivada, ahora), ct)
            : bd.Campanas.Where(c => c.Id == idCampana)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.Archivada, (DateTime?)null), ct);
    }

    /// <summary>
    /// Una campaña nueva a partir de otra —su remitente, su horario y sus mensajes—, detenida y sin
    /// envíos: el mismo punto de partida, con su historial en blanco.
    /// </summary>
    public async Task<int> CopiarAsync(int idCampana, CancellationToken ct = default)
    {
        Campana origen = await bd.Campanas.AsNoTracking()
                                 .Include(x => x.Horarios)
                                 .Include(x => x.Mensajes)
                                     .ThenInclude(m => m.Versiones)
                                 .FirstOrDefaultAsync(x => x.Id == idCampana, ct)
                      ?? throw new InvalidOperationException(TextosCore.Interfaz("Previsor.Aviso.NoExiste"));

        DateTime ahora = reloj.GetUtcNow().UtcDateTime;
        Campana copia = new()
        {
            Nombre = await NombreLibreAsync(
                TextosCore.Interfaz("Campanas.Copia", origen.Nombre), ct),
            IdRemitente = origen.IdRemitente,
            Activa = false,
            Prioridad = origen.Prioridad,
            TrackearAperturas = origen.TrackearAperturas,
            TrackearClics = origen.TrackearClics,
            Notas = origen.Notas,
            IdiomaPorDefecto = origen.IdiomaPorDefecto,
            AlResponder = origen.AlResponder,
            FechaCreacion = ahora,
            Horarios = [.. origen.Horarios.Select(h => new HorarioCampana
            {
                DiaSemana = h.DiaSemana, Envia = h.Envia,
                HoraInicio = h.HoraInicio, HoraFin = h.HoraFin,
            })],
            Mensajes = [.. origen.Mensajes.OrderBy(m => m.Orden).Select(m => new Mensaje
            {
                Orden = m.Orden, DiasDeIntervalo = m.DiasDeIntervalo, Activo = m.Activo,
                FechaDesde = m.FechaDesde, FechaHasta = m.FechaHasta, Variante = m.Variante,
                FechaCreacion = ahora,
                Versiones = [.. m.Versiones.Select(v => new VersionMensaje
                {
                    Idioma = v.Idioma, Asunto = v.Asunto, Preheader = v.Preheader,
                    CuerpoHtml = v.CuerpoHtml, CuerpoTexto = v.CuerpoTexto,
                    Bloques = v.Bloques,
                    PuntuacionSpam = v.PuntuacionSpam, FechaAnalisis = v.FechaAnalisis,
                })],
            })],
        };

        bd.Campanas.Add(copia);
        await bd.SaveChangesAsync(ct);
        return copia.Id;
    }

    /// <summary>
    /// Borrarla entera —campaña, mensajes, variantes y horarios con ella— junto con sus envíos,
    /// aperturas, clics e inscripciones. Si ya se envió algo, exige pasar
    /// <paramref name="aunqueHayaEnviado"/>. Entera en una transacción.
    /// </summary>
    public async Task EliminarAsync(int idCampana, bool aunqueHayaEnviado = false,
                                    CancellationToken ct = default)
    {
        int yaEnviados = await bd.Envios.CountAsync(
            e => e.IdCampana == idCampana && e.Estado == EstadoEnvio.Enviado, ct);
        if (yaEnviados > 0 && !aunqueHayaEnviado)
            throw new CampanaConEnviosException(yaEnviados);

        await using IDbContextTransaction transaccion = await bd.Database.BeginTransactionAsync(ct);

        IQueryable<long> envios = bd.Envios.Where(e => e.IdCampana == idCampana).Select(e => e.Id);

        await bd.Aperturas.Where(a => envios.Contains(a.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Clics.Where(x => envios.Contains(x.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Envios.Where(e => e.IdCampana == idCampana).ExecuteDeleteAsync(ct);
        await bd.Suscripciones.Where(s => s.IdCampana == idCampana).ExecuteDeleteAsync(ct);

        // Mensajes, variantes y horarios caen con la campaña: OnDelete(Cascade) está puesto para eso.
        await bd.Campanas.Where(c => c.Id == idCampana).ExecuteDeleteAsync(ct);

        await transaccion.CommitAsync(ct);
    }

    /// <summary>
    /// Cuántas personas le tocarían: las inscritas con efecto en ella cuyo contacto siga activo y no
    /// esté suprimido. Vale para la pantalla de arranque y para la previsión.
    /// </summary>
    public Task<int> PersonasAsync(int idCampana, CancellationToken ct = default)
    {
        IQueryable<Suscripcion> enEspera = bd.Suscripciones.Where(s =>
            s.IdCampana == idCampana &&
            s.Activa &&
            s.Contacto!.Estado == EstadoContacto.Activo &&
            !bd.Supresiones.Any(x => x.EmailNorm == s.Contacto!.EmailNorm));

        return enEspera.CountAsync(ct);
    }

    private async Task<string> NombreLibreAsync(string nombre, CancellationToken ct)
    {
        string propuesto = nombre;
        int n = 2;

        while (await bd.Campanas.AnyAsync(c => c.Nombre == propuesto, ct))
        {
            propuesto = $"{nombre} {n}";
            n++;
        }

        return propuesto;
    }
}
