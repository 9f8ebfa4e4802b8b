using System.Text.Json;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Buzones;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Rebotes;
using Galritor.Core.Reputacion;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Envios;

/// <summary>
/// El motor de envío: un bucle en segundo plano que, pasada a pasada, recoge el correo que toca, lo compone
/// y lo entrega. Se arranca y se para; no depende de la interfaz.
/// Cada pasada elige el siguiente envío entre los buzones que en ese instante pueden enviar: uno que no está
/// pausado, no ha llegado a su tope del día ni de la hora y ya ha cumplido su espaciado.
/// La consulta del siguiente envío descarta los contactos suprimidos y los proveedores pausados, y respeta
/// el horario de cada campaña y el máximo por dominio y hora.
/// </summary>
public sealed partial class MotorEnvio(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IEntregaCorreo entrega,
                               IProtectorSecretos secretos, IPlanActual plan,
                               ISincronizadorBajas? sincronizador = null, IInformeDiario? informe = null,
                               ITokensMicrosoft? tokens = null)
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica = fabrica;
    private readonly TimeProvider _reloj = reloj;
    private readonly IEntregaCorreo _entrega = entrega;
    private readonly IProtectorSecretos _secretos = secretos;
    private readonly IPlanActual _plan = plan;
    private readonly ISincronizadorBajas? _sincronizador = sincronizador;
    private readonly IInformeDiario? _informe = informe;
    private readonly ITokensMicrosoft? _tokens = tokens;

    /// <summary>
    /// Intervalo mínimo entre dos planificaciones mientras todavía quedan envíos pendientes en la cola.
    /// </summary>
    public static readonly TimeSpan EntrePlanificaciones = TimeSpan.FromMinutes(15);
    private DateTime? _ultimaPlanificacion;

    private CancellationTokenSource? _cancelacion;
    private Task? _tarea;

    public event EventHandler<EventoMotor>? Evento;
    public event EventHandler<EstadoMotor>? CambioEstado;

    public EstadoMotor Estado { get; } = new();

    /// <summary>
    /// Con qué se calcula el retardo entre envíos, del 0 al 1. Por defecto sale de <see cref="Random.Shared"/>;
    /// se puede sustituir para obtener resultados reproducibles.
    /// </summary>
    public Func<double> Aleatorio { get; set; } = Random.Shared.NextDouble;

    /// <summary>Lo que espera el bucle cuando la hora está fuera de la ventana de envío.</summary>
    public const int EsperaFueraDeHorario = 300;
    /// <summary>Con todo enviado y sin nada que planificar.</summary>
    public const int EsperaSinPendientes = 1800;
    /// <summary>Cuando ningún buzón puede enviar o el plan no permite seguir enviando.</summary>
    public const int EsperaCuposAgotados = 900;
    public const int EsperaNadaDisponible = 300;
    public const int EsperaTrasError = 60;
    public const int IntentosMaximos = 5;

    public void Arrancar()
    {
        if (Estado.Activo)
            return;
        _cancelacion = new CancellationTokenSource();
        Estado.Activo = true;
        Estado.EnviadosSesion = 0;
        Estado.ErroresSesion = 0;
        _tarea = Task.Run(() => BucleAsync(_cancelacion.Token));
        Notificar("INFO", "Motor.Activado");
    }

    public async Task DetenerAsync()
    {
        if (!Estado.Activo)
            return;
        await (_cancelacion?.CancelAsync() ?? Task.CompletedTask);
        if (_tarea is not null)
            await _tarea;
        Notificar("INFO", "Motor.Detenido");
    }

    private async Task BucleAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                ResultadoPasada resultado;
                try
                {
                    resultado = await UnaPasadaAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception falla)
                {
                    Notificar("ERROR", "Motor.FallaInesperada", falla.Message);
                    resultado = new ResultadoPasada(EsperaTrasError, MotivoEspera.Pausado, falla.Message);
                }

                Estado.Motivo = resultado.Motivo;
                Estado.Detalle = resultado.Detalle;
                Estado.ProximoEnvio = _reloj.GetUtcNow().UtcDateTime.AddSeconds(resultado.EsperaSegundos);
                CambioEstado?.Invoke(this, Estado);

                await Task.Delay(TimeSpan.FromSeconds(resultado.EsperaSegundos), _reloj, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Parada limpia.
        }
        finally
        {
            Estado.Activo = false;
            CambioEstado?.Invoke(this, Estado);
        }
    }

    /// <summary>
    /// Una pasada del motor: elige el siguiente envío entre los buzones que en este instante pueden enviar
    /// y lo envía, o explica por qué no hay nada que enviar. Pública para poder probarla sin arrancar el bucle.
    /// </summary>
    public async Task<ResultadoPasada> UnaPasadaAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        var horario = new Horario(bd, ajustes);

        var ahora = _reloj.GetUtcNow().UtcDateTime;   // T0: momento canónico del correo actual
        var local = _reloj.GetLocalNow().DateTime;    // la ventana y el día son hora local

        // El informe diario sale en segundo plano, sin retrasar la pasada.
        await LanzarInformeSiTocaAsync(ct);

        // Fuera de la ventana no se envía nada.
        var (dentro, motivo, detalle) = await horario.EnVentanaAsync(local, ct);
        if (!dentro)
            return new ResultadoPasada(EsperaFueraDeHorario, motivo, detalle);

        // Los envíos que fallaron y aún tienen intentos vuelven a la cola cuando les llega el reintento.
        await bd.Envios
            .Where(e => e.Estado == EstadoEnvio.ErrorTemporal
                     && e.Intentos < IntentosMaximos
                     && e.ProximoIntento <= ahora)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.Estado, EstadoEnvio.Pendiente), ct);

        // Sin la edición Pro, el envío se detiene mientras se superen los límites del plan.
        if (!_plan.EsPro && (await new LimitesDelPlan(bd, _plan).ExcesosAsync(ct)).PausaElEnvio)
            return new ResultadoPasada(EsperaCuposAgotados, MotivoEspera.LimitePlan);

        // Las bajas pasan a limpio en cuanto toca, y no cuando una campaña termine de enviarse.
        if (_sincronizador is not null)
            await _sincronizador.SincronizarSiTocaAsync(ct);

        var planificador = new Planificador(bd, _reloj, ajustes, _plan);
        Estado.Pendientes = await planificador.PendientesAsync(ct);

        // Una campaña activa que todavía no tiene cola se planifica aunque queden pendientes de otras,
        // como mucho una vez cada EntrePlanificaciones.
        if (Estado.Pendientes > 0 && (_ultimaPlanificacion is null || ahora - _ultimaPlanificacion.Value >= EntrePlanificaciones)
            && await HayCampanaSinColaAsync(bd, ct))
        {
            _ultimaPlanificacion = ahora;
            var metidos = await planificador.PlanificarAsync(ct: ct);
            if (metidos > 0)
            {
                Estado.Pendientes += metidos;
                Notificar("INFO", "Motor.Encolados", metidos);
            }
        }

        if (Estado.Pendientes == 0)
        {
            _ultimaPlanificacion = ahora;
            var encolados = await planificador.PlanificarAsync(ct: ct);  // reintenta al vaciarse la cola
            Estado.Pendientes = encolados;
            if (encolados == 0)
                return new ResultadoPasada(EsperaSinPendientes, MotivoEspera.SinPendientes);

            Notificar("INFO", "Motor.Encolados", encolados);
        }

        // Lo enviado por cada buzón hoy y en la última hora, de todas las campañas a una: se mira en la
        // base de datos, así que sobrevive a cerrar la app o reiniciarse la máquina.
        var hoy = DateOnly.FromDateTime(local);
        var remitentes = await bd.Remitentes.AsNoTracking().Where(r => r.Activo).ToListAsync(ct);
        var consumo = await ConsumoAsync(bd, local, ct);

        var elegibles = remitentes.Where(r => r.PausadoPorFreno is null
                                              && Consumo(consumo, r.Id).Hoy < r.LimiteDeHoy(hoy)
                                              && Consumo(consumo, r.Id).Hora < r.LimiteHorario)
                                  .Select(r => r.Id).ToList();
        if (elegibles.Count == 0)
        {
            // Ningún buzón puede enviar: si ninguno está pausado, es que todos han llegado a su tope.
            if (remitentes.Count > 0 && remitentes.All(r => r.PausadoPorFreno is null))
                return new ResultadoPasada(EsperaCuposAgotados, MotivoEspera.SinCupo);

            return new ResultadoPasada(EsperaCuposAgotados, MotivoEspera.SinDisponible);
        }

        // Entre los que pueden enviar se miran los que ya les ha llegado el turno: el espaciado es de cada buzón.
        var listos = elegibles.Where(id => SiguienteDe(id, ahora) <= ahora).ToList();
        var aunNo = elegibles.Except(listos).ToList();
        if (listos.Count == 0)
            return new ResultadoPasada(SegundosHasta(aunNo, ahora), MotivoEspera.PorCadencia);

        var general = await horario.GeneralAsync(ct);
        var maxDominio = await ajustes.EnteroAsync("MaxPorDominioHora", ct);

        // Manda el de la campaña con más prioridad y, dentro de las iguales, la que menos lleva enviado hoy.
        var envio = await SiguienteAsync(bd, listos, local, ahora, general, maxDominio, ct);
        if (envio is null)
            // Nada de los buzones listos puede salir ahora: se espera al siguiente buzón que tenga turno.
            return aunNo.Count == 0
                ? new ResultadoPasada(EsperaFueraDeHorario, MotivoEspera.SinEnvioListo)
                : new ResultadoPasada(Math.Min(EsperaFueraDeHorario, SegundosHasta(aunNo, ahora)), MotivoEspera.PorCadencia);

        var remitente = remitentes.First(r => r.Id == envio.IdRemitente);

        var resultado = await EnviarUnoAsync(bd, envio, remitente, ajustes, ct);
        if (resultado == ResultadoEntrega.Enviado) Estado.EnviadosSesion++; else Estado.ErroresSesion++;

        // El freno del proveedor, para el dominio de este destinatario.
        if (await new FrenoSeguridad(bd, _reloj).EvaluarProveedorAsync(envio.Dominio, ct) is not null)
            Notificar("ERROR", "Freno.ProveedorPausado", envio.Dominio);

        // El siguiente correo del buzón sale tras un retardo aleatorio que calcula Cadencia según su tope de hoy,
        // lo ya enviado y lo que queda de ventana. Cada buzón lleva el suyo.
        var enviadosHoy = Consumo(consumo, remitente.Id).Hoy + (resultado == ResultadoEntrega.Enviado ? 1 : 0);
        var segundosHastaElCierre = await horario.SegundosHastaElCierreAsync(local, ct);
        var esperaHasta = Cadencia.EsperaHastaElSiguiente(remitente, remitente.LimiteDeHoy(hoy), enviadosHoy, segundosHastaElCierre, Aleatorio());
        _siguientePorBuzon[remitente.Id] = ahora.AddSeconds(esperaHasta);

        return new ResultadoPasada(SegundosHasta(elegibles, ahora), MotivoEspera.PorCadencia, null, envio.Id, resultado);
    }

    /// <summary>
    /// Cuándo puede salir el siguiente correo de cada buzón. Un buzón sin entrada puede enviar ya.
    /// Se guarda sólo en memoria.
    /// </summary>
    private readonly Dictionary<int, DateTime> _siguientePorBuzon = [];

    private DateTime SiguienteDe(int idRemitente, DateTime ahora)
        => _siguientePorBuzon.TryGetValue(idRemitente, out var t) ? t : ahora;

    /// <summary>
    /// Cuántos segundos faltan para el próximo turno entre los <paramref name="buzones"/> dados, entre 1 y
    /// <see cref="EsperaCuposAgotados"/>. Sin ninguno, el instante es el de ahora.
    /// </summary>
    private int SegundosHasta(IReadOnlyCollection<int> buzones, DateTime ahora)
    {
        var primero = buzones.Count == 0 ? ahora : buzones.Min(id => SiguienteDe(id, ahora));
        return (int)Math.Clamp(Math.Ceiling((primero - ahora).TotalSeconds),
                               1, EsperaCuposAgotados);
    }

    /// <summary>
    /// El informe diario se envía en segundo plano para no retrasar la pasada.
    /// Si ya hay uno en marcha, no se lanza otro hasta que acabe.
    /// </summary>
    private Task? _informeEnCurso;

    public Task InformeEnCurso => _informeEnCurso ?? Task.CompletedTask;

    private async Task LanzarInformeSiTocaAsync(CancellationToken ct)
    {
        if (_informe is null
            || _informeEnCurso is { IsCompleted: false }
            || !await _informe.TocaAsync(ct))
            return;

        _informeEnCurso = Task.Run(async () =>
        {
            var resultado = await _informe.EnviarAsync(prueba: false, CancellationToken.None);
            Evento?.Invoke(this, new EventoMotor(resultado.Correcto ? "INFO" : "AVISO", resultado.Detalle,
                                                 _reloj.GetUtcNow().UtcDateTime));
        }, CancellationToken.None);
    }

    /// <summary>Lo enviado hoy y en la última hora por un buzón; cero si no consta nada.</summary>
    private static (int Hoy, int Hora) Consumo(Dictionary<int, (int Hoy, int Hora)> consumo, int id)
        => consumo.GetValueOrDefault(id);

    /// <summary>
    /// Lo enviado hoy y en la última hora por cada buzón, en una sola consulta agrupada por buzón.
    /// </summary>
    private async Task<Dictionary<int, (int Hoy, int Hora)>> ConsumoAsync(ContextoLocal bd, DateTime local, CancellationToken ct)
    {
        // El día es el de este equipo, no la medianoche de UTC.
        var inicioHoy = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.Date, DateTimeKind.Unspecified), _reloj.LocalTimeZone);
        var ahora = _reloj.GetUtcNow();
        var haceUnaHora = ahora.UtcDateTime.AddHours(-1);
        var desde = inicioHoy < haceUnaHora ? inicioHoy : haceUnaHora;
        var filas = await bd.Envios.AsNoTracking()
            .Where(e => e.Estado == EstadoEnvio.Enviado && e.IdRemitente != null && e.FechaEnvio >= desde)
            .GroupBy(e => e.IdRemitente!.Value)
            .Select(g => new { Id = g.Key, Hoy = g.Count(e => e.FechaEnvio >= inicioHoy), Hora = g.Count(e => e.FechaEnvio >= haceUnaHora) })
            .ToListAsync(ct);
        return filas.ToDictionary(f => f.Id, f => (f.Hoy, f.Hora));
    }

    /// <summary>
    /// Hay alguna campaña activa, sin frenar y con buzón asignado que todavía no tiene nada pendiente en la cola.
    /// </summary>
    private static Task<bool> HayCampanaSinColaAsync(ContextoLocal bd, CancellationToken ct)
        => bd.Campanas.AnyAsync(c => c.Activa && c.PausadaPorFreno == null && c.IdRemitente != null
            && !bd.Envios.Any(e => e.IdCampana == c.Id && e.Estado == EstadoEnvio.Pendiente), ct);

    /// <summary>
    /// El siguiente envío pendiente de los buzones dados que puede salir ahora, calculado en la base de datos.
    /// </summary>
    private static async Task<Envio?> SiguienteAsync(ContextoLocal bd, List<int> remitentes, DateTime local, DateTime ahora,
                                                     HorarioGeneral general, int maxDominio, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(remitentes);
        var dia = HorarioCampana.Numero(local.DayOfWeek);
        var hora = local.Hour;
        var ahoraTicks = ahora.Ticks;                 // tics del DateTime canónico (UTC, Kind=Unspecified)
        var haceUnaHora = ahora.AddHours(-1).Ticks;
        var inicioDia = (ahora - local.TimeOfDay).Ticks;   // medianoche local del día actual, en tics UTC

        return await bd.Envios.FromSqlInterpolated($@"SELECT E.* FROM Envios E
JOIN Contactos C ON C.Id = E.IdContacto
JOIN Mensajes M ON M.Id = E.IdMensaje
JOIN Campanas Ca ON Ca.Id = E.IdCampana
LEFT JOIN (SELECT IdCampana, COUNT(*) AS N FROM Envios
            WHERE Estado = 1 AND FechaEnvio >= {inicioDia} GROUP BY IdCampana) Hoy ON Hoy.IdCampana = E.IdCampana
WHERE E.Estado = 0
  AND E.IdRemitente IN (SELECT value FROM json_each({json}))
  AND C.Estado = 0
  AND Ca.Activa = 1 AND Ca.PausadaPorFreno IS NULL
  AND M.Activo = 1 AND (M.FechaHasta IS NULL OR M.FechaHasta >= {ahoraTicks})
  AND EXISTS (SELECT 1 FROM HorariosCampana H
              WHERE H.IdCampana = Ca.Id AND H.DiaSemana = {dia} AND H.Envia = 1
                AND {hora} >= IFNULL(H.HoraInicio, {general.Inicio})
                AND {hora} < IFNULL(H.HoraFin, {general.Fin}))
  AND NOT EXISTS (SELECT 1 FROM Supresiones S WHERE S.EmailNorm = C.EmailNorm)
  AND NOT EXISTS (SELECT 1 FROM ProveedoresPausados P WHERE P.Dominio = E.Dominio)
  AND (SELECT COUNT(*) FROM Envios E2
        WHERE E2.Dominio = E.Dominio AND E2.Estado = 1 AND E2.FechaEnvio >= {haceUnaHora}) < {maxDominio}
ORDER BY Ca.Prioridad DESC, IFNULL(Hoy.N, 0), E.FechaCreacion, E.Id
LIMIT 1")
            .AsNoTracking().FirstOrDefaultAsync(ct);
    }

    /// <returns>Cómo acabó la entrega de este envío.</returns>
    private async Task<ResultadoEntrega> EnviarUnoAsync(ContextoLocal bd, Envio envio, Remitente remitente,
                                                        Ajustes ajustes, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow();
        try
        {
            var compuesto = await ComponerAsync(bd, envio, remitente, ajustes, ahora, ct);
            await _entrega.EnviarAsync(remitente,
                                       await CredencialesBuzon.SmtpAsync(remitente, _secretos, _tokens, ct),
                                       compuesto.Mensaje, ct);

            var fecha = _reloj.GetUtcNow().UtcDateTime;
            await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ExecuteUpdateAsync(bd.Envios.Where(e => e.Id == envio.Id), s => s
                .SetProperty(e => e.Estado, EstadoEnvio.Enviado)
                .SetProperty(e => e.FechaEnvio, fecha)
                .SetProperty(e => e.MessageId, compuesto.MessageId)
                .SetProperty(e => e.Asunto, compuesto.AsuntoFinal)
                .SetProperty(e => e.Intentos, e => e.Intentos + 1)
                .SetProperty(e => e.UltimoError, (string?)null), ct);

            await bd.Contactos.Where(c => c.Id == envio.IdContacto)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.TotalEnvios, c => c.TotalEnvios + 1), ct);

            return ResultadoEntrega.Enviado;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SesionMicrosoftCaducadaException ex)
        {
            // Sin una sesión válida el buzón no puede enviar: queda pausado hasta que se vuelva a iniciar sesión.
            await bd.Remitentes.Where(r => r.Id == remitente.Id).ExecuteUpdateAsync(s => s
                .SetProperty(r => r.PausadoPorFreno, ahora.UtcDateTime)
                .SetProperty(r => r.MotivoPausa, "sesion-microsoft"), ct);
            NotificarDe(envio.Email, "AVISO", "Motor.RechazoTemporal", ex.Message);
            return ResultadoEntrega.Temporal;
        }
        catch (SmtpCommandException ex)
        {
            return await TratarRechazoAsync(bd, envio, remitente, ex, ct);
        }
        catch (Exception ex)
        {
            await MarcarErrorAsync(bd, envio, permanente: false, ex.Message, ct);
            NotificarDe(envio.Email, "AVISO", "Motor.RechazoTemporal", ex.Message);
            return ResultadoEntrega.Temporal;
        }
    }

    /// <summary>Compone el correo de este envío con la versión del idioma del contacto, la de la campaña si no existe, o la primera.</summary>
    private async Task<CorreoCompuesto> ComponerAsync(ContextoLocal bd, Envio envio, Remitente remitente,
                                                      Ajustes ajustes, DateTimeOffset ahora, CancellationToken ct)
    {
        var contacto = await bd.Contactos.AsNoTracking().FirstAsync(c => c.Id == envio.IdContacto, ct);
        var campana = await bd.Campanas.AsNoTracking().FirstAsync(c => c.Id == envio.IdCampana, ct);
        var versiones = await bd.VersionesMensaje.AsNoTracking().Where(v => v.IdMensaje == envio.IdMensaje).ToListAsync(ct);
        var version = versiones.FirstOrDefault(v => v.Idioma == envio.Idioma)
                      ?? versiones.FirstOrDefault(v => v.Idioma == campana.IdiomaPorDefecto)
                      ?? versiones.FirstOrDefault()
                      ?? throw new InvalidOperationException(TextosCore.Interfaz("Motor.SinVersion"));

        var peticion = new PeticionCorreo(DatosDe(contacto), version.Idioma, version.Asunto, version.CuerpoHtml)
        {
            Preheader = version.Preheader,
            CuerpoTexto = version.CuerpoTexto,
            NombreCampana = campana.Nombre,
            Token = envio.Token,
            IdMensaje = envio.IdMensaje,
            TrackearAperturas = campana.TrackearAperturas,
            TrackearClics = campana.TrackearClics,
            // El pie sale siempre sin la edición Pro; con ella, salvo que la ficha de empresa lo oculte.
            PieGalritor = !_plan.EsPro
                || !await bd.FichaEmpresa.AsNoTracking().Select(f => f.OcultarPieGalritor).FirstOrDefaultAsync(ct)
        };
        return CompositorMensaje.Componer(peticion, remitente, await ajustes.SeguimientoAsync(_secretos, ct), ahora);
    }

    /// <summary>Qué datos del contacto entran en su personalización, aparte del correo: los mismos que admite el editor.</summary>
    public static DatosDestinatario DatosDe(Contacto c) => new(c.Email)
    {
        Nombre = c.Nombre, Apellidos = c.Apellidos, Empresa = c.Empresa, Cargo = c.Cargo, Telefono = c.Telefono,
        Ciudad = c.Ciudad, Pais = c.Pais, Web = c.Web, Personalizados = c.Personalizados
    };

    /// <summary>
    /// Clasifica un rechazo SMTP y decide: reintentar más tarde, contar un rebote blando, registrar un rechazo
    /// del servidor o marcar la dirección como incorrecta.
    /// </summary>
    private async Task<ResultadoEntrega> TratarRechazoAsync(ContextoLocal bd, Envio envio, Remitente remitente,
                                                            SmtpCommandException ex, CancellationToken ct)
    {
        var codigo = (int)ex.StatusCode;
        var respuesta = $"SMTP {codigo}: {ex.Message}";
        var mejorado = CodigoMejorado().Match(ex.Message).Value;

        // Un rechazo 4xx es temporal: el envío se reintenta más tarde.
        if (codigo < 500)
        {
            await MarcarErrorAsync(bd, envio, permanente: false, respuesta, ct);
            NotificarDe(envio.Email, "AVISO", "Motor.RechazoTemporal", respuesta);
            return ResultadoEntrega.Temporal;
        }

        // Sólo el rechazo del destinatario dice algo de la dirección; cualquier otro se toma como rechazo del servidor.
        var tipo = ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted
            ? InterpretadorRebotes.Clasificar(mejorado, ex.Message, "")
            : TipoRebote.RechazoDelServidor;
        if (tipo == TipoRebote.BuzonLleno)
        {
            await MarcarErrorAsync(bd, envio, permanente: true, respuesta, ct);
            await new GestorContactos(bd, _reloj, _plan).RegistrarReboteBlandoAsync(envio.Email, respuesta,
                await new Ajustes(bd).EnteroAsync("UmbralRebotesBlandos", ct), ct);
            NotificarDe(envio.Email, "AVISO", "Motor.RechazoDefinitivo", respuesta);
            return ResultadoEntrega.Definitivo;
        }

        if (tipo == TipoRebote.RechazoDelServidor)
        {
            await MarcarErrorAsync(bd, envio, permanente: false, respuesta, ct);
            bd.Registro.Add(new RegistroEvento { Fecha = _reloj.GetUtcNow().UtcDateTime, Nivel = "AVISO",
                Origen = "RechazoPolitica",
                Texto = Recortar($"{remitente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{respuesta}", 2000),
                IdEnvio = envio.Id });
            await bd.SaveChangesAsync(ct);
            NotificarDe(envio.Email, "AVISO", "Motor.RechazoTemporal", respuesta);

            if (await new FrenoSeguridad(bd, _reloj).EvaluarRechazoAlBuzonAsync(remitente.Id, respuesta, ct) is not null)
                Notificar("ERROR", "Freno.BuzonPausado", remitente.Nombre);

            return ResultadoEntrega.Temporal;
        }

        await MarcarErrorAsync(bd, envio, permanente: true, respuesta, ct);
        await new GestorContactos(bd, _reloj, _plan).MarcarEmailIncorrectoAsync(envio.Email, respuesta, envio.Id,
            EstadoContacto.RebotadoDuro, ct);
        NotificarDe(envio.Email, "ERROR", "Motor.RechazoDefinitivo", respuesta);

        if (await new FrenoSeguridad(bd, _reloj).EvaluarCampanaAsync(envio.IdCampana, ct) is not null)
            Notificar("ERROR", "Freno.CampanaPausada", envio.IdCampana);

        return ResultadoEntrega.Rebote;
    }

    private async Task MarcarErrorAsync(ContextoLocal bd, Envio envio, bool permanente, string error, CancellationToken ct)
    {
        error = Recortar(error, 1000);
        var intentos = envio.Intentos + 1;
        var estado = permanente || intentos >= IntentosMaximos ? EstadoEnvio.ErrorPermanente : EstadoEnvio.ErrorTemporal;
        var proximo = _reloj.GetUtcNow().UtcDateTime.AddMinutes(30 * intentos);

        await bd.Envios.Where(e => e.Id == envio.Id).ExecuteUpdateAsync(s => s
            .SetProperty(e => e.Estado, estado)
            .SetProperty(e => e.Intentos, intentos)
            .SetProperty(e => e.ProximoIntento, proximo)
            .SetProperty(e => e.UltimoError, error), ct);
    }

    private async Task<bool> OcultarPieAsync(CancellationToken ct)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await bd.FichaEmpresa.AsNoTracking().Select(f => f.OcultarPieGalritor).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Envía una versión del mensaje como prueba a <paramref name="destino"/>, sin seguimiento y con el asunto marcado como prueba.
    /// </summary>
    public async Task<(bool Enviado, string? Error, CorreoCompuesto? Correo)> EnviarPruebaAsync(VersionMensaje version,
        string nombreCampana, Remitente remitente, string destino, CancellationToken ct = default)
    {
        var datos = new DatosDestinatario(destino) { Nombre = TextosCore.En(version.Idioma, "Ejemplo.Nombre") };
        var peticion = new PeticionCorreo(datos, version.Idioma,
                                          TextosCore.En(version.Idioma, "Prueba.Prefijo") + " " + version.Asunto,
                                          version.CuerpoHtml)
        {
            Preheader = version.Preheader,
            CuerpoTexto = version.CuerpoTexto,
            NombreCampana = nombreCampana,
            Token = "",
            TrackearAperturas = false,
            TrackearClics = false,
            PieGalritor = !_plan.EsPro || !await OcultarPieAsync(ct)
        };

        try
        {
            var compuesto = CompositorMensaje.Componer(peticion, remitente, new OpcionesSeguimiento(), _reloj.GetUtcNow());
            await _entrega.EnviarAsync(remitente,
                                       await CredencialesBuzon.SmtpAsync(remitente, _secretos, _tokens, ct),
                                       compuesto.Mensaje, ct);
            return (true, null, compuesto);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message, null);
        }
    }

    public async Task<PruebaConexion> ProbarConexionAsync(Remitente remitente, CancellationToken ct = default)
    {
        try
        {
            return await _entrega.ProbarAsync(remitente,
                                              await CredencialesBuzon.SmtpAsync(remitente, _secretos, _tokens, ct), ct);
        }
        catch (SesionMicrosoftCaducadaException ex)
        {
            return new PruebaConexion(false, false, false, ex.Message, FalloConexion.SesionMicrosoft);
        }
    }

    private void Notificar(string nivel, string clave, params object[] args)
        => Evento?.Invoke(this, new EventoMotor(nivel,
            TextosCore.Interfaz(clave, args), _reloj.GetUtcNow().UtcDateTime));

    private void NotificarDe(string email, string nivel, string clave, params object[] resto)
        => Evento?.Invoke(this, new EventoMotor(nivel,
            TextosCore.Interfaz(clave, [email, .. resto]), _reloj.GetUtcNow().UtcDateTime, email));

    private static string Recortar(string s, int n) => s.Length <= n ? s : s[..n];


    [System.Text.RegularExpressions.GeneratedRegex(@"\b[245]\.\d{1,3}\.\d{1,3}\b")]
    private static partial System.Text.RegularExpressions.Regex CodigoMejorado();
}
