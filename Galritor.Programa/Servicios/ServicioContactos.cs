/*
 * Serves the contact screens. It covers filtered and paged listing, bulk actions with a preview of
 * their effect, reading and saving one contact, and upkeep of lists, tags, custom fields, segments
 * and the campaign picker. Every method that reads or writes data opens its own short-lived
 * context from the factory and disposes it before returning, so no context or tracked entity is
 * shared between calls. Filters are turned into one query by ConsultaAsync, which both PaginaAsync
 * and IdsAsync use. Writes that change memberships, subscriptions or contact state go through a
 * GestorContactos built on the same context, clock and plan, and the plan's contact limit is
 * checked before any contact becomes active again.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using E = Galritor.Datos.Modelo.EstadoContacto;

namespace Galritor.Programa.Servicios;


public sealed partial class ServicioContactos(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan)
{
    /// <summary>
    /// Cap on custom fields. GuardarCampoAsync checks it only when creating a field and reports it
    /// as a plan limit named "Campos"; editing an existing field is never blocked by it.
    /// </summary>
    public const int MaximoCampos = 20;

    /// <summary>
    /// Two separate count queries, one for all contacts and one for those in state Activo, returned
    /// together with the plan's contact limit.
    /// </summary>
    public async Task<ResumenContactos> ResumenAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var total = await bd.Contactos.CountAsync(ct);
        var activos = await bd.Contactos.CountAsync(c => c.Estado == E.Activo, ct);
        return new ResumenContactos(total, activos, plan.Limites.Contactos);
    }

    /// <summary>
    /// Returns the number of contacts matching the filter before paging, plus the rows of the
    /// requested page. desde is how many rows to skip and cuantos is the page size.
    /// </summary>
    public async Task<(int, List<FilaContacto>)> PaginaAsync(FiltroContactos f, OrdenContactos orden, bool descendente,
        int desde, int cuantos, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var consulta = await ConsultaAsync(bd, f, ct);
        var total = await consulta.CountAsync(ct);

        // Every branch except Email ends with an Id tiebreak, so contacts with equal sort keys
        // keep a fixed order across pages. Without it, Skip/Take could show a contact twice or
        // skip it. Any value not listed sorts by Alta, with Id in the same direction.
        var ordenada = orden switch
        {
            OrdenContactos.Nombre => descendente
                ? consulta.OrderByDescending(c => c.Nombre).ThenByDescending(c => c.Apellidos).ThenBy(c => c.Id)
                : consulta.OrderBy(c => c.Nombre).ThenBy(c => c.Apellidos).ThenBy(c => c.Id),
            OrdenContactos.Email => descendente
                ? consulta.OrderByDescending(c => c.EmailNorm)
                : consulta.OrderBy(c => c.EmailNorm),
            OrdenContactos.Empresa => descendente
                ? consulta.OrderByDescending(c => c.Empresa).ThenBy(c => c.Id)
                : consulta.OrderBy(c => c.Empresa).ThenBy(c => c.Id),
            OrdenContactos.Actividad => descendente
                ? consulta.OrderByDescending(UltimaActividad).ThenBy(c => c.Id)
                : consulta.OrderBy(UltimaActividad).ThenBy(c => c.Id),
            _ => descendente
                ? consulta.OrderByDescending(c => c.Alta).ThenByDescending(c => c.Id)
                : consulta.OrderBy(c => c.Alta).ThenBy(c => c.Id),
        };

        // Reads only the columns the row needs. Paging is applied after the ordering above.
        var filas = await ordenada.Skip(desde).Take(cuantos)
            .Select(c => new
            {
                c.Id, c.Email, c.Nombre, c.Apellidos, c.Empresa, c.Estado, c.Alta,
                c.UltimoClic, c.UltimaAperturaHumana, c.UltimaRespuesta, c.TotalEnvios,
            })
            .ToListAsync(ct);

        // Tags are fetched in one query limited to this page's ids and grouped into id → tag ids.
        // Contacts with no tags are absent from the dictionary and get an empty array below.
        var ids = filas.Select(x => x.Id).ToList();
        var etiquetas = (await bd.ContactosEtiquetas.AsNoTracking().Where(e => ids.Contains(e.IdContacto)).ToListAsync(ct))
            .GroupBy(e => e.IdContacto)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.Select(e => e.IdEtiqueta).ToList());

        // Last activity is worked out in memory with Ultima: the latest of last click, last human
        // open and last reply, or null when all three are null.
        var resultado = filas.Select(x => new FilaContacto(x.Id, x.Email, x.Nombre, x.Apellidos, x.Empresa, x.Estado, x.Alta,
                Ultima(x.UltimoClic, x.UltimaAperturaHumana, x.UltimaRespuesta), x.TotalEnvios,
                etiquetas.GetValueOrDefault(x.Id, Array.Empty<int>())))
            .ToList();
        return (total, resultado);
    }

    /// <summary>
    /// Every contact id matching the filter, with no ordering or paging applied.
    /// </summary>
    public async Task<List<int>> IdsAsync(FiltroContactos f, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await (await ConsultaAsync(bd, f, ct)).Select(c => c.Id).ToListAsync(ct);
    }

    /// <summary>
    /// New Segmentos helper bound to the given context and clock. ConsultaAsync creates two of
    /// them, one to read the segment and one to build its query, and both share the same context.
    /// </summary>
    private Segmentos SegmentosCon(ContextoLocal bd) => new(bd, reloj);

    /// <summary>Los contactos que cumplen el filtro, como consulta sin seguimiento.</summary>
    private async Task<IQueryable<Contacto>> ConsultaAsync(ContextoLocal bd, FiltroContactos f, CancellationToken ct)
    {
        // A segment filter replaces the base query with that segment's contacts. Otherwise the
        // base is all contacts, untracked. Every condition below narrows it further with AND.
        var q = f.IdSegmento is { } idSegmento
            ? SegmentosCon(bd).Contactos(await SegmentosCon(bd).LeerAsync(idSegmento, ct))
            : bd.Contactos.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(f.Texto))
        {
            // The trimmed text is escaped and wrapped in % so it matches anywhere in email, first
            // name, surnames or company. For example, 50%_off becomes %50\%\_off%, and each Like
            // call names the backslash as its escape character.
            var patron = "%" + EscaparLike(f.Texto.Trim()) + "%";
            q = q.Where(c => EF.Functions.Like(c.Email, patron, "\\") || EF.Functions.Like(c.Nombre, patron, "\\")
                || EF.Functions.Like(c.Apellidos, patron, "\\") || EF.Functions.Like(c.Empresa, patron, "\\"));
        }
        // Estado and SoloBajasYMalas can both be set. SoloBajasYMalas keeps every state except
        // Activo and Inactivo.
        if (f.Estado is { } estado) q = q.Where(c => c.Estado == estado);
        if (f.SoloBajasYMalas) q = q.Where(c => c.Estado != E.Activo && c.Estado != E.Inactivo);
        // List and tag filters become EXISTS subqueries on the membership tables, so a contact is
        // never repeated.
        if (f.IdLista is { } lista) q = q.Where(c => bd.ContactosListas.Any(x => x.IdContacto == c.Id && x.IdLista == lista));
        if (f.IdEtiqueta is { } etiqueta) q = q.Where(c => bd.ContactosEtiquetas.Any(x => x.IdContacto == c.Id && x.IdEtiqueta == etiqueta));
        // With Sacados false this keeps contacts with an active subscription to the campaign; with
        // it true, contacts whose subscription is inactive. A contact with no subscription row for
        // that campaign matches neither.
        if (f.IdCampana is { } campana)
            q = q.Where(c => bd.Suscripciones.Any(s => s.IdContacto == c.Id && s.IdCampana == campana && s.Activa != f.Sacados));
        return q;
    }

    /// <summary>Los nombres de los campos del correo, en todos los idiomas: un campo propio no puede llamarse así.</summary>
    private static readonly HashSet<string> ClavesReservadas = new(Personalizacion.CamposConocidos
        .SelectMany(c => Galritor.Textos.Idiomas.Todos.Select(i => Personalizacion.AliasEn(c, i))), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Drops the nulls first. DefaultIfEmpty supplies a single null when nothing is left, so Max
    /// returns null instead of throwing. Example: click null, open T1, reply T2 with T2 later than
    /// T1 gives T2.
    /// </summary>
    private static DateTime? Ultima(params DateTime?[] fechas) =>
        fechas.Where(x => x.HasValue).DefaultIfEmpty().Max();

    /// <summary>
    /// The same "latest of three" as Ultima, written as an expression so the database can sort by
    /// it. The inner conditional takes the later of click and open, choosing the open when the
    /// click is null. The reply wins if it is later than that, or if click and open are both null.
    /// A null reply compares false, so the inner value is kept.
    /// </summary>
    private static readonly Expression<Func<Contacto, DateTime?>> UltimaActividad = c =>
        c.UltimaRespuesta > (c.UltimoClic == null || c.UltimaAperturaHumana > c.UltimoClic ? c.UltimaAperturaHumana : c.UltimoClic)
            || (c.UltimoClic == null && c.UltimaAperturaHumana == null)
            ? c.UltimaRespuesta
            : (c.UltimoClic == null || c.UltimaAperturaHumana > c.UltimoClic ? c.UltimaAperturaHumana : c.UltimoClic);

    /// <summary>
    /// Puts a backslash in front of every %, _ and backslash. $0 is the whole match, so the
    /// character itself is kept.
    /// </summary>
    private static string EscaparLike(string texto) => LikeEspeciales().Replace(texto, "\\$0");

    [GeneratedRegex(@"[%_\\]")]
    private static partial Regex LikeEspeciales();

    /// <summary>
    /// Counts, without changing anything, how many of the selected contacts are not active and how
    /// many the action would leave unchanged. Adding counts those already in the target; removing
    /// counts ids.Count minus those in it. Example: 10 selected, 4 already in list d gives 4 for
    /// AnadirALista and 6 for QuitarDeLista. Without a target id, every action except DarDeBaja
    /// reports 0 with no effect.
    /// </summary>
    public async Task<PrevisionAccion> PreverAsync(AccionMasiva accion, IReadOnlyCollection<int> ids, int? idDestino,
        CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var lista = ids.ToList();
        var inactivos = await bd.Contactos.CountAsync(c => lista.Contains(c.Id) && c.Estado != E.Activo, ct);

        // Cuántos de los elegidos ya están como la acción los dejaría.
        var sinEfecto = (accion, idDestino) switch
        {
            (AccionMasiva.AnadirALista, { } d) =>
                await bd.ContactosListas.CountAsync(x => x.IdLista == d && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.QuitarDeLista, { } d) =>
                ids.Count - await bd.ContactosListas.CountAsync(x => x.IdLista == d && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.Etiquetar, { } d) =>
                await bd.ContactosEtiquetas.CountAsync(x => x.IdEtiqueta == d && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.QuitarEtiqueta, { } d) =>
                ids.Count - await bd.ContactosEtiquetas.CountAsync(x => x.IdEtiqueta == d && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.ApuntarACampana, { } d) =>
                await bd.Suscripciones.CountAsync(x => x.IdCampana == d && x.Activa && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.SacarDeCampana, { } d) =>
                ids.Count - await bd.Suscripciones.CountAsync(x => x.IdCampana == d && x.Activa && lista.Contains(x.IdContacto), ct),
            (AccionMasiva.DarDeBaja, _) => inactivos,
            _ => 0,
        };

        return new PrevisionAccion(ids.Count, sinEfecto, inactivos);
    }

    /// <summary>
    /// Hands the action to GestorContactos and returns its count. Destino throws only when an
    /// action that needs a target is chosen, so DarDeBaja works with a null idDestino. An unknown
    /// action returns 0 and touches nothing. A mass unsubscribe passes an empty reason when none is
    /// given and is tagged "manual".
    /// </summary>
    public async Task<int> AplicarAsync(AccionMasiva accion, IReadOnlyCollection<int> ids, int? idDestino,
        string? motivo = null, CancellationToken ct = default)
    {
        int Destino() => idDestino ?? throw new ArgumentNullException(nameof(idDestino));

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var gestor = new GestorContactos(bd, reloj, plan);
        return accion switch
        {
            AccionMasiva.AnadirALista => await gestor.AnadirAListaAsync(Destino(), ids, ct),
            AccionMasiva.QuitarDeLista => await gestor.QuitarDeListaAsync(Destino(), ids, ct),
            AccionMasiva.Etiquetar => await gestor.EtiquetarAsync(Destino(), ids, ct),
            AccionMasiva.QuitarEtiqueta => await gestor.QuitarEtiquetaAsync(Destino(), ids, ct),
            AccionMasiva.ApuntarACampana => await gestor.SuscribirAsync(Destino(), ids, ct),
            AccionMasiva.SacarDeCampana => await gestor.DessuscribirAsync(Destino(), ids, motivo, ct),
            AccionMasiva.DarDeBaja => await gestor.DarDeBajaMasivoAsync(ids, motivo ?? "", "manual", null, ct),
            _ => 0,
        };
    }

    /// <summary>
    /// Returns null for an unknown id. Otherwise it gathers list ids, tag ids, subscriptions with
    /// the campaign's name and state, and the latest sends.
    /// </summary>
    public async Task<FichaContacto?> LeerAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var c = await bd.Contactos.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return null;

        var listas = await bd.ContactosListas.Where(x => x.IdContacto == id).Select(x => x.IdLista).ToListAsync(ct);
        var etiquetas = await bd.ContactosEtiquetas.Where(x => x.IdContacto == id).Select(x => x.IdEtiqueta).ToListAsync(ct);
        var campanas = await bd.Suscripciones.AsNoTracking().Where(s => s.IdContacto == id)
            .Select(s => new SuscripcionFicha(s.IdCampana, s.Campana.Nombre, s.Campana.Activa, s.Activa, s.FechaAlta, s.MotivoSalida))
            .ToListAsync(ct);
        // Takes the 200 most recent sends, dated by send date or by creation date when unsent,
        // then joins them to campaigns for the name. The join is inner, so a send whose campaign
        // row is missing drops out after the limit.
        var envios = await bd.Envios.AsNoTracking().Where(e => e.IdContacto == id)
            .OrderByDescending(e => e.FechaEnvio ?? e.FechaCreacion)
            .Take(200)
            .Join(bd.Campanas, e => e.IdCampana, x => x.Id,
                (e, x) => new EnvioFicha(e.Id, x.Nombre, e.Asunto, e.Estado, e.FechaEnvio, e.FechaCreacion,
                    e.NumAperturasHumanas, e.NumClics, e.Rebotado, e.FechaBaja, e.FechaRespuesta))
            .ToListAsync(ct);

        // Subscriptions are sorted here, in memory, by campaign name using the current culture.
        return new FichaContacto(c, listas, etiquetas,
            campanas.OrderBy(s => s.Campana, StringComparer.CurrentCulture).ToList(), envios);
    }

    /// <summary>
    /// Id 0 creates a contact; any other id updates that contact, and FirstAsync throws if it does
    /// not exist. Returns the saved id.
    /// </summary>
    public async Task<int> GuardarAsync(Contacto datos, IReadOnlyCollection<int> listas,
        IReadOnlyCollection<int> etiquetas, CancellationToken ct = default)
    {
        // The duplicate check compares the normalized form against other contacts' EmailNorm. The
        // raw address is what gets stored in Email.
        var norm = ValidadorEmail.Normalizar(datos.Email);
        await using var bd = await fabrica.CreateDbContextAsync(ct);

        var repetido = await bd.Contactos.Where(c => c.EmailNorm == norm && c.Id != datos.Id)
            .Select(c => (int?)c.Id).FirstOrDefaultAsync(ct);
        // The exception carries the id of the contact that already owns the address.
        if (repetido is { } dueno) throw new EmailRepetidoException(dueno);

        var contacto = datos.Id != 0
            ? await bd.Contactos.FirstAsync(x => x.Id == datos.Id, ct)
            : new Contacto();

        // Un contacto rebotado al que se le cambia el email vuelve a estar activo, y eso exige hueco en el plan.
        if (contacto.Estado == E.RebotadoDuro && contacto.EmailNorm != norm)
        {
            // The plan check runs before any field is changed and before the transaction, so if it
            // throws nothing has been saved.
            await new GestorContactos(bd, reloj, plan).ComprobarHuecoAsync(1, ct);
            contacto.Estado = E.Activo;
            contacto.Baja = null;
            contacto.MotivoBaja = null;
        }

        contacto.Email = datos.Email;
        // Limpio stores blank strings as null and trims everything else.
        contacto.Nombre = Limpio(datos.Nombre);
        contacto.Apellidos = Limpio(datos.Apellidos);
        contacto.Empresa = Limpio(datos.Empresa);
        contacto.Cargo = Limpio(datos.Cargo);
        contacto.Telefono = Limpio(datos.Telefono);
        contacto.Ciudad = Limpio(datos.Ciudad);
        contacto.Pais = Limpio(datos.Pais);
        contacto.Web = Limpio(datos.Web);
        contacto.Idioma = Limpio(datos.Idioma);
        contacto.Observaciones = Limpio(datos.Observaciones);
        contacto.OrigenDato = Limpio(datos.OrigenDato);
        contacto.BaseLegal = Limpio(datos.BaseLegal);
        contacto.FechaConsentimiento = datos.FechaConsentimiento;
        // Los valores vacíos se descartan; las claves no distinguen mayúsculas.
        contacto.Personalizados = new Dictionary<string, string>(datos.Personalizados.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim()), StringComparer.OrdinalIgnoreCase);

        // Un contacto nuevo nace activo.
        if (datos.Id == 0) contacto.Estado = E.Activo;

        // Validation and plan checks happen before this point. The save, the membership deletes
        // and the re-adds then commit together or, if any step throws, are rolled back when the
        // transaction is disposed uncommitted.
        await using var tx = await bd.Database.BeginTransactionAsync(ct);
        // Membership rows need this id, which matters for a new contact whose id is not known
        // until saved.
        var id = await new GestorContactos(bd, reloj, plan).GuardarAsync(contacto, ct);

        // Las pertenencias a listas y etiquetas se reescriben enteras, dentro de la misma transacción.
        await bd.ContactosListas.Where(x => x.IdContacto == id && !listas.Contains(x.IdLista)).ExecuteDeleteAsync(ct);
        // Removes only memberships missing from the new sets. The loops below then pass every
        // requested list and tag to the gestor with a one-element id array, including those that
        // survived the delete.
        await bd.ContactosEtiquetas.Where(x => x.IdContacto == id && !etiquetas.Contains(x.IdEtiqueta)).ExecuteDeleteAsync(ct);
        var gestor = new GestorContactos(bd, reloj, plan);
        foreach (var lista in listas) await gestor.AnadirAListaAsync(lista, [id], ct);
        foreach (var etiqueta in etiquetas) await gestor.EtiquetarAsync(etiqueta, [id], ct);

        // Commits only after every membership step has finished.
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Single-contact shortcut through AplicarAsync. Taking a contact out of a campaign this way
    /// records no reason.
    /// </summary>
    public Task CambiarCampanaAsync(int idContacto, int idCampana, bool apuntar, CancellationToken ct = default) =>
        AplicarAsync(apuntar ? AccionMasiva.ApuntarACampana : AccionMasiva.SacarDeCampana, [idContacto], idCampana, null, ct);

    // Reactiva, salvo que el hueco en el plan no dé para uno más.
    public async Task ReactivarAsync(int id, CancellationToken ct = default)
    {
        // The plan check runs first, whatever state the contact is in. The update touches only a
        // row still in state Inactivo, so for any other state or an unknown id nothing changes and
        // no error is raised.
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await new GestorContactos(bd, reloj, plan).ComprobarHuecoAsync(1, ct);
        await bd.Contactos.Where(c => c.Id == id && c.Estado == E.Inactivo)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Estado, E.Activo), ct);
    }

    /// <summary>
    /// Deletion runs with the interface language, while both certificates are rendered in idioma.
    /// When no company record exists, an empty FichaEmpresa is used. Returns the deletion report
    /// and the certificate as plain text and as HTML.
    /// </summary>
    public async Task<(InformeBorrado, string, string)> BorrarAsync(int id, string solicitante, string confirmacion,
        string idioma, string motivo, string idiomaInterfaz, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var informe = await new BorradoDefinitivo(bd, reloj).BorrarAsync(id, solicitante, confirmacion, idiomaInterfaz, motivo, ct);
        var empresa = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FichaEmpresa();
        return (informe,
            CertificadoSupresion.Texto(informe, empresa, idioma, reloj),
            CertificadoSupresion.Html(informe, empresa, idioma, reloj));
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Limpio(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>
    /// Member totals and active-member counts are computed in the query. Sorting by name happens in
    /// memory with a current-culture, case-insensitive comparer.
    /// </summary>
    public async Task<List<ResumenLista>> ListasAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var listas = await bd.Listas.AsNoTracking()
            .Select(l => new ResumenLista(l.Id, l.Nombre, l.Descripcion, l.Contactos.Count,
                l.Contactos.Count(x => x.Contacto.Estado == E.Activo)))
            .ToListAsync(ct);
        return listas.OrderBy(l => l.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The name is trimmed before the uniqueness check. With no id, the check compares against
    /// every list. A new list gets its creation time from the injected clock, in UTC, and its id is
    /// read after SaveChanges.
    /// </summary>
    public async Task<int> GuardarListaAsync(int? id, string nombre, string? descripcion, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        nombre = nombre.Trim();
        if (await bd.Listas.AnyAsync(l => l.Nombre == nombre && l.Id != (id ?? 0), ct))
            throw new NombreRepetidoException();

        var lista = id is { } existente
            ? await bd.Listas.FirstAsync(x => x.Id == existente, ct)
            : bd.Listas.Add(new Lista { FechaCreacion = reloj.GetUtcNow().UtcDateTime }).Entity;
        lista.Nombre = nombre;
        lista.Descripcion = Limpio(descripcion);
        await bd.SaveChangesAsync(ct);
        return lista.Id;
    }

    /// <summary>
    /// Deletes in a single statement without loading the row. An unknown id deletes nothing and
    /// raises no error.
    /// </summary>
    public async Task EliminarListaAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await bd.Listas.Where(l => l.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Subscribes a list's members to a campaign through the gestor and returns the count it
    /// reports.
    /// </summary>
    public async Task<int> ApuntarListaAsync(int idLista, int idCampana, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await new GestorContactos(bd, reloj, plan).SuscribirListaAsync(idLista, idCampana, ct);
    }

    /// <summary>
    /// Tag summaries with their contact count, sorted by name in memory the same way as lists.
    /// </summary>
    public async Task<List<ResumenEtiqueta>> EtiquetasAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var etiquetas = await bd.Etiquetas.AsNoTracking()
            .Select(e => new ResumenEtiqueta(e.Id, e.Nombre, e.Color, e.Contactos.Count))
            .ToListAsync(ct);
        return etiquetas.OrderBy(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Same trim and uniqueness rules as lists. The colour is clamped to 1–6, so 0 is stored as 1
    /// and 9 as 6.
    /// </summary>
    public async Task<int> GuardarEtiquetaAsync(int? id, string nombre, int color, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        nombre = nombre.Trim();
        if (await bd.Etiquetas.AnyAsync(e => e.Nombre == nombre && e.Id != (id ?? 0), ct))
            throw new NombreRepetidoException();

        var etiqueta = id is { } existente
            ? await bd.Etiquetas.FirstAsync(x => x.Id == existente, ct)
            : bd.Etiquetas.Add(new Etiqueta()).Entity;
        etiqueta.Nombre = nombre;
        etiqueta.Color = Math.Clamp(color, 1, 6);
        await bd.SaveChangesAsync(ct);
        return etiqueta.Id;
    }

    public async Task EliminarEtiquetaAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await bd.Etiquetas.Where(e => e.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Fields in their display order, with Id breaking ties.
    /// </summary>
    public async Task<List<CampoPersonalizado>> CamposAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await bd.CamposPersonalizados.AsNoTracking().OrderBy(c => c.Orden).ThenBy(c => c.Id).ToListAsync(ct);
    }

    /// <summary>
    /// The key is trimmed and validated before any database work. It must match ClaveCampo and must
    /// not be a reserved mail field name, compared without regard to case.
    /// </summary>
    public async Task<int> GuardarCampoAsync(CampoPersonalizado datos, CancellationToken ct = default)
    {
        var clave = datos.Clave.Trim();
        if (!ClaveCampo().IsMatch(clave) || ClavesReservadas.Contains(clave))
            throw new ClaveCampoNoValidaException();

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        if (await bd.CamposPersonalizados.AnyAsync(c => c.Clave == clave && c.Id != datos.Id, ct))
            throw new NombreRepetidoException();

        CampoPersonalizado campo;
        if (datos.Id == 0)
        {
            // A new field goes last: the highest Orden plus one. With no fields, MaxAsync over
            // int? yields null and null + 1 stays null, so the ?? gives 1. Orders 1, 2 and 5 give
            // 6. Editing keeps the existing Orden.
            if (await bd.CamposPersonalizados.CountAsync(ct) >= MaximoCampos)
                throw new LimiteDelPlanException("Campos", MaximoCampos);
            campo = bd.CamposPersonalizados.Add(new CampoPersonalizado
            {
                Orden = (await bd.CamposPersonalizados.Select(x => (int?)x.Orden).MaxAsync(ct) + 1) ?? 1,
            }).Entity;
        }
        else
        {
            campo = await bd.CamposPersonalizados.FirstAsync(x => x.Id == datos.Id, ct);
        }

        campo.Clave = clave;
        campo.Nombre = datos.Nombre.Trim();
        campo.Tipo = datos.Tipo;
        await bd.SaveChangesAsync(ct);
        return campo.Id;
    }

    public async Task EliminarCampoAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await bd.CamposPersonalizados.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// A letter first, then letters, ASCII digits or underscores, 1 to 40 characters in all. pais_2
    /// passes; 2pais and a 41-character key fail. \p{L} also accepts accented letters such as ñ.
    /// </summary>
    [GeneratedRegex(@"^\p{L}[\p{L}0-9_]{0,39}$")]
    private static partial Regex ClaveCampo();

    /// <summary>
    /// Loads every segment, sorts by name in memory and parses each stored JSON definition.
    /// </summary>
    public async Task<List<ResumenSegmento>> SegmentosAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var segmentos = await bd.Segmentos.AsNoTracking().ToListAsync(ct);
        return segmentos.OrderBy(s => s.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => new ResumenSegmento(s.Id, s.Nombre, DefinicionSegmento.DesdeJson(s.Definicion)))
            .ToList();
    }

    /// <summary>
    /// Counts the contacts matching a definition that need not be saved yet.
    /// </summary>
    public async Task<int> ContarSegmentoAsync(DefinicionSegmento d, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await SegmentosCon(bd).ContarAsync(d, ct);
    }

    /// <summary>
    /// Checks that the trimmed name is unique, then leaves the saving to Segmentos, which returns
    /// the id.
    /// </summary>
    public async Task<int> GuardarSegmentoAsync(int? id, string nombre, DefinicionSegmento d, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        nombre = nombre.Trim();
        if (await bd.Segmentos.AnyAsync(s => s.Nombre == nombre && s.Id != (id ?? 0), ct))
            throw new NombreRepetidoException();
        return await SegmentosCon(bd).GuardarAsync(nombre, d, id, ct);
    }

    /// <summary>
    /// Single-statement delete; an unknown id is ignored.
    /// </summary>
    public async Task EliminarSegmentoAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await bd.Segmentos.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// A campaign counts as archived when its Archivada value is set. Non-archived campaigns come
    /// first (false sorts before true), active ones first within each group, then by name ignoring
    /// case.
    /// </summary>
    public async Task<List<CampanaParaElegir>> CampanasAsync(CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var campanas = await bd.Campanas.AsNoTracking()
            .Select(c => new CampanaParaElegir(c.Id, c.Nombre, c.Activa, c.Archivada != null))
            .ToListAsync(ct);
        return campanas.OrderBy(c => c.Archivada)
            .ThenByDescending(c => c.Activa)
            .ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
