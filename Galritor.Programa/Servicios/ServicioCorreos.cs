/*
 * Loads a campaign message and its language versions into a detached editing model, composes
 * previews of it, scores them for spam, writes edits back, sends test emails and lists delivery
 * tracking. Each method opens and disposes its own context from the factory, so nothing stays
 * tracked between calls. GuardarAsync reloads the message and copies the edited values onto it. It
 * reuses Html, Componer and Analizar, so the stored spam score is computed on the same composed
 * output the preview shows.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Core.Plantillas;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

public sealed class ServicioCorreos
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;
    private readonly IPlanActual _plan;
    private readonly MotorEnvio _motor;
    public ServicioCorreos(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan,
                            MotorEnvio motor)
    {
        _fabrica = fabrica; _reloj = reloj; _plan = plan; _motor = motor;
    }
    public async Task<EdicionCorreo?> LeerAsync(int idMensaje, CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        // The message is read untracked and returned detached; changes reach the database only
        // through GuardarAsync. An unknown id yields null.
        Mensaje? m = await bd.Mensajes.AsNoTracking().Include(x => x.Versiones).FirstOrDefaultAsync(x => x.Id == idMensaje, ct);
        if (m is null) return null;
        // FirstAsync throws if the message's campaign row is missing.
        Campana c = await bd.Campanas.AsNoTracking().Include(x => x.Remitente).FirstAsync(x => x.Id == m.IdCampana, ct);
        // Sibling ids in campaign order, with Variante breaking ties; used below to place this
        // message within its campaign.
        List<int> hermanos = await bd.Mensajes.Where(x => x.IdCampana == m.IdCampana).OrderBy(x => x.Orden).ThenBy(x => x.Variante).Select(x => x.Id).ToListAsync(ct);
        // Without a company record, an empty FichaEmpresa is used so composition still has an
        // object to read.
        FichaEmpresa ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FichaEmpresa();
        List<string> propios = await bd.CamposPersonalizados.AsNoTracking().OrderBy(x => x.Orden).Select(x => x.Clave).ToListAsync(ct);
        // The campaign's default language sorts first, then the rest by ordinal language code; for
        // default "es" with versions "fr", "en", "es" the order is es, en, fr.
        List<EdicionVersion> versiones = m.Versiones.OrderBy(v => v.Idioma == c.IdiomaPorDefecto ? 0 : 1).ThenBy(v => v.Idioma, StringComparer.Ordinal)
            .Select(v => new EdicionVersion
            {
                Id = v.Id, Idioma = v.Idioma, Asunto = v.Asunto, Preheader = v.Preheader,
                Contenido = ContenidoCorreo.DesdeJson(v.Bloques), Html = v.CuerpoHtml, Texto = v.CuerpoTexto
            }).ToList();
        // A message without versions still gets one blank version in the default language, so the
        // editor always has something to show.
        if (versiones.Count == 0)
            versiones.Add(new EdicionVersion { Idioma = c.IdiomaPorDefecto, Contenido = ContenidoCorreo.DeTexto("", "carta") });
        // Position is 1-based: siblings [7, 9, 4] and id 9 give position 2 of 3.
        return new EdicionCorreo(m, c, hermanos.IndexOf(m.Id) + 1, hermanos.Count, ficha, propios, versiones);
    }
    /// <summary>El HTML de una edición: componiéndolo del contenido, o el que trajera guardado.</summary>
    public static string Html(EdicionVersion v, FichaEmpresa ficha) =>
        v.Contenido is { } c
            ? DisenosCorreo.Componer(c, v.Idioma, ficha, v.Asunto)
            : v.Html;
    /// <summary>La vista previa: HTML real sin seguimiento de aperturas ni clics.</summary>
    public CorreoCompuesto Componer(EdicionCorreo e, EdicionVersion v) =>
        CompositorMensaje.Componer(
            new PeticionCorreo(ServicioPlantillas.Ejemplo(v.Idioma), v.Idioma, v.Asunto, Html(v, e.Ficha))
            {
                Preheader = v.Preheader, CuerpoTexto = v.Texto,
                NombreCampana = e.Campana.Nombre, Token = "", IdMensaje = e.Mensaje.Id,
                TrackearAperturas = false, TrackearClics = false,
                PieGalritor = !_plan.EsPro || !e.Ficha.OcultarPieGalritor
            }, Remitente(e), new OpcionesSeguimiento(), _reloj.GetUtcNow());
    /// <summary>
    /// The campaign sender wins; otherwise one is built from the company record, taking the first
    /// non-null of signature name, trade name and legal name, with a placeholder address when there
    /// is no contact email.
    /// </summary>
    private static Remitente Remitente(EdicionCorreo e) => e.Campana.Remitente
        ?? new Remitente { NombreDe = e.Ficha.FirmaNombre ?? e.Ficha.NombreComercial ?? e.Ficha.RazonSocial, EmailDe = e.Ficha.EmailContacto ?? "tu@empresa.example" };
    /// <summary>El análisis de spam de una edición.</summary>
    public static InformeSpam Analizar(EdicionCorreo e, EdicionVersion v, CorreoCompuesto compuesto) =>
        AnalizadorSpam.Analizar(v.Asunto, compuesto.HtmlFinal, compuesto.TextoFinal, v.Idioma,
            ValidadorEmail.DominioDe(Remitente(e).EmailDe), e.CamposPropios, false);
    public async Task GuardarAsync(EdicionCorreo e, CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        Mensaje m = await bd.Mensajes.Include(x => x.Versiones).FirstAsync(x => x.Id == e.Mensaje.Id, ct);
        // The interval is kept within 0–365 days, so 400 is stored as 365 and -3 as 0.
        m.DiasDeIntervalo = Math.Clamp(e.Mensaje.DiasDeIntervalo, 0, 365);
        m.Activo = e.Mensaje.Activo;
        m.FechaDesde = e.Mensaje.FechaDesde;
        m.FechaHasta = e.Mensaje.FechaHasta;
        DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
        // Stored versions whose language is no longer in the edit are deleted; ToList takes a
        // snapshot first, so the removals don't disturb the enumeration.
        foreach (VersionMensaje sobrante in m.Versiones.Where(v => e.Versiones.All(x => x.Idioma != v.Idioma)).ToList())
            bd.Remove(sobrante);
        foreach (EdicionVersion v in e.Versiones)
        {
            // Versions are matched by language, and a language not stored yet adds a new version.
            VersionMensaje? ev = m.Versiones.FirstOrDefault(x => x.Idioma == v.Idioma);
            if (ev is null) m.Versiones.Add(ev = new VersionMensaje { Idioma = v.Idioma });
            // The full composition is built only to feed the spam analysis below.
            Galritor.Core.Correo.CorreoCompuesto salida = Componer(e, v);
            ev.Asunto = v.Asunto.Trim();
            // A blank preheader or text body is stored as null rather than as whitespace.
            ev.Preheader = string.IsNullOrWhiteSpace(v.Preheader) ? null : v.Preheader.Trim();
            ev.Bloques = v.Contenido?.ComoJson();
            ev.CuerpoHtml = Html(v, e.Ficha);
            ev.CuerpoTexto = string.IsNullOrWhiteSpace(v.Texto) ? null : v.Texto;
            ev.PuntuacionSpam = Analizar(e, v, salida).Puntuacion;
            // Every version saved in one call shares the same analysis timestamp.
            ev.FechaAnalisis = ahora;
        }
        await bd.SaveChangesAsync(ct);
    }
    /// <summary>
    /// Una prueba a la dirección indicada, que se recuerda para la próxima vez.
    /// </summary>
    public async Task<(bool Ok, string? Error)> EnviarPruebaAsync(EdicionCorreo e, EdicionVersion v, string destino,
                                                                  CancellationToken ct = default)
    {
        Remitente? remitente = e.Campana.Remitente;
        // Without a campaign sender, nothing is saved or sent and no error text is given; the
        // company-record fallback is not used here.
        if (remitente is null) return (false, null);
        // The address is remembered before sending, so it is kept even when the send fails.
        await using (ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct))
            await new Ajustes(bd).GuardarAsync("EmailPruebas", destino.Trim(), ct);
        // The test uses an unsaved copy of the current edit, not the stored version.
        VersionMensaje copia = new() { Idioma = v.Idioma, Asunto = v.Asunto, Preheader = v.Preheader, CuerpoHtml = Html(v, e.Ficha), CuerpoTexto = v.Texto };
        (bool ok, string error, _) = await _motor.EnviarPruebaAsync(copia, e.Campana.Nombre, remitente, destino.Trim(), ct);
        return (ok, error);
    }
    public async Task<string> DireccionPruebasAsync(CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        return await new Ajustes(bd).TextoAsync("EmailPruebas", ct);
    }
    public async Task<List<FilaSeguimiento>> SeguimientoAsync(int idMensaje, FiltroSeguimiento filtro, CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        // Only sends in the Enviado state are counted as delivered for tracking.
        IQueryable<Envio> q = bd.Envios.AsNoTracking().Where(e => e.IdMensaje == idMensaje && e.Estado == EstadoEnvio.Enviado);
        q = filtro switch
        {
            FiltroSeguimiento.Abrieron => q.Where(e => e.NumAperturasHumanas > 0),
            FiltroSeguimiento.HicieronClic => q.Where(e => e.NumClics > 0),
            FiltroSeguimiento.Bajas => q.Where(e => e.FechaBaja != null),
            FiltroSeguimiento.Rebotes => q.Where(e => e.Rebotado),
            _ => q
        };
        // Keeps the newest 1000 sends, then joins them to contacts, so any send whose contact no
        // longer exists is dropped from the list.
        return await q.OrderByDescending(e => e.FechaEnvio).Take(1000)
                      .Join(bd.Contactos, e => e.IdContacto, c => c.Id,
                            (e, c) => new FilaSeguimiento(c.Id, e.Email, Contacto.NombreYApellidos(c.Nombre, c.Apellidos),
                                                          e.FechaEnvio, e.NumAperturasHumanas, e.NumClics, e.Rebotado,
                                                          e.FechaBaja != null, e.FechaRespuesta != null))
                      .ToListAsync(ct);
    }
    public async Task<int> EnviadosAsync(int idMensaje, CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        // The count uses the same Enviado condition as the tracking list, but without its 1000-row
        // cap.
        return await bd.Envios.CountAsync(e => e.IdMensaje == idMensaje && e.Estado == EstadoEnvio.Enviado, ct);
    }
}
public sealed record RespuestaDiagnostico(long Id);
