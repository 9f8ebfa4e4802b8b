/*
 * Works out whether today's summary email is due, collects the day's sending figures and warnings,
 * and mails them to the administration address from a single sender. TocaAsync checks the plan,
 * the settings and the local hour against the day last recorded in "InformeDiarioUltimo".
 * EnviarAsync runs RecogerAsync, picks the sender, builds the message with Componer, and hands it
 * to IEntregaCorreo. Only after a real (non-test) delivery does it store today's day, so TocaAsync
 * then returns false until the next local day. Asunto, Texto and Html build the subject and both
 * bodies from the same DatosInforme, sharing Filas and Atencion, so plain text and HTML list the
 * same rows in the same order.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Text;

namespace Galritor.Core.Envios;

/// <summary>
/// El informe diario: recoge los números del día y los entrega en un correo al administrador, pasada la hora configurada y una
/// sola vez por día.
///
/// Es del Pro. El alcance es comedido a propósito: el correo sale por un único remitente, el de la campaña preferida o el primero
/// operativo.
/// </summary>
public sealed class InformeDiario : IInformeDiario
{
    /// <summary>
    /// Each public operation opens its own short-lived context from this factory rather than
    /// holding one across calls.
    /// </summary>
    private readonly IDbContextFactory<ContextoLocal> fabrica;
    private readonly TimeProvider reloj;
    private readonly IEntregaCorreo entrega;
    private readonly IProtectorSecretos secretos;
    private readonly IPlanActual plan;
    /// <summary>
    /// Optional; it is passed through to CredencialesBuzon.SmtpAsync when the sender's SMTP
    /// credential is resolved, and may be null.
    /// </summary>
    private readonly Buzones.ITokensMicrosoft? tokens;

    /// <summary>Tope de la lista de bajas y devoluciones. Un día aciago cabe entero, pero el correo no ha de ser un libro.</summary>
    public const int MaximoDevueltos = 40;

    /// <summary>
    /// The token source defaults to null, so callers without it can omit the argument.
    /// </summary>
    public InformeDiario(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IEntregaCorreo entrega, IProtectorSecretos secretos, IPlanActual plan, Buzones.ITokensMicrosoft? tokens = null)
        => (this.fabrica, this.reloj, this.entrega, this.secretos, this.plan, this.tokens) = (fabrica, reloj, entrega, secretos, plan, tokens);

    /// <summary>
    /// Si toca ya: Pro, activado, con destino, pasada la hora de hoy y aún sin este día.
    /// </summary>
    public async Task<bool> TocaAsync(CancellationToken ct = default)
    {
        // The plan check comes first, so a non-Pro install returns false without opening the
        // database.
        if (!plan.EsPro) return false;

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        if (!await ajustes.SiNoAsync("InformeDiario", ct)) return false;
        // A blank or whitespace-only administration address counts as no destination.
        if ((await ajustes.TextoAsync("EmailAdministracion", ct)).Trim().Length == 0) return false;

        // Example: with InformeDiarioHora set to 8, a check at 07:59 local returns false. At 08:00
        // it returns true unless the stored day already equals today's year-month-day string.
        var local = reloj.GetLocalNow().DateTime;
        if (local.Hour < await ajustes.EnteroAsync("InformeDiarioHora", ct)) return false;
        return await ajustes.TextoAsync("InformeDiarioUltimo", ct) != Dia(local);
    }

    /// <summary>
    /// Recoge y entrega. No muere nunca: devuelve si llegó y, si no, por qué.
    /// </summary>
    public async Task<ResultadoInforme> EnviarAsync(bool prueba = false, CancellationToken ct = default)
    {
        // Every failure, including a thrown cancellation or a delivery error, ends in the catch
        // and becomes a false result carrying the exception message, so the caller never sees an
        // exception.
        try
        {
            await using var bd = await fabrica.CreateDbContextAsync(ct);
            var ajustes = new Ajustes(bd);

            var datos = await RecogerAsync(bd, ct);

            var idioma = await ajustes.IdiomaAsync(ct);
            var remitente = await ElegirRemitenteAsync(bd, ct);
            // Without any active, unpaused sender the report stops here, before any credential or
            // delivery work.
            if (remitente is null) return new ResultadoInforme(false, TextosCore.En(idioma, "Error.DestinatarioAusente"));

            string? destino;
            // A test send skips the empty-address early return that a real send has.
            if (prueba)
                destino = (await ajustes.TextoAsync("EmailAdministracion", ct)).Trim();
            else if ((destino = (await ajustes.TextoAsync("EmailAdministracion", ct)).Trim()).Length == 0)
                return new ResultadoInforme(false, TextosCore.En(idioma, "Error.DestinatarioAusente"));

            var mensaje = Componer(datos, idioma, remitente, destino!, reloj.GetUtcNow());
            // The trimmed destination must parse as a mailbox address, otherwise the result
            // reports an invalid recipient.
            if (!MimeKit.MailboxAddress.TryParse(destino!.Trim(), out var para))
                return new ResultadoInforme(false, TextosCore.En(idioma, "Error.DestinatarioInvalido"));

            // A null credential means no usable login for the chosen sender, and the report ends
            // without sending.
            var credencial = await Buzones.CredencialesBuzon.SmtpAsync(remitente, secretos, tokens, ct);
            if (credencial is null) return new ResultadoInforme(false, TextosCore.En(idioma, "Error.DestinatarioAusente"));

            await entrega.EnviarAsync(remitente, credencial, mensaje, ct);

            // Test sends leave InformeDiarioUltimo untouched, so the real report of the day still
            // goes out. Because this runs only after EnviarAsync returns, a failed delivery leaves
            // the day unrecorded and TocaAsync stays true.
            if (!prueba)
            {
                await using var bd2 = await fabrica.CreateDbContextAsync(ct);
                await new Ajustes(bd2).DefinirAsync("InformeDiarioUltimo", Dia(reloj.GetLocalNow().DateTime), ct);
            }
            // On success the result carries the subject line.
            return new ResultadoInforme(true, mensaje.Subject);
        }
        catch (Exception e)
        {
            return new ResultadoInforme(false, e.Message);
        }
    }

    /// <summary>El remitente que lleva: el de la campaña preferida si la hay, o el primero operativo.</summary>
    private static async Task<Remitente?> ElegirRemitenteAsync(ContextoLocal bd, CancellationToken ct)
    {
        // Only senders that are active and not paused by the brake count. Ordering by Id makes the
        // fallback the lowest Id.
        var activos = await bd.Remitentes.AsNoTracking()
            .Where(r => r.Activo && r.PausadoPorFreno == null)
            .OrderBy(r => r.Id)
            .ToListAsync(ct);
        if (activos.Count == 0) return null;

        // The preferred sender comes from the active campaign with the highest Prioridad, with
        // ties broken by lowest Id. It is null when no active campaign names a sender.
        var preferido = await bd.Campanas.AsNoTracking()
            .Where(c => c.Activa && c.IdRemitente != null)
            .OrderByDescending(c => c.Prioridad).ThenBy(c => c.Id)
            .Select(c => c.IdRemitente)
            .FirstOrDefaultAsync(ct);
        // If the preferred Id is null or belongs to a sender filtered out above, the first active
        // sender is used instead.
        return activos.FirstOrDefault(r => r.Id == preferido) ?? activos[0];
    }

    /// <summary>Los números del día: hoy, su ayer, y los avisos que salen de ellos. Solo lectura.</summary>
    public async Task<DatosInforme> RecogerAsync(ContextoLocal bd, CancellationToken ct = default)
    {
        // The clock is read once, so all three day boundaries come from the same instant.
        var hoy = reloj.GetLocalNow().DateTime;
        var tz = reloj.LocalTimeZone;

        // Borde en UTC por debajo de todo: las columnas de fecha del modelo van en UTC, y los límites del día local se
        // convierten con la zona del reloj, también en los días de cambio de hora.
        var hoyUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(hoy.Date, DateTimeKind.Unspecified), tz);
        // Converting each local midnight separately keeps the day lengths right. On a clock-change
        // day the span from ayerUtc to hoyUtc, or from hoyUtc to mananaUtc, can be 23 or 25 hours.
        var mananaUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(hoy.Date.AddDays(1), DateTimeKind.Unspecified), tz);
        var ayerUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(hoy.Date.AddDays(-1), DateTimeKind.Unspecified), tz);

        // envios is a query, not a list. Each CountAsync below and the per-campaign grouping each
        // run their own database query, one after another on the same context. The grouping joins
        // today's sent envíos to their campaign and groups by campaign name, so campaigns sharing
        // a name are merged. It then orders the groups by sent count, highest first.
        var envios = bd.Envios.AsNoTracking();

        // Bounces are counted by FechaEnvio, so they are bounces of mail sent today. Errors count
        // failed envíos whose next attempt falls at or after today's start, with no upper bound.
        // EnCola and the contact, veto and brake totals are not limited to the day.
        var d = new DatosInforme
        {
            Dia = DateOnly.FromDateTime(hoy),
            EnviadosHoy = await envios.CountAsync(e => e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= hoyUtc && e.FechaEnvio < mananaUtc, ct),
            EnviadosAyer = await envios.CountAsync(e => e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= ayerUtc && e.FechaEnvio < hoyUtc, ct),

            // La primera apertura y el primer clic de cada envío, no cada vista.
            AbiertosHoy = await envios.CountAsync(e => e.PrimeraApertura >= hoyUtc && e.PrimeraApertura < mananaUtc, ct),
            ClicsHoy = await envios.CountAsync(e => e.PrimerClic >= hoyUtc && e.PrimerClic < mananaUtc, ct),

            BajasHoy = await envios.CountAsync(e => e.FechaBaja >= hoyUtc && e.FechaBaja < mananaUtc, ct),
            RebotesHoy = await envios.CountAsync(e => e.Rebotado && e.FechaEnvio >= hoyUtc && e.FechaEnvio < mananaUtc, ct),
            ErroresHoy = await envios.CountAsync(e => (e.Estado == EstadoEnvio.ErrorPermanente || e.Estado == EstadoEnvio.ErrorTemporal)
                && e.ProximoIntento >= hoyUtc, ct),
            EnCola = await envios.CountAsync(e => e.Estado == EstadoEnvio.Pendiente, ct),

            ContactosActivos = await bd.Contactos.CountAsync(c => c.Estado == EstadoContacto.Activo, ct),
            Vetados = await bd.Vetados.CountAsync(ct),
            FrenosSinRevisar = await bd.AvisosFreno.CountAsync(a => !a.Resuelto, ct),
        };

        // Por campaña, lo enviado del día, y la ficha de las bajas y las devoluciones.
        d.PorCampana.AddRange((await envios
            .Where(e => e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= hoyUtc && e.FechaEnvio < mananaUtc)
            .Join(bd.Campanas, e => e.IdCampana, c => c.Id, (e, c) => new { c.Nombre, Abierto = e.PrimeraApertura != null })
            .GroupBy(x => x.Nombre)
            .Select(g => new { Campana = g.Key, Enviados = g.Count(), Abiertos = g.Count(x => x.Abierto) })
            .OrderByDescending(x => x.Enviados)
            .ToListAsync(ct))
            .Select(x => (x.Campana, x.Enviados, x.Abiertos)));

        // Contacts that unsubscribed or hard-bounced within today, newest first and capped at
        // MaximoDevueltos. A missing reason becomes an empty string.
        d.Devueltos.AddRange((await bd.Contactos.AsNoTracking()
            .Where(c => (c.Estado == EstadoContacto.BajaVoluntaria || c.Estado == EstadoContacto.RebotadoDuro)
                && c.Baja >= hoyUtc && c.Baja < mananaUtc)
            .OrderByDescending(c => c.Baja)
            .Take(MaximoDevueltos)
            .Select(c => new { c.Email, c.MotivoBaja })
            .ToListAsync(ct))
            .Select(x => (x.Email, x.MotivoBaja ?? "")));

        // Y los avisos: las proporciones, siempre frente a lo enviado hoy.
        if (d.EnviadosHoy > 0)
        {
            // The EnviadosHoy guard keeps these ratio warnings off on a day with nothing sent.
            // Example: a bounce proportion of exactly 0.02, such as 10 in 500, already triggers
            // MuchosRebotes, since the test is inclusive.
            var rebotes = d.Proporcion(d.RebotesHoy);
            if (rebotes >= 0.02) d.Atencion.Add(AvisoInforme.MuchosRebotes);
            var bajas = d.Proporcion(d.BajasHoy);
            if (bajas >= 0.01) d.Atencion.Add(AvisoInforme.MuchasBajas);
            // A zero-open day warns only from 200 sent upward, so a small batch with no opens yet
            // stays quiet.
            if (d.AbiertosHoy == 0 && d.EnviadosHoy >= 200) d.Atencion.Add(AvisoInforme.SinAperturas);
        }
        // The failure warning is outside the guard and can fire even when nothing was sent today.
        if (d.ErroresHoy >= 20) d.Atencion.Add(AvisoInforme.MuchosFallos);

        // La bandeja calla si ningún remitente activo tiene configurada la revisión de rebotes.
        if (!await bd.Remitentes.AnyAsync(r => r.Activo && r.RevisarRebotes && r.ImapServidor != null && r.ImapServidor != "", ct))
            d.Atencion.Add(AvisoInforme.BandejaCallada);

        // Any unresolved brake notice adds the warning, whatever the day's volume.
        if (d.FrenosSinRevisar > 0) d.Atencion.Add(AvisoInforme.FrenoActivo);

        return d;
    }

    /// <summary>El correo: un mensaje, en el idioma indicado, con HTML y su reflejo en texto.</summary>
    public static MimeKit.MimeMessage Componer(DatosInforme d, string idioma, Remitente remitente, string destino, System.DateTimeOffset ahora)
    {
        // Composition only builds the message and sends nothing. The destination is parsed here,
        // so a malformed address throws.
        var mensaje = new MimeKit.MimeMessage();
        mensaje.From.Add(new MimeKit.MailboxAddress(remitente.NombreDe, remitente.EmailDe));
        mensaje.To.Add(MimeKit.MailboxAddress.Parse(destino));
        mensaje.Subject = Asunto(d, idioma);
        mensaje.Date = ahora;
        // The Message-ID is a GUID in "N" form, 32 hex digits with no dashes, at the sender's
        // domain, so it differs on every call.
        mensaje.MessageId = $"{System.Guid.NewGuid():N}.informe@{remitente.Dominio}";
        mensaje.Headers.Add(MimeKit.HeaderId.AutoSubmitted, "auto-generated");

        var cuerpo = new MimeKit.BodyBuilder
        {
            TextBody = Texto(d, idioma),
            HtmlBody = Html(d, idioma),
        };
        // With both TextBody and HtmlBody set, BodyBuilder produces a multipart/alternative body.
        mensaje.Body = cuerpo.ToMessageBody();
        return mensaje;
    }

    /// <summary>
    /// The subject carries the long date, the sent count and the open percentage, or a dash when
    /// the proportion is null.
    /// </summary>
    public static string Asunto(DatosInforme d, string idioma)
        => T(idioma, "Informe.Asunto", Fecha(d, idioma), Numero(d.EnviadosHoy, idioma), Pct(d.Proporcion(d.AbiertosHoy), idioma));

    public static string Texto(DatosInforme d, string idioma)
    {
        var t = new StringBuilder();
        var titulo = T(idioma, "Informe.Titulo", Fecha(d, idioma));
        // The 58-character rules frame the plain-text report and match the section underlines
        // drawn by Seccion.
        t.AppendLine(titulo).AppendLine(new string('=', 58)).AppendLine();

        foreach (var (etiqueta, valor, proporcion) in Filas(d, idioma))
            t.AppendLine($"{(etiqueta + " ").PadRight(30, '.')} {valor,8}{(proporcion.Length > 0 ? "   (" + proporcion + ")" : "")}");

        t.AppendLine();
        if (d.Atencion.Count > 0)
        {
            Seccion(t, T(idioma, "Informe.AtencionTitulo"), idioma);
            foreach (var a in d.Atencion) t.AppendLine("  · " + Atencion(d, a, idioma));
            t.AppendLine();
        }
        if (d.PorCampana.Count > 0)
        {
            Seccion(t, T(idioma, "Informe.PorCampana"), idioma);
            foreach (var (campana, enviados, abiertos) in d.PorCampana)
                t.AppendLine("  · " + T(idioma, "Informe.FilaCampana", campana, Numero(enviados, idioma), Numero(abiertos, idioma)));
            t.AppendLine();
        }
        if (d.Devueltos.Count > 0)
        {
            Seccion(t, T(idioma, "Informe.Devueltos"), idioma);
            foreach (var (email, motivo) in d.Devueltos) t.AppendLine($"  · {email} — {motivo}");
            t.AppendLine();
        }

        // The footer follows a closing rule, whether or not any optional section was written.
        t.AppendLine(new string('=', 58)).AppendLine(T(idioma, "Informe.Pie"));
        return t.ToString();
    }

    public static string Html(DatosInforme d, string idioma)
    {
        // The colour only styles the highlighted warning box below.
        var estilo = new Correo.EstiloCorreo("#0b5fd0");
        var titulo = T(idioma, "Informe.Titulo", Fecha(d, idioma));

        var cuerpo = new System.Text.StringBuilder();
        // Every dynamic text is HTML-encoded before it reaches the template helpers, so they
        // receive ready-made markup.
        cuerpo.Append(Correo.PlantillaCorreo.Titulo(EscapeHtml(titulo)));

        // Las cifras, como tabla: la etiqueta a la izquierda, el valor a la derecha y la proporción al lado.
        cuerpo.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 22px 0;\">");
        // Three cells per row, taken from the same Filas as the text version: label, bold
        // right-aligned value, and a smaller grey proportion cell that is empty when there is
        // none.
        foreach (var (etiqueta, valor, proporcion) in Filas(d, idioma))
        {
            cuerpo.Append("<tr>")
                .Append("<td style=\"padding:6px 0;border-bottom:1px solid #e4e7ec;font-family:Arial,sans-serif;font-size:15px;color:#2b3137;\">").Append(EscapeHtml(etiqueta)).Append("</td>")
                .Append("<td style=\"padding:6px 0;border-bottom:1px solid #e4e7ec;text-align:right;font-family:Arial,sans-serif;font-size:15px;font-weight:bold;color:#1f2733;\">").Append(EscapeHtml(valor)).Append("</td>")
                .Append("<td style=\"padding:6px 0 6px 12px;border-bottom:1px solid #e4e7ec;font-family:Arial,sans-serif;font-size:13px;color:#667085;\">").Append(EscapeHtml(proporcion)).Append("</td>")
                .Append("</tr>");
        }
        cuerpo.Append("</table>");

        if (d.Atencion.Count > 0)
            cuerpo.Append(Correo.PlantillaCorreo.Destacado(
                "<strong>" + EscapeHtml(T(idioma, "Informe.AtencionTitulo")) + "</strong><br>" + string.Join("<br>", d.Atencion.Select(a => "· " + EscapeHtml(Atencion(d, a, idioma)))),
                estilo));

        if (d.PorCampana.Count > 0)
        {
            // Section title and campaign lines are encoded here, because Lista receives finished
            // strings.
            cuerpo.Append(Correo.PlantillaCorreo.Seccion(EscapeHtml(T(idioma, "Informe.PorCampana"))));
            cuerpo.Append(Correo.PlantillaCorreo.Lista(d.PorCampana
                .Select(x => EscapeHtml(T(idioma, "Informe.FilaCampana", x.Item1, Numero(x.Item2, idioma), Numero(x.Item3, idioma)))).ToArray()));
        }
        if (d.Devueltos.Count > 0)
        {
            cuerpo.Append(Correo.PlantillaCorreo.Seccion(EscapeHtml(T(idioma, "Informe.Devueltos"))));
            // Email and reason are joined with a dash and encoded as one string.
            cuerpo.Append(Correo.PlantillaCorreo.Lista(d.Devueltos.Select(x => EscapeHtml(x.Item1 + " — " + x.Item2)).ToArray()));
        }

        cuerpo.Append("<p style=\"margin:24px 0 0 0;font-family:Arial,sans-serif;font-size:13px;line-height:20px;color:#667085;\">").Append(EscapeHtml(T(idioma, "Informe.Pie"))).Append("</p>");

        // The content sits in a centred table 600 pixels wide that narrows through max-width on
        // small screens, inside a full-width grey background.
        return "<!DOCTYPE html><html lang=\"" + idioma + "\"><head><meta charset=\"UTF-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>"
            + EscapeHtml(titulo) + "</title></head>"
            + "<body style=\"margin:0;padding:0;background-color:#f4f5f7;\"><table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td align=\"center\" style=\"padding:24px 12px;\">"
            + "<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"max-width:600px;width:100%;background-color:#ffffff;border-radius:6px;\"><tr><td style=\"padding:32px 36px;\">"
            + cuerpo
            + "</td></tr></table></td></tr></table></body></html>";
    }

    // ----- Piezas -----

    /// <summary>Las filas del día, en ese orden, con su proporción donde cabe.</summary>
    private static IEnumerable<(string Etiqueta, string Valor, string Proporcion)> Filas(DatosInforme d, string idioma)
    {
        // The sent row's third column shows yesterday's count instead of a percentage. Bajas,
        // errors, queue, active contacts and vetoes carry none.
        yield return (T(idioma, "Informe.Enviados"), Numero(d.EnviadosHoy, idioma), T(idioma, "Informe.Ayer", Numero(d.EnviadosAyer, idioma)));
        yield return (T(idioma, "Informe.Abiertos"), Numero(d.AbiertosHoy, idioma), Pct(d.Proporcion(d.AbiertosHoy), idioma));
        yield return (T(idioma, "Informe.Clics"), Numero(d.ClicsHoy, idioma), Pct(d.Proporcion(d.ClicsHoy), idioma));
        yield return (T(idioma, "Informe.Bajas"), Numero(d.BajasHoy, idioma), "");
        yield return (T(idioma, "Informe.Rebotes"), Numero(d.RebotesHoy, idioma), Pct(d.Proporcion(d.RebotesHoy), idioma));
        yield return (T(idioma, "Informe.Errores"), Numero(d.ErroresHoy, idioma), "");
        yield return (T(idioma, "Informe.EnCola"), Numero(d.EnCola, idioma), "");
        yield return (T(idioma, "Informe.Activos"), Numero(d.ContactosActivos, idioma), "");
        yield return (T(idioma, "Informe.Vetados"), Numero(d.Vetados, idioma), "");
    }

    /// <summary>
    /// The named cases fill in their own figure. Any other warning, such as SinAperturas or
    /// BandejaCallada, uses a key built from the enum name, for example
    /// "Informe.Atencion.SinAperturas". FrenoActivo picks its singular or plural text from the
    /// number of unresolved notices.
    /// </summary>
    private static string Atencion(DatosInforme d, AvisoInforme a, string idioma) => a switch
    {
        AvisoInforme.MuchosRebotes => T(idioma, "Informe.Atencion.MuchosRebotes", Pct(d.Proporcion(d.RebotesHoy), idioma)),
        AvisoInforme.MuchasBajas => T(idioma, "Informe.Atencion.MuchasBajas", Pct(d.Proporcion(d.BajasHoy), idioma)),
        AvisoInforme.MuchosFallos => T(idioma, "Informe.Atencion.MuchosFallos", Numero(d.ErroresHoy, idioma)),
        AvisoInforme.FrenoActivo => TextosCore.Plural(idioma, "Informe.Atencion.FrenoActivo", d.FrenosSinRevisar),
        _ => T(idioma, "Informe.Atencion." + a),
    };

    /// <summary>
    /// The title is uppercased with the report language's culture, not the thread's, then
    /// underlined with 58 dashes.
    /// </summary>
    private static void Seccion(StringBuilder t, string titulo, string idioma)
        => t.AppendLine(titulo.ToUpper(Idiomas.Cultura(idioma))).AppendLine(new string('-', 58));

    private static string Fecha(DatosInforme d, string idioma) => Formato.FechaLarga(d.Dia, Idiomas.Cultura(idioma));
    private static string Numero(int n, string idioma) => Formato.Numero(n, Idiomas.Cultura(idioma));
    /// <summary>
    /// A null proportion shows as a dash. Otherwise it is formatted with one decimal.
    /// </summary>
    private static string Pct(double? p, string idioma) => p is null ? "—" : Formato.Porcentaje(p.Value, Idiomas.Cultura(idioma), 1);
    /// <summary>
    /// The invariant culture keeps the stored day string identical whatever the process culture, so
    /// TocaAsync's string comparison matches.
    /// </summary>
    private static string Dia(System.DateTime local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shorthand for TextosCore.En, which passes the formatting arguments through.
    /// </summary>
    private static string T(string idioma, string clave, params object[] args) => TextosCore.En(idioma, clave, args);

    /// <summary>
    /// Internal rather than private, so other code in the assembly can use the same encoding.
    /// </summary>
    internal static string EscapeHtml(string s) => WebUtility.HtmlEncode(s);
}
