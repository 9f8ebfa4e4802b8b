/*
 * Scans the mailboxes of active senders that have bounce checking enabled, reads recent messages
 * and turns each recognised bounce into a Rebote. Each bounce is tied back to a sent message or
 * contact and updated on the contact record, and a report is collected per mailbox.
 * ProcesarTodosAsync loads the options once, then calls ProcesarAsync for each distinct mailbox.
 * ProcesarAsync interprets each message and runs LocalizarAsync before TratarAsync; bounces for
 * domains without mail are held back until their domains are checked as a batch. Handled message
 * UIDs pile up in a shared list and are marked read, moved or deleted in a single step at the end,
 * never in simulation.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Core.Buzones;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Rebotes;

/// <summary>
/// Orquestador de la detección de rebotes. Recorre cada buzón configurado,
/// localiza el envío al que corresponde cada rebote, clasifica el
/// contacto, registra el rebote y, si procede, marca el contacto como
/// email incorrecto cancelando sus envíos pendientes.
/// </summary>
public sealed class ProcesadorRebotes
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;
    private readonly IAccesoImap _imap;
    private readonly IProtectorSecretos _secretos;
    private readonly IPlanActual _plan;
    private readonly ComprobadorDominio _dominios;
    /// <summary>
    /// Optional; passed on to CredencialesBuzon when building the IMAP credentials, so it may be
    /// null.
    /// </summary>
    private readonly ITokensMicrosoft? _tokens;

    public ProcesadorRebotes(
        IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IAccesoImap imap,
        IProtectorSecretos secretos, IPlanActual plan, ComprobadorDominio dominios,
        ITokensMicrosoft? tokens = null)
    {
        _fabrica = fabrica;
        _reloj = reloj;
        _imap = imap;
        _secretos = secretos;
        _plan = plan;
        _dominios = dominios;
        _tokens = tokens;
    }

    /// <summary>
    /// Receives localized progress text through Avisar; with no subscribers nothing is raised.
    /// </summary>
    public event EventHandler<string>? Progreso;

    /// <summary>
    /// Buzones con detección de rebotes activada y buzón configurado.
    /// Si varios remitentes comparten buzón, se revisa una sola vez y el
    /// resultado se reparte entre todos los remitentes dueños.
    /// </summary>
    public async Task<List<(Remitente Principal, List<Remitente> Remitentes)>> BuzonesARevisarAsync(
        CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Ordering by Id makes the lowest-Id sender of each shared mailbox the principal chosen by
        // g.First().
        var remitentes = await bd.Remitentes.AsNoTracking()
            .Where(r => r.Activo && r.RevisarRebotes).OrderBy(r => r.Id)
            .ToListAsync(ct);
        // TieneBuzonConfigurado is applied after loading. Senders with the same ClaveBuzon
        // collapse into one group, so a mailbox is opened only once.
        return remitentes
            .Where(r => r.TieneBuzonConfigurado)
            .GroupBy(r => r.ClaveBuzon)
            .Select(g => (g.First(), g.ToList()))
            .ToList();
    }

    /// <summary>
    /// Procesa todos los buzones. <paramref name="soloSimulacion"/>
    /// permite repetir el test cuantas veces se quiera sin tocar nada.
    /// </summary>
    public async Task<List<InformeRebotes>> ProcesarTodosAsync(
        bool soloSimulacion, CancellationToken ct = default)
    {
        // The plan check runs before any database or IMAP work, so a non-Pro plan does nothing at
        // all.
        _plan.ExigirPro(FuncionPro.Rebotes);
        OpcionesRebotes opciones;
        // This context only loads the options and is disposed before the mailboxes are processed;
        // each ProcesarAsync opens its own.
        await using (var bd = await _fabrica.CreateDbContextAsync(ct))
            opciones = await OpcionesRebotes.CargarAsync(new Ajustes(bd), soloSimulacion, ct);

        var informes = new List<InformeRebotes>();
        // Only the principal is processed; the list of sharing senders is not used here.
        foreach (var (principal, _) in await BuzonesARevisarAsync(ct))
        {
            try
            {
                // A failing mailbox becomes a report holding a single error, and the loop moves on
                // to the rest. Cancellation is not caught, so it still stops the whole run.
                informes.Add(await ProcesarAsync(principal, opciones, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var informe = new InformeRebotes
                {
                    Buzon = principal.ImapUsuario ?? "",
                    Simulacion = soloSimulacion
                };
                informe.Errores.Add(TextosCore.Interfaz("Rebotes.NoSePudoAbrir",
                    principal.ImapUsuario, ex.Message));
                informes.Add(informe);
            }
        }
        return informes;
    }

    public async Task<InformeRebotes> ProcesarAsync(Remitente remitente, OpcionesRebotes op,
        CancellationToken ct = default)
    {
        _plan.ExigirPro(FuncionPro.Rebotes);
        var informe = new InformeRebotes
        {
            Buzon = remitente.ImapUsuario ?? "",
            Simulacion = op.SoloSimulacion
        };

        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Shares the same context as the localization queries. All contact updates for this
        // mailbox therefore go through one context.
        var gestor = new GestorContactos(bd, _reloj, _plan);

        // Dominios de los remitentes propios, para que el intérprete no
        // los confunda con la dirección a la que se mandó el envío.
        var dominiosPropios = (await bd.Remitentes.AsNoTracking()
                .Select(r => r.EmailDe).ToListAsync(ct))
            .Select(ValidadorEmail.DominioDe).Where(d => d.Length > 0).Distinct().ToList();

        // With simulation or NoTocar the mailbox opens read-only, because no message will be
        // cleaned afterwards.
        var soloLectura = op.SoloSimulacion || op.Accion == AccionRebote.NoTocar;
        await using var buzon = await _imap.AbrirAsync(
            ConexionImap.De(remitente,
                await CredencialesBuzon.ImapAsync(remitente, _secretos, _tokens, ct)), soloLectura, ct);

        // The look-back window is at least one day. For example, DiasAtras 0 or -3 both give
        // yesterday at this time, and DiasAtras 7 gives seven days back.
        var desde = _reloj.GetUtcNow().UtcDateTime.AddDays(-Math.Max(1, op.DiasAtras));
        var uids = await buzon.DesdeAsync(desde, ct);
        Avisar("Rebotes.Progreso.Inicio", uids.Count, remitente.ImapCarpeta);

        // aTratar collects the UIDs for the final cleanup. yaTratados keeps a contact from being
        // acted on twice in the same run, and pendientesDns holds bounces waiting for the batch
        // domain check.
        var aTratar = new List<uint>();
        var yaTratados = new HashSet<int>();
        var pendientesDns = new List<Rebote>();

        foreach (var uid in uids)
        {
            ct.ThrowIfCancellationRequested();
            informe.MensajesRevisados++;

            MimeKit.MimeMessage mensaje;
            // A message that cannot be read still counts as reviewed. The error is recorded and
            // the loop goes on.
            try { mensaje = await buzon.LeerAsync(uid, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                informe.Errores.Add(TextosCore.Interfaz("Rebotes.NoSePudoLeer", uid, ex.Message));
                continue;
            }

            // FueEnviadaA lets the interpreter keep only addresses this database has actually sent
            // to.
            var rebote = InterpretadorRebotes.Interpretar(mensaje,
                email => FueEnviadaA(bd, email), dominiosPropios);
            if (rebote is null) { informe.NoReconocidos++; continue; }
            // The UID is kept on the bounce so that TratarAsync can queue it for cleanup.
            rebote.Uid = uid;
            informe.RebotesDetectados++;

            // Localization must come before TratarAsync, which depends on IdContacto and IdEnvio
            // being set.
            await LocalizarAsync(bd, rebote, ct);
            foreach (var aviso in InterpretadorRebotes.AvisosDeConfiguracion(rebote))
            {
                // Una lista negra se agrupa por dominio; el resto, una por aviso.
                if (aviso == AvisoRebote.ListaNegra)
                    informe.Bloqueos.TryAdd(InterpretadorRebotes.DominioDe(rebote.Email),
                        Recortar(rebote.Diagnostico, 140));
                else
                    informe.AvisosConfiguracion.Add(aviso);
            }

            if (rebote.Tipo == TipoRebote.DominioSinCorreo && op.ComprobarDominios)
                // Para esta clase no se trata uno a uno: primero se
                // comprueban los dominios distintos de todo el lote, en
                // paralelo, y sólo después se clasifica cada contacto.
                pendientesDns.Add(rebote);
            else
                await TratarAsync(gestor, rebote, op, informe, yaTratados, aTratar, ct);

            // Every recognised bounce goes into the report whatever its outcome, including those
            // still waiting for DNS.
            informe.Rebotes.Add(rebote);
            // Progress is reported every 100 reviewed messages, counting unreadable and
            // unrecognised ones as well.
            if (informe.MensajesRevisados % 100 == 0)
                Avisar("Rebotes.Progreso.Revisados", informe.MensajesRevisados,
                    informe.RebotesDetectados);
        }

        if (pendientesDns.Count > 0)
        {
            // Bounces that share a domain are checked once. For example, three bounces at the same
            // domain yield one entry.
            var dominios = pendientesDns.Select(r => InterpretadorRebotes.DominioDe(r.Email))
                .Distinct().ToList();
            Avisar("Rebotes.Progreso.Dns", dominios.Count);
            // Checks every distinct domain concurrently, bounded by ALaVez. Each held-back bounce
            // is then classified through TratarAsync.
            await _dominios.ComprobarVariosAsync(dominios, null, ComprobadorDominio.ALaVez, ct);
            foreach (var rebote in pendientesDns)
                await TratarAsync(gestor, rebote, op, informe, yaTratados, aTratar, ct);
            Avisar("Rebotes.Progreso.DominiosMuertos", informe.DominiosMuertos, dominios.Count);
        }

        // Limpieza de los mensajes tratados en el buzón. Nunca en simulación.
        if (!op.SoloSimulacion && aTratar.Count > 0)
        {
            // A cleanup failure is added to the errors without losing the rest of the report.
            // MensajesTratados keeps its earlier value in that case.
            try
            {
                switch (op.Accion)
                {
                    case AccionRebote.MarcarLeido:
                        await buzon.MarcarLeidosAsync(aTratar, ct); break;
                    case AccionRebote.MoverACarpeta:
                        // An empty CarpetaDestino falls back to the localized default folder name.
                        await buzon.MoverAsync(aTratar,
                            op.CarpetaDestino.Length > 0
                                ? op.CarpetaDestino : TextosCore.Interfaz("Rebotes.CarpetaDestino"), ct);
                        break;
                    case AccionRebote.Borrar:
                        await buzon.BorrarAsync(aTratar, ct); break;
                }
                informe.MensajesTratados = aTratar.Count;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                informe.Errores.Add(TextosCore.Interfaz("Rebotes.NoSePudoLimpiar", ex.Message));
            }
        }

        return informe;
    }

    /// <summary>
    /// Decide y aplica la política de un rebote ya localizado
    /// (<see cref="LocalizarAsync"/>) y, para los que procede, marca o
    /// reclasifica el contacto.
    /// </summary>
    private async Task TratarAsync(GestorContactos gestor, Rebote rebote, OpcionesRebotes op,
        InformeRebotes informe, HashSet<int> yaTratados, List<uint> aTratar, CancellationToken ct)
    {
        // Los dominios que están muertos de verdad son permanentes, por
        // mucho que DSN se empeñe en llamarles transitorios.
        if (rebote.Tipo == TipoRebote.DominioSinCorreo)
        {
            // With domain checking off the state is Desconocido. The type then stays
            // DominioSinCorreo, which ends as DominioSinConfirmar and is never cleaned from the
            // mailbox.
            var comprobacion = op.ComprobarDominios
                ? await _dominios.ComprobarCorreoAsync(rebote.Email, ct)
                : EstadoDominio.Desconocido;
            rebote.Comprobacion = ComprobadorDominio.Explicacion(comprobacion);
            // "Sin correo" y también "servidor muerto": en cuanto no hay
            // dirección en la que recibir, el contacto está muerto.
            if (comprobacion is EstadoDominio.SinCorreo or EstadoDominio.NoExiste)
            {
                informe.DominiosMuertos++;
                rebote.Tipo = TipoRebote.BuzonInexistente;
            }
            else if (comprobacion == EstadoDominio.Contactable)
                rebote.Tipo = TipoRebote.ServidorNoResponde;
        }

        // Only full mailboxes or unresponsive servers whose policy does not unsubscribe them count
        // as soft.
        var blando = rebote.Tipo is TipoRebote.BuzonLleno or TipoRebote.ServidorNoResponde
                     && !rebote.SeDaDeBaja(op.Politica);

        // The branch order matters. A missing contact wins over every other case, and a domain
        // still unconfirmed wins over the soft and hard cases.
        if (rebote.IdContacto == 0)
        {
            informe.SinContacto++;
            rebote.Resultado = ResultadoRebote.SinContacto;
        }
        else if (rebote.Tipo == TipoRebote.DominioSinCorreo)
        {
            informe.NoAccionables++;
            rebote.Resultado = ResultadoRebote.DominioSinConfirmar;
        }
        else if (blando)
        {
            informe.NoAccionables++;
            var motivo = TextosCore.Interfaz("Rebote.Tipo." + rebote.Tipo) + ": " + rebote.Codigo;
            if (op.SoloSimulacion) rebote.Resultado = ResultadoRebote.SeTrataria;
            else if (!yaTratados.Add(-rebote.IdContacto)) rebote.Resultado = ResultadoRebote.YaAnotado;
            else
            {
                // Records the soft bounce against the address. Once the count goes past
                // UmbralRebotesBlandos the contact is marked, and the cancelled sends are added to
                // the report.
                var b = await gestor.RegistrarReboteBlandoAsync(rebote.Email, motivo,
                    op.UmbralRebotesBlandos, ct);
                if (b.Encontrado) informe.RebotesBlandos++;
                if (b.Superado)
                {
                    informe.ContactosMarcados++;
                    informe.EnviosCancelados += b.EnviosCancelados;
                    rebote.Resultado = ResultadoRebote.MarcadoTrasVarios;
                }
                else rebote.Resultado = ResultadoRebote.RebotesAnotados;
            }
        }
        else if (!rebote.SeDaDeBaja(op.Politica))
        {
            informe.NoAccionables++;
            rebote.Resultado = rebote.Tipo == TipoRebote.Temporal
                ? ResultadoRebote.Temporal : ResultadoRebote.NoSeDaDeBaja;
        }
        else
        {
            informe.Accionables++;
            if (op.SoloSimulacion) rebote.Resultado = ResultadoRebote.SeDaria;
            else if (!yaTratados.Add(rebote.IdContacto)) rebote.Resultado = ResultadoRebote.Agrupado;
            else
            {
                // The reason starts with the code, followed by the domain explanation if there is
                // one. Otherwise it uses the diagnostic, collapsed and cut to 120 characters.
                var motivo = rebote.Codigo + " "
                    + (rebote.Comprobacion.Length > 0 ? rebote.Comprobacion : Recortar(rebote.Diagnostico, 120));
                // A zero IdEnvio is passed as null, meaning no particular send is linked.
                var r = await gestor.MarcarEmailIncorrectoAsync(rebote.Email,
                    TextosCore.Interfaz("Rebote.Recibido", motivo.Trim()),
                    rebote.IdEnvio > 0 ? rebote.IdEnvio : null,
                    EstadoContacto.RebotadoDuro, ct);
                informe.ContactosMarcados++;
                if (r.YaEstaba) informe.YaEstabanDeBaja++;
                informe.EnviosCancelados += r.EnviosCancelados;
                rebote.Resultado = r.YaEstaba
                    ? ResultadoRebote.YaEstabaDeBaja : ResultadoRebote.DadoDeBaja;
            }
        }

        // Sólo se borran de la bandeja los que no se van a revisar más
        // y los ya tratados.
        var limpiar = rebote.Resultado is ResultadoRebote.RebotesAnotados
            or ResultadoRebote.MarcadoTrasVarios or ResultadoRebote.YaAnotado
            or ResultadoRebote.Agrupado or ResultadoRebote.DadoDeBaja or ResultadoRebote.YaEstabaDeBaja;
        // LimpiarTodoLoEntendido widens cleanup to every classified bounce. Unconfirmed domains
        // and NoTocar never queue a UID.
        if (op.Accion != AccionRebote.NoTocar
            && rebote.Tipo != TipoRebote.DominioSinCorreo
            && (op.LimpiarTodoLoEntendido || limpiar))
            aTratar.Add(rebote.Uid);
    }

    /// <summary>
    /// Localiza el envío al que corresponde un rebote: primero por
    /// Message-ID original y, si no, por la dirección que rebotó.
    /// </summary>
    public static async Task LocalizarAsync(ContextoLocal bd, Rebote rebote,
        CancellationToken ct = default)
    {
        if (rebote.MessageIdOriginal.Length > 0)
        {
            // Strips angle brackets and spaces so the Id matches the stored form. For example,
            // "<abc@host>" becomes "abc@host".
            var id = rebote.MessageIdOriginal.Trim('<', '>', ' ');
            var envio = await bd.Envios.AsNoTracking()
                .Where(e => e.MessageId == id)
                .Select(e => new { e.Id, e.IdContacto, e.Email })
                .FirstOrDefaultAsync(ct);
            if (envio is not null)
            {
                rebote.IdEnvio = envio.Id;
                rebote.IdContacto = envio.IdContacto;
                // When the bounce names a different address than the one sent to, the rejected
                // address is kept apart. Email then takes the address actually sent, which is the
                // one the contact handling uses.
                if (!envio.Email.Equals(rebote.Email, StringComparison.OrdinalIgnoreCase))
                {
                    rebote.EmailRechazado = rebote.Email;
                    rebote.Email = envio.Email;
                }
                return;
            }
        }
        // Without a Message-ID match or an address, the bounce stays with IdContacto 0 and is
        // later counted as having no contact.
        if (rebote.Email.Length == 0) return;

        var norm = ValidadorEmail.Normalizar(rebote.Email);
        // FirstOrDefaultAsync returns 0 when no contact has this normalized address.
        var idContacto = await bd.Contactos.AsNoTracking()
            .Where(c => c.EmailNorm == norm).Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (idContacto == 0) return;
        rebote.IdContacto = idContacto;
        // Picks the most recent sent message to this contact, with the higher Id breaking ties on
        // the same date. The result is 0 when nothing was sent.
        rebote.IdEnvio = await bd.Envios.AsNoTracking()
            .Where(e => e.IdContacto == idContacto && e.Estado == EstadoEnvio.Enviado)
            .OrderByDescending(e => e.FechaEnvio).ThenByDescending(e => e.Id)
            .Select(e => e.Id).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Runs synchronously because the interpreter calls it as a plain predicate. It is true when
    /// any contact with this normalized address has any send at all.
    /// </summary>
    private static bool FueEnviadaA(ContextoLocal bd, string email)
    {
        var norm = ValidadorEmail.Normalizar(email);
        return bd.Contactos.Where(c => c.EmailNorm == norm)
            .Any(c => bd.Envios.Any(e => e.IdContacto == c.Id));
    }

    private void Avisar(string clave, params object?[] argumentos)
        => Progreso?.Invoke(this, TextosCore.Interfaz(clave, argumentos));

    /// <summary>
    /// Collapses every run of whitespace, line breaks included, into one space and then cuts to
    /// maximo characters. For example, "a\n   b" becomes "a b", and null gives an empty string.
    /// </summary>
    private static string Recortar(string texto, int maximo)
    {
        texto = string.Join(' ', (texto ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return texto.Length <= maximo ? texto : texto[..maximo];
    }
}
