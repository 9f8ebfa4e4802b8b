using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Buzones;
using Galritor.Core.Seguridad;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Respuestas
{
    /// <summary>
    /// Detector de respuestas: revisa los buzones IMAP de los remitentes y mira si algún
    /// correo entrante es la respuesta a un envío hecho desde Galritor.
    ///
    /// El cruce se hace por el encabezado <c>References</c> (o <c>In-Reply-To</c>): el
    /// cliente del destinatario copia el <c>Message-ID</c> de nuestro correo, así que
    /// nuestro campo <c>Envio.MessageId</c> aparece entre esas referencias. Si no casa
    /// ninguno, se busca un envío reciente al mismo destinatario. Las respuestas
    /// automáticas (vacaciones, avisos del sistema, listas de correo) se ignoran.
    ///
    /// Cuando casa, anota la respuesta en <see cref="Respuesta"/>, pone la fecha en el envío y
    /// en el contacto, y actúa según la opción <see cref="Campana.AlResponder"/> de la
    /// secuencia del envío: puede dar de baja al destinatario en esa secuencia o en todas
    /// las suyas.
    /// </summary>
    public sealed partial class DetectorRespuestas
    {
        /// <summary>Días hacia atrás que se buscan respuestas la primera vez que se revisa un buzón.</summary>
        public const int DiasPrimeraRevision = 7;

        /// <summary>Antigüedad máxima de un envío para considerarlo "a la espera" de respuesta.</summary>
        public const int DiasEnvioReciente = 30;

        private readonly IDbContextFactory<ContextoLocal> fabrica;
        private readonly TimeProvider reloj;
        private readonly IAccesoImap imap;
        private readonly IProtectorSecretos secretos;
        private readonly IPlanActual plan;
        private readonly ITokensMicrosoft? tokens;

        public DetectorRespuestas(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj,
                                  IAccesoImap imap, IProtectorSecretos secretos, IPlanActual plan,
                                  ITokensMicrosoft? tokens = null)
        {
            this.fabrica = fabrica;
            this.reloj = reloj;
            this.imap = imap;
            this.secretos = secretos;
            this.plan = plan;
            this.tokens = tokens;
        }

        /// <summary>Aviso por cada respuesta detectada que se registra por primera vez.</summary>
        public event EventHandler<RespuestaDetectada>? Respondio;

        /// <summary>
        /// Revisa los buzones de los remitentes activos que tienen buzón configurado, una vez
        /// por buzón aunque lo compartan varios remitentes. Un buzón que falla se anota en los
        /// errores del informe y no detiene la revisión de los demás.
        /// </summary>
        public async Task<InformeRespuestas> RevisarAsync(CancellationToken ct = default)
        {
            plan.ExigirPro(FuncionPro.Respuestas);
            var informe = new InformeRespuestas();

            List<Remitente> remitentes;
            await using (var bd = await fabrica.CreateDbContextAsync(ct))
            {
                remitentes = await bd.Remitentes.AsNoTracking()
                                     .Where(r => r.Activo)
                                     .OrderBy(r => r.Id)
                                     .ToListAsync(ct);
            }

            foreach (var buzon in remitentes.Where(r => r.TieneBuzonConfigurado)
                                            .GroupBy(r => r.ClaveBuzon).Select(g => g.First()))
            {
                try
                {
                    await RevisarBuzonAsync(buzon, remitentes, informe, ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    informe.Errores.Add(TextosCore.Interfaz("Rebotes.NoSePudoAbrir",
                        buzon.ImapUsuario, e.Message));
                }
            }

            return informe;
        }

        private async Task RevisarBuzonAsync(Remitente remitente, List<Remitente> todos,
                                             InformeRespuestas informe, CancellationToken ct)
        {
            await using var bd = await fabrica.CreateDbContextAsync(ct);
            var ajustes = new Ajustes(bd);
            string claveUltima = "Respuestas.Ultima." + remitente.Id.ToString(CultureInfo.InvariantCulture);
            var ahora = reloj.GetUtcNow().UtcDateTime;

            DateTime desde = DateTime.TryParse(await ajustes.TextoAsync(claveUltima, ct),
                                               CultureInfo.InvariantCulture,
                                               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                               out var u)
                ? u.AddDays(-1)   // solapamiento de un día, por si el servidor ordena por hora local
                : ahora.AddDays(-DiasPrimeraRevision);

            // Todas las direcciones propias de los remitentes (De, responder a, bajas y la
            // cuenta IMAP): los correos que vienen de ellas no son respuestas de destinatarios.
            var propias = todos
                .SelectMany(r => new[] { r.EmailDe, r.EmailResponder, r.EmailBajas, r.ImapUsuario })
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(ValidadorEmail.Normalizar)
                .ToHashSet(StringComparer.Ordinal);

            await using var imapBuzon = await imap.AbrirAsync(
                ConexionImap.De(remitente, await CredencialesBuzon.ImapAsync(remitente, secretos, tokens, ct)), true, ct);
            var uids = await imapBuzon.DesdeAsync(desde, ct);
            var mensajes = await imapBuzon.ResumenesAsync(uids, ct);

            foreach (var mensaje in mensajes)
            {
                ct.ThrowIfCancellationRequested();
                informe.MensajesRevisados++;

                string de = ValidadorEmail.Normalizar(mensaje.De);
                if (de.Length == 0 || propias.Contains(de) || EsDelSistema(de))
                    continue;

                if (EsAutomatica(mensaje.Cabeceras, mensaje.Asunto))
                {
                    informe.Automaticas++;
                    continue;
                }

                string id = string.IsNullOrWhiteSpace(mensaje.MessageId)
                    ? mensaje.Uid + "." + remitente.ClaveBuzon
                    : mensaje.MessageId.Trim('<', '>', ' ');
                if (await bd.Respuestas.AnyAsync(r => r.MessageId == id, ct)) { informe.YaConocidas++; continue; }

                var envio = await EnvioRespondidoAsync(bd, mensaje, de, ahora, ct);
                if (envio is null) continue;

                var detectada = await RegistrarAsync(bd, envio, mensaje, id, ct);
                informe.Detectadas.Add(detectada);
                Respondio?.Invoke(this, detectada);
            }

            await ajustes.GuardarAsync(claveUltima, ahora.ToString("O", CultureInfo.InvariantCulture), ct);
        }

        /// <summary>
        /// El envío al que contesta el mensaje, o null si no se le puede atribuir a nadie.
        /// Primero el cruce exacto (In-Reply-To / References contra <see cref="Envio.MessageId"/>);
        /// y, si no hay cruce, el envío más reciente al mismo destinatario en los últimos
        /// 30 días que sigue a la espera de respuesta.
        /// </summary>
        private static async Task<Envio?> EnvioRespondidoAsync(ContextoLocal bd, ResumenMensaje m,
                                                               string de, DateTime ahora, CancellationToken ct)
        {
            var citados = m.References
                .Append(m.InReplyTo ?? "")
                .Select(r => r.Trim('<', '>', ' '))
                .Where(r => r.Length > 0)
                .Distinct()
                .ToList();

            if (citados.Count > 0)
            {
                var porCruce = await bd.Envios.AsNoTracking()
                    .Where(e => e.MessageId != null && citados.Contains(e.MessageId))
                    .OrderByDescending(e => e.FechaEnvio)
                    .FirstOrDefaultAsync(ct);
                if (porCruce is not null) return porCruce;
            }

            // Sin cruce: aproximación por correo y fecha. Solo entre los que están a la
            // espera (Enviado) y recientes, para no atribuir a un envío antiguo una
            // respuesta de hoy. Si hay varios, gana el último.
            var reciente = ahora.AddDays(-DiasEnvioReciente);
            return await bd.Envios.AsNoTracking()
                .Where(e => e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= reciente)
                .Join(bd.Contactos.Where(c => c.EmailNorm == de),
                      e => e.IdContacto, c => c.Id, (e, c) => e)
                .OrderByDescending(e => e.FechaEnvio).ThenByDescending(e => e.Id)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>Anota la respuesta, pone la fecha en el envío y en el contacto, y actúa según la secuencia.</summary>
        private async Task<RespuestaDetectada> RegistrarAsync(ContextoLocal bd, Envio envio,
                                                              ResumenMensaje m, string messageId,
                                                              CancellationToken ct)
        {
            var fecha = m.Fecha == default ? reloj.GetUtcNow().UtcDateTime : m.Fecha;

            bd.Respuestas.Add(new Respuesta
            {
                IdEnvio    = envio.Id,
                IdContacto = envio.IdContacto,
                Fecha      = fecha,
                Asunto     = Recortar(m.Asunto, 300),
                MessageId  = messageId
            });
            await bd.SaveChangesAsync(ct);

            // El envío lleva la fecha de la primera respuesta. Solo si no la tenía ya: otro
            // correo que casa con el mismo envío ha podido procesarse antes.
            await bd.Envios
                .Where(e => e.Id == envio.Id && e.FechaRespuesta == null)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.FechaRespuesta, fecha), ct);

            // El contacto recuerda cuándo respondió por última vez.
            // Gana la respuesta más reciente, también si llegan sin orden.
            await bd.Contactos
                .Where(c => c.Id == envio.IdContacto
                         && (c.UltimaRespuesta == null || c.UltimaRespuesta < fecha))
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.UltimaRespuesta, fecha), ct);

            // La actuación depende de la secuencia de la que salió el envío: puede dar de
            // baja al destinatario en esa secuencia o en todas sus suscripciones activas.
            var salida = await bd.Campanas.AsNoTracking()
                                  .Where(c => c.Id == envio.IdCampana)
                                  .Select(c => c.AlResponder)
                                  .FirstAsync(ct);

            var gestor = new GestorContactos(bd, reloj, plan);
            string motivo = TextosCore.Interfaz("Respuestas.Motivo");
            switch (salida)
            {
                case SalidaAlResponder.DeEstaCampana:
                    await gestor.DessuscribirAsync(envio.IdCampana, [envio.IdContacto], motivo, ct);
                    break;

                case SalidaAlResponder.DeTodas:
                    var secuencias = await bd.Suscripciones
                        .Where(s => s.IdContacto == envio.IdContacto && s.Activa)
                        .Select(s => s.IdCampana)
                        .ToListAsync(ct);
                    foreach (int id in secuencias)
                        await gestor.DessuscribirAsync(id, [envio.IdContacto], motivo, ct);
                    break;
            }

            string nombre = await bd.Contactos.AsNoTracking()
                .Where(c => c.Id == envio.IdContacto)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync(ct);

            return new RespuestaDetectada(envio.IdContacto, envio.Email, nombre,
                envio.Id, envio.IdCampana, m.Asunto, fecha, salida);
        }

        /// <summary>
        /// ¿Es un aviso automático (vacaciones, lista de correo...)?
        /// La RFC lo marca con <c>Auto-Submitted</c>; otros clientes lo indican con
        /// <c>Precedence</c>, <c>X-Autoreply</c> y <c>X-Autorespond</c>; y las listas de
        /// correo con <c>List-Id</c> o <c>List-Unsubscribe</c>.
        /// </summary>
        public static bool EsAutomatica(HeaderList cabeceras, string asunto)
        {
            string auto = cabeceras[HeaderId.AutoSubmitted];
            if (!string.IsNullOrWhiteSpace(auto) &&
                !auto.Trim().StartsWith("no", StringComparison.OrdinalIgnoreCase))
                return true;

            if (cabeceras.Contains("X-Autoreply") || cabeceras.Contains("X-Autorespond"))
                return true;

            if (cabeceras["Precedence"] is { } precedencia &&
                precedencia.Trim().ToLowerInvariant() is "auto_reply" or "bulk" or "junk" or "list")
                return true;

            if (cabeceras.Contains(HeaderId.ListId) || cabeceras.Contains(HeaderId.ListUnsubscribe))
                return true;

            // Último recurso, por si el aviso ha llegado sin una sola marca técnica.
            return AsuntoAutomatico().IsMatch(asunto ?? "");
        }

        private static bool EsDelSistema(string email) =>
            email.StartsWith("mailer-daemon@", StringComparison.Ordinal) ||
            email.StartsWith("postmaster@", StringComparison.Ordinal) ||
            email.StartsWith("no-reply@", StringComparison.Ordinal) ||
            email.StartsWith("noreply@", StringComparison.Ordinal);

        private static string Recortar(string s, int n) => s.Length <= n ? s : s[..n];

        /// <summary>Asuntos de avisos de fuera de la oficina y respuestas automáticas.</summary>
        [GeneratedRegex(@"fuera\s+de\s+(la\s+)?oficina|respuesta\s+autom[áa]tica|out\s+of\s+(the\s+)?office|automatic\s+reply|auto[-\s]?reply|\babsence\b|r[ée]ponse\s+automatique|\bassente\b|risposta\s+automatica|fuori\s+ufficio|abwesenheit|automatische\s+antwort|au[sß]er\s+haus",
                  RegexOptions.IgnoreCase)]
        private static partial Regex AsuntoAutomatico();
    }
}
