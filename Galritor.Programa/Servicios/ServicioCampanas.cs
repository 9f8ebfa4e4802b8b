using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Campanas;
using Galritor.Core.Contactos;
using Galritor.Core.Envios;
using Galritor.Core.Plantillas;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Lo que la página de campañas necesita: la lista con sus contadores, la ficha, los ajustes,
/// la pauta de correos (el orden de los mensajes se guarda en texto, con dos dígitos) y los destinatarios.
/// </summary>
public sealed class ServicioCampanas
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;
    private readonly IPlanActual _plan;

    public ServicioCampanas(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan)
    {
        _fabrica = fabrica;
        _reloj = reloj;
        _plan = plan;
    }

    public static EstadoCampana EstadoDe(Campana c) =>
        c.Archivada is not null ? EstadoCampana.Archivada
        : c.PausadaPorFreno is not null ? EstadoCampana.PausadaPorFreno
        : c.Activa ? EstadoCampana.EnMarcha
        : EstadoCampana.Parada;

    /// <summary>¿Esta campaña tiene al motor detrás? Sólo si está en marcha o pausada por los frenos.</summary>
    public static bool Envia(EstadoCampana e) => e is EstadoCampana.EnMarcha or EstadoCampana.PausadaPorFreno;

    /// <summary>
    /// Las campañas con sus recuentos: correos, personas, envíos en cola y las métricas
    /// de la tabla de resultados. Las archivadas y las paradas van al final.
    /// </summary>
    public async Task<List<ResumenCampana>> ListarAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var campanas = await bd.Campanas.AsNoTracking()
            .Include(c => c.Remitente)
            .Include(c => c.Mensajes)
            .ToListAsync(ct);

        var resultados = await new ConsultasResultados(bd, _reloj, _plan)
            .PorCampanaAsync(new FiltroResultados(null, null, null), ct);
        var porCampana = resultados.ToDictionary(f => f.IdCampana, f => f.Metricas);

        var enCola = await bd.Envios.Where(e => e.Estado == EstadoEnvio.Pendiente)
            .GroupBy(e => e.IdCampana)
            .Select(g => new { Campana = g.Key, Total = g.Count() })
            .ToDictionaryAsync(x => x.Campana, x => x.Total, ct);

        var gestor = new GestorCampanas(bd, _reloj, _plan);
        var resumenes = new List<ResumenCampana>();
        foreach (var c in campanas)
        {
            resumenes.Add(new ResumenCampana(
                c.Id, c.Nombre, EstadoDe(c),
                c.Remitente?.NombreDe,
                c.Mensajes.Count,
                c.Mensajes.Count(m => m.Activo),
                await gestor.PersonasAsync(c.Id, ct),
                enCola.GetValueOrDefault(c.Id),
                porCampana.GetValueOrDefault(c.Id, Metricas.Cero)));
        }

        return [.. resumenes.OrderBy(c => c.Estado == EstadoCampana.Archivada)
                         .ThenBy(c => c.Estado == EstadoCampana.Parada)
                         .ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>La ficha completa de una campaña, con su resultado global y el de cada correo.</summary>
    public async Task<FichaCampana?> LeerAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var campana = await bd.Campanas.AsNoTracking()
            .Include(x => x.Remitente)
            .Include(x => x.Horarios)
            .Include(x => x.Mensajes).ThenInclude(m => m.Versiones)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (campana is null)
            return null;

        var consultas = new ConsultasResultados(bd, _reloj, _plan);
        var filtro = new FiltroResultados(null, null, id);

        var porMensaje = (await consultas.PorMensajeAsync(filtro, ct))
            .ToDictionary(f => f.IdMensaje, f => f.Metricas);

        var cola = await bd.Envios
            .Where(e => e.IdCampana == id && e.Estado == EstadoEnvio.Pendiente)
            .GroupBy(e => e.IdMensaje)
            .Select(g => new { Mensaje = g.Key, Total = g.Count() })
            .ToDictionaryAsync(x => x.Mensaje, x => x.Total, ct);

        // El orden real del motor: primero el correo, y dentro de la pauta, la variante.
        var mensajes = campana.Mensajes.OrderBy(m => m.Orden, StringComparer.Ordinal)
                                       .ThenBy(m => m.Variante, StringComparer.Ordinal)
                                       .Select(m => Resumir(m, campana, cola, porMensaje))
                                       .ToList();

        var sacados = await bd.Suscripciones.CountAsync(s => s.IdCampana == id && !s.Activa, ct);

        var estado = EstadoDe(campana);
        var personas = await new GestorCampanas(bd, _reloj, _plan).PersonasAsync(id, ct);

        var enCola = cola.Values.Sum();
        var total = await consultas.TotalAsync(filtro, ct);

        return new FichaCampana(campana, estado, personas, enCola, sacados, total, mensajes);
    }

    /// <summary>
    /// Un correo de la pauta: el asunto sale de la versión del idioma por defecto (o de la primera),
    /// los idiomas van con el de por defecto delante y la puntuación de spam es la peor de sus versiones.
    /// </summary>
    private static ResumenCorreo Resumir(Mensaje m, Campana campana,
        Dictionary<int, int> cola, Dictionary<int, Metricas> porMensaje)
    {
        var version = m.Versiones.FirstOrDefault(v => v.Idioma == campana.IdiomaPorDefecto)
                      ?? m.Versiones.FirstOrDefault();

        return new ResumenCorreo(
            m.Id, m.Orden, m.Variante, m.DiasDeIntervalo, m.Activo,
            version?.Asunto,
            [.. m.Versiones.Select(v => v.Idioma)
                           .OrderBy(i => i == campana.IdiomaPorDefecto ? 0 : 1)
                           .ThenBy(i => i, StringComparer.Ordinal)],
            m.Versiones.Max(v => v.PuntuacionSpam),
            cola.GetValueOrDefault(m.Id),
            porMensaje.GetValueOrDefault(m.Id, Metricas.Cero));
    }

    /// <summary>La previsión de envíos de la campaña. Sólo con el plan Pro; sin él, nada.</summary>
    public async Task<Prevision?> PrevisionAsync(int id, CancellationToken ct = default)
    {
        if (!_plan.EsPro)
            return null;

        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await new Previsor(bd, _reloj, _plan).CalcularAsync(id, ct);
    }

    #region Alta y ajustes

    /// <summary>
    /// Crea la campaña parada, con sus correos en el orden del origen.
    /// </summary>
    public async Task<int> CrearAsync(
        string nombre, int? idRemitente, string idioma,
        OrigenCampana origen, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        nombre = nombre.Trim();
        // El nombre va en la URL: dos campañas con el mismo no se pueden distinguir.
        if (await bd.Campanas.AnyAsync(c => c.Nombre == nombre, ct))
            throw new NombreCampanaRepetidoException();

        var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FichaEmpresa();
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        var campana = new Campana
        {
            Nombre = nombre,
            IdRemitente = idRemitente,
            Activa = false,
            IdiomaPorDefecto = idioma,
            FechaCreacion = ahora,
            Horarios = HorarioCampana.Semana(0),
        };

        // Los pasos salen de una secuencia de la galería, de un diseño de la galería,
        // de una plantilla propia o, si no hay ninguno, de una carta en blanco.
        var pasos = new List<(int Dias, string Asunto, string Preheader, ContenidoCorreo Contenido, string Html)>();
        if (Galeria.Secuencia(origen.Secuencia) is { } secuencia)
            pasos.AddRange(secuencia.Pasos.Select(p => (p.DiasDeEspera, p.Correo.Asunto(idioma),
                p.Correo.Preheader(idioma), p.Correo.Contenido(idioma, ficha.Web), "")));
        else if (Galeria.Plantilla(origen.Plantilla) is { } plantilla)
            pasos.Add((3, plantilla.Correo.Asunto(idioma), plantilla.Correo.Preheader(idioma),
                plantilla.Correo.Contenido(idioma, ficha.Web), ""));
        else
        {
            var propia = origen.Propia;
            var plantillaPropia = propia is null ? null
                : await bd.Plantillas.AsNoTracking().FirstOrDefaultAsync(x => x.Id == propia.Value, ct);
            if (plantillaPropia is not null)
            {
                campana.IdiomaPorDefecto = plantillaPropia.Idioma;
                pasos.Add((3, plantillaPropia.Asunto ?? plantillaPropia.Nombre, plantillaPropia.Preheader,
                    ContenidoCorreo.DesdeJson(plantillaPropia.Bloques), plantillaPropia.Html));
            }
            else
            {
                var cartaVacia = ContenidoCorreo.DeTexto(TextosCore.En(idioma, "Galeria.carta.Texto"), "carta");
                pasos.Add((3, "", null, cartaVacia, ""));
            }
        }

        for (var i = 0; i < pasos.Count; i++)
        {
            var (dias, asunto, preheader, contenido, html) = pasos[i];
            campana.Mensajes.Add(new Mensaje
            {
                Orden = Orden(i + 1),
                DiasDeIntervalo = dias,
                Activo = false,
                FechaCreacion = ahora,
                Versiones = [new VersionMensaje
                {
                    Idioma = campana.IdiomaPorDefecto,
                    Asunto = asunto,
                    Preheader = preheader,
                    Bloques = contenido?.ComoJson(),
                    CuerpoHtml = contenido is null ? html : DisenosCorreo.Componer(contenido, campana.IdiomaPorDefecto, ficha, asunto),
                }],
            });
        }

        bd.Campanas.Add(campana);
        await bd.SaveChangesAsync(ct);
        return campana.Id;
    }

    /// <summary>Dos dígitos, para que el orden se compare bien aunque lo ordene la base de datos.</summary>
    public static string Orden(int n) => n.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>El nombre propuesto, con un número detrás mientras el anterior siga cogido.</summary>
    public async Task<string> NombreLibreAsync(string nombre, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var propuesto = nombre.Trim();
        for (var n = 2; await bd.Campanas.AnyAsync(c => c.Nombre == propuesto, ct); n++)
            propuesto = $"{nombre.Trim()} {n}";
        return propuesto;
    }

    /// <summary>
    /// Guarda la pestaña de ajustes y el calendario. Los días que aún no tienen fila
    /// en el calendario se crean aquí.
    /// </summary>
    public async Task GuardarAjustesAsync(Campana datos, IReadOnlyList<HorarioCampana> horario,
        CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var nombre = datos.Nombre.Trim();
        if (await bd.Campanas.AnyAsync(c => c.Nombre == nombre && c.Id != datos.Id, ct))
            throw new NombreCampanaRepetidoException();

        var campana = await bd.Campanas.Include(x => x.Horarios).FirstAsync(x => x.Id == datos.Id, ct);
        campana.Nombre = nombre;
        campana.IdRemitente = datos.IdRemitente;
        campana.Prioridad = Math.Clamp(datos.Prioridad, 1, 10);
        campana.TrackearAperturas = datos.TrackearAperturas;
        campana.TrackearClics = datos.TrackearClics;
        campana.IdiomaPorDefecto = datos.IdiomaPorDefecto;
        campana.AlResponder = datos.AlResponder;
        campana.Notas = string.IsNullOrWhiteSpace(datos.Notas) ? null : datos.Notas.Trim();

        foreach (var h in horario)
        {
            var fila = campana.Horarios.FirstOrDefault(x => x.DiaSemana == h.DiaSemana);
            if (fila is null)
                campana.Horarios.Add(fila = new HorarioCampana { DiaSemana = h.DiaSemana });
            fila.Envia = h.Envia;
            fila.HoraInicio = h.UsaHorarioGeneral ? null : h.HoraInicio;
            fila.HoraFin = h.UsaHorarioGeneral ? null : h.HoraFin;
        }

        await bd.SaveChangesAsync(ct);
    }

    /// <summary>El horario general de la instalación.</summary>
    public async Task<(int Desde, int Hasta)> HorarioGeneralAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        var desde = await ajustes.EnteroAsync("HoraInicioEnvios", ct);
        var hasta = await ajustes.EnteroAsync("HoraFinEnvios", ct);
        return (desde, hasta);
    }

    /// <summary>Los remitentes, los activos primero: el desplegable de la pestaña de ajustes.</summary>
    public async Task<List<Remitente>> BuzonesAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await bd.Remitentes.AsNoTracking()
            .OrderByDescending(r => r.Activo).ThenBy(r => r.Nombre).ToListAsync(ct);
    }

    #endregion

    #region Estado del envío

    /// <summary>Lo que bloquea que una campaña arranque. Nada si no hay ningún motivo.</summary>
    public async Task<ComprobacionArranque> ComprobarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await new GestorCampanas(bd, _reloj, _plan).ComprobarArranqueAsync(id, ct);
    }

    /// <summary>
    /// Pone la campaña en marcha. Si algo lo impide, no se pone y vuelve el motivo.
    /// </summary>
    public async Task<ComprobacionArranque> PonerEnMarchaAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await new GestorCampanas(bd, _reloj, _plan).PonerEnMarchaAsync(id, ct);
    }

    public async Task PararAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await new GestorCampanas(bd, _reloj, _plan).PararAsync(id, ct);
    }

    /// <summary>
    /// Quita el freno y su motivo: la campaña vuelve a estar en marcha o parada, según estaba.
    /// </summary>
    public async Task ReanudarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await bd.Campanas.Where(c => c.Id == id).ExecuteUpdateAsync(s => s
            .SetProperty(c => c.PausadaPorFreno, (DateTime?)null)
            .SetProperty(c => c.MotivoPausa, (string?)null), ct);
    }

    public async Task ArchivarAsync(int id, bool archivar, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await new GestorCampanas(bd, _reloj, _plan).ArchivarAsync(id, archivar, ct);
    }

    /// <summary>Una copia de la campaña; devuelve el id de la nueva.</summary>
    public async Task<int> CopiarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        return await new GestorCampanas(bd, _reloj, _plan).CopiarAsync(id, ct);
    }

    /// <summary>Borra la campaña.</summary>
    public async Task EliminarAsync(int id, bool aunqueHayaEnviado, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await new GestorCampanas(bd, _reloj, _plan).EliminarAsync(id, aunqueHayaEnviado, ct);
    }

    #endregion

    #region Pauta y versiones

    public async Task<int> NuevoMensajeAsync(int idCampana, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var campana = await bd.Campanas.Include(x => x.Mensajes).FirstAsync(x => x.Id == idCampana, ct);
        var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FichaEmpresa();
        var cartaVacia = ContenidoCorreo.DeTexto(TextosCore.En(campana.IdiomaPorDefecto, "Galeria.seguimiento.Texto"), "carta");

        var msg = new Mensaje
        {
            Orden = Orden(campana.Mensajes.Count + 1),
            DiasDeIntervalo = 3,
            Activo = false,
            FechaCreacion = _reloj.GetUtcNow().UtcDateTime,
            Versiones = [new VersionMensaje
            {
                Idioma = campana.IdiomaPorDefecto, Asunto = "",
                Bloques = cartaVacia.ComoJson(), CuerpoHtml = DisenosCorreo.Componer(cartaVacia, campana.IdiomaPorDefecto, ficha, ""),
            }],
        };
        campana.Mensajes.Add(msg);

        await bd.SaveChangesAsync(ct);
        return msg.Id;
    }

    /// <summary>
    /// Añade varios correos de una vez y en orden; el que no trae espaciado va a tres días.
    /// El espaciado se puede cambiar después en cada uno.
    /// </summary>
    public async Task<int> AnadirCorreosAsync(
        int idCampana, string idioma, IReadOnlyList<CorreoIa> correos, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var campana = await bd.Campanas.Include(x => x.Mensajes).FirstAsync(x => x.Id == idCampana, ct);
        var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FichaEmpresa();
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        var orden = campana.Mensajes.Count;
        foreach (var correo in correos)
        {
            var contenido = ContenidoCorreo.DeTexto(correo.Cuerpo, "carta");
            campana.Mensajes.Add(new Mensaje
            {
                Orden = Orden(++orden),
                DiasDeIntervalo = correo.Dias ?? 3,
                Activo = false,
                FechaCreacion = ahora,
                Versiones = [new VersionMensaje
                {
                    Idioma = idioma, Asunto = correo.Asunto, Preheader = correo.Preheader,
                    Bloques = contenido.ComoJson(), CuerpoHtml = DisenosCorreo.Componer(contenido, idioma, ficha, correo.Asunto),
                }],
            });
        }

        await bd.SaveChangesAsync(ct);
        return correos.Count;
    }

    /// <summary>
    /// Duplica un correo con todas sus versiones y sus fechas.
    /// Se crea desactivada y al final del orden.
    /// </summary>
    public async Task<int> CopiarMensajeAsync(int idMensaje, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var m = await bd.Mensajes.AsNoTracking().Include(x => x.Versiones)
            .FirstAsync(x => x.Id == idMensaje, ct);

        var total = await bd.Mensajes.CountAsync(x => x.IdCampana == m.IdCampana, ct);

        var copia = new Mensaje
        {
            IdCampana = m.IdCampana,
            Orden = Orden(total + 1),
            DiasDeIntervalo = m.DiasDeIntervalo,
            Activo = false,
            Variante = m.Variante,
            FechaDesde = m.FechaDesde,
            FechaHasta = m.FechaHasta,
            FechaCreacion = _reloj.GetUtcNow().UtcDateTime,
            Versiones = m.Versiones.Select(v => new VersionMensaje
            {
                Idioma = v.Idioma, Asunto = v.Asunto, Preheader = v.Preheader,
                CuerpoHtml = v.CuerpoHtml, CuerpoTexto = v.CuerpoTexto, Bloques = v.Bloques,
                PuntuacionSpam = v.PuntuacionSpam, FechaAnalisis = v.FechaAnalisis,
            }).ToList(),
        };
        bd.Mensajes.Add(copia);

        await bd.SaveChangesAsync(ct);
        return copia.Id;
    }

    /// <summary>
    /// Borra un correo de la pauta. Si ya se envió, lanza
    /// <see cref="MensajeConEnviosException"/>: lo que sigue es mirar a dónde se envió y
    /// repetir con <paramref name="aunqueHayaEnviado"/>, no forzar el borrado. Sus envíos,
    /// con sus aperturas y clics, se borran con él.
    /// </summary>
    public async Task EliminarMensajeAsync(int idMensaje, bool aunqueHayaEnviado, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var enviados = await bd.Envios.CountAsync(e => e.IdMensaje == idMensaje && e.Estado == EstadoEnvio.Enviado, ct);
        if (enviados > 0 && !aunqueHayaEnviado)
            throw new MensajeConEnviosException(enviados);

        var idCampana = await bd.Mensajes.Where(m => m.Id == idMensaje).Select(m => m.IdCampana).FirstAsync(ct);

        await using var tx = await bd.Database.BeginTransactionAsync(ct);

        var envios = bd.Envios.Where(e => e.IdMensaje == idMensaje).Select(e => e.Id);
        await bd.Aperturas.Where(a => envios.Contains(a.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Clics.Where(x => envios.Contains(x.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Envios.Where(e => e.IdMensaje == idMensaje).ExecuteDeleteAsync(ct);
        await bd.Mensajes.Where(m => m.Id == idMensaje).ExecuteDeleteAsync(ct);

        await Renumerar(bd, idCampana, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Reubica un correo dentro de la pauta con subir y bajar (↑/↓): cambio también su posición
    /// y el número de orden (el 01, 02…); así me aseguro de que quede exactamente como lo veo.
    /// </summary>
    public async Task MoverMensajeAsync(int idMensaje, int sentido, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);

        var m = await bd.Mensajes.FirstAsync(x => x.Id == idMensaje, ct);
        var mensajes = await bd.Mensajes.Where(x => x.IdCampana == m.IdCampana)
            .OrderBy(x => x.Orden).ThenBy(x => x.Variante).ToListAsync(ct);

        var ordenes = mensajes.Select(x => x.Orden).Distinct().ToList();
        var origen = ordenes.IndexOf(m.Orden);
        var destino = origen + Math.Sign(sentido);
        if (destino < 0 || destino >= ordenes.Count)
            return;

        (ordenes[origen], ordenes[destino]) = (ordenes[destino], ordenes[origen]);
        foreach (var x in mensajes)
            x.Orden = Orden(ordenes.IndexOf(x.Orden) + 1);

        await bd.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Activa o desactiva un correo por su cuenta. Desactivado no se borra.
    /// </summary>
    public async Task ActivarMensajeAsync(int idMensaje, bool activo, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        await bd.Mensajes.Where(m => m.Id == idMensaje).ExecuteUpdateAsync(
            s => s.SetProperty(m => m.Activo, activo), ct);
    }

    private static async Task Renumerar(ContextoLocal bd, int idCampana, CancellationToken ct)
    {
        var mensajes = await bd.Mensajes.Where(m => m.IdCampana == idCampana)
            .OrderBy(m => m.Orden).ThenBy(m => m.Variante).ToListAsync(ct);
        var ordenes = mensajes.Select(m => m.Orden).Distinct().ToList();
        foreach (var m in mensajes)
            m.Orden = Orden(ordenes.IndexOf(m.Orden) + 1);
        await bd.SaveChangesAsync(ct);
    }

    #endregion

    #region Destinatarios

    /// <summary>
    /// Apunta a la campaña los contactos activos de una lista, de un segmento o de una etiqueta.
    /// Sin ninguna de las tres, todos los contactos activos.
    /// </summary>
    public async Task<int> ApuntarAsync(int idCampana, int? idLista, int? idSegmento, int? idEtiqueta,
        CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var gestor = new Galritor.Core.Contactos.GestorContactos(bd, _reloj, _plan);

        if (idLista is { } lista)
            return await gestor.SuscribirListaAsync(lista, idCampana, ct);

        IQueryable<Contacto> contactos;
        if (idSegmento is { } idS)
        {
            var segmentos = new Galritor.Core.Contactos.Segmentos(bd, _reloj);
            var definicion = await bd.Segmentos.Where(x => x.Id == idS).Select(x => x.Definicion).FirstAsync(ct);
            contactos = segmentos.Contactos(DefinicionSegmento.DesdeJson(definicion));
        }
        else
        {
            contactos = bd.Contactos.Where(c => idEtiqueta == null || bd.ContactosEtiquetas
                .Any(e => e.IdContacto == c.Id && e.IdEtiqueta == idEtiqueta));
        }

        var ids = await contactos.Where(c => c.Estado == EstadoContacto.Activo).Select(c => c.Id).ToListAsync(ct);
        return await gestor.SuscribirAsync(idCampana, ids, ct);
    }

    #endregion
}

#if false // Repiten los de ServicioCampanas.Tipos.cs, que son los que leen las páginas.
#region Fichas

public sealed record ResumenCampana(
    int Id, string Nombre, EstadoCampana Estado, string? Remitente,
    int Correos, int CorreosActivos,
    int Personas, int EnCola, Metricas Metricas);

/// <summary>
/// Lo que <see cref="ServicioCampanas.LeerAsync"/> le da a la tarjeta de la página: la campaña y su
/// vida, y un resumen por cada correo de su pauta. Las métricas totales
/// ya salen calculadas — la página no repite la cuenta.
/// </summary>
public sealed record FichaCampana(
    Campana Campana, EstadoCampana Estado,
    int Personas, int EnCola, int Borrados,
    Metricas Metricas, IReadOnlyList<ResumenCorreo> Mensajes);

/// <summary>
/// Un correo de la pauta, con las métricas de sus versiones agregadas. El asunto sale de la
/// versión del idioma por defecto (con la primera versión como respaldo) y la puntuación de
/// spam es la más alta de sus versiones.
/// </summary>
public sealed record ResumenCorreo(
    int Id, string Orden, string? Variante, int DiasDeIntervalo, bool Activo,
    string? Asunto, IReadOnlyList<string> Idiomas, decimal? Spam,
    int EnCola, Metricas Metricas);

#endregion
#endif
