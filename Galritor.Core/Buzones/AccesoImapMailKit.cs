/*
 * Opens an IMAP mailbox through MailKit by connecting with the configured security mode,
 * authenticating with a password or an OAuth2 token, finding the folder and opening it. The live
 * client and folder are then handed to a private mailbox object, which owns both until it is
 * disposed. ProbarAsync runs the same connect, authenticate and open sequence with a shorter
 * timeout. It reports the message count and up to 30 folder names, and any failure other than
 * cancellation becomes a failed result. The mailbox object works only with UIDs: it searches by
 * delivery date, fetches summaries, reads, flags, moves and deletes messages.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Galritor.Core.Envios;

namespace Galritor.Core.Buzones;

/// <summary>
/// Acceso al buzón por IMAP con MailKit. Conecta y se autentica al abrir; la conexión queda viva
/// hasta que se libera el buzón.
/// </summary>
public sealed class AccesoImapMailKit : IAccesoImap
{
    public async Task<IBuzonCorreo> AbrirAsync(ConexionImap conexion, bool soloLectura,
        CancellationToken ct)
    {
        // Timeout is in milliseconds, so each operation gets 120 s. The client outlives this
        // method: on success its ownership passes to BuzonImap, which disposes it.
        var cliente = new ImapClient { Timeout = 120_000 };
        try
        {
            await cliente.ConnectAsync(conexion.Servidor, conexion.Puerto,
                EntregaMailKit.Seguridad(conexion.Seguridad), ct);
            await AutenticarAsync(cliente, conexion, ct);
            var carpeta = await CarpetaAsync(cliente, conexion.Carpeta, ct);
            await carpeta.OpenAsync(soloLectura ? FolderAccess.ReadOnly : FolderAccess.ReadWrite,
                ct);
            return new BuzonImap(cliente, carpeta);
        }
        catch
        {
            // A failure in connecting, authenticating, finding the folder or opening it must
            // release the connection here, because no BuzonImap exists yet to dispose it.
            cliente.Dispose();
            throw;
        }
    }

    public async Task<PruebaImap> ProbarAsync(ConexionImap conexion, CancellationToken ct)
    {
        try
        {
            using var cliente = new ImapClient { Timeout = 30_000 };
            await cliente.ConnectAsync(conexion.Servidor, conexion.Puerto,
                EntregaMailKit.Seguridad(conexion.Seguridad), ct);
            await AutenticarAsync(cliente, conexion, ct);
            var carpeta = await CarpetaAsync(cliente, conexion.Carpeta, ct);
            await carpeta.OpenAsync(FolderAccess.ReadOnly, ct);
            var total = carpeta.Count;

            // Only folders of the first personal namespace are listed, capped at 30 names.
            var carpetas = (await cliente.GetFoldersAsync(cliente.PersonalNamespaces[0],
                    cancellationToken: ct))
                .Select(c => c.FullName).Take(30).ToList();
            await cliente.DisconnectAsync(true, ct);
            return new PruebaImap(true, total, carpetas, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates. Every other exception becomes a failed test that
            // carries the exception message instead of throwing.
            return new PruebaImap(false, 0, Array.Empty<string>(), ex.Message, Fallos.De(ex));
        }
    }

    private static Task AutenticarAsync(ImapClient cliente, ConexionImap conexion,
        CancellationToken ct)
    {
        // In OAuth2 mode the Contrasena value is sent as the access token through SASL XOAUTH2
        // rather than as a password.
        return conexion.OAuth2
            ? cliente.AuthenticateAsync(
                new SaslMechanismOAuth2(conexion.Usuario, conexion.Contrasena), ct)
            : cliente.AuthenticateAsync(conexion.Usuario, conexion.Contrasena, ct);
    }

    private static async Task<IMailFolder> CarpetaAsync(ImapClient cliente, string? nombre,
        CancellationToken ct)
    {
        // A blank name or "INBOX" in any letter case maps to the client's Inbox. Any other name
        // goes through a server lookup.
        return string.IsNullOrWhiteSpace(nombre) ||
               nombre.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
            ? cliente.Inbox
            : await cliente.GetFolderAsync(nombre, ct);
    }

    private sealed class BuzonImap(ImapClient cliente, IMailFolder carpeta)
        : IBuzonCorreo
    {
        public async Task<IReadOnlyList<uint>> DesdeAsync(DateTime desdeUtc, CancellationToken ct)
        {
            // Only the date part of desdeUtc is kept, so the search has whole-day granularity. A
            // cut-off of 15:30 can also return messages delivered earlier that same day.
            var ids = await carpeta.SearchAsync(SearchQuery.DeliveredAfter(desdeUtc.Date), ct);
            return ids.Select(u => u.Id).ToList();
        }

        public async Task<IReadOnlyList<ResumenMensaje>> ResumenesAsync(IReadOnlyList<uint> uids,
            CancellationToken ct)
        {
            // An empty list returns at once, with no round trip to the server.
            if (uids.Count == 0)
            {
                return [];
            }

            var resumenes = await carpeta.FetchAsync(Ids(uids), new FetchRequest(
                MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate |
                MessageSummaryItems.Envelope | MessageSummaryItems.Headers), ct);
            // The date falls back from the internal date to the envelope date, then to
            // DateTimeOffset.MinValue. A missing sender or subject becomes an empty string, and
            // missing references become an empty list.
            return resumenes.Select(r =>
                new ResumenMensaje(r.UniqueId.Id,
                    (r.InternalDate ?? r.Envelope?.Date ?? DateTimeOffset.MinValue).UtcDateTime,
                    r.Envelope?.From.Mailboxes.FirstOrDefault()?.Address ?? "",
                    r.Envelope?.Subject ?? "",
                    r.Envelope?.MessageId,
                    r.Envelope?.InReplyTo,
                    r.References?.ToList() ?? [],
                    r.Headers ?? new HeaderList())).ToList();
        }

        public Task<MimeMessage> LeerAsync(uint uid, CancellationToken ct)
        {
            return carpeta.GetMessageAsync(new UniqueId(uid), ct);
        }

        public Task MarcarLeidosAsync(IReadOnlyList<uint> uids, CancellationToken ct)
        {
            // A silent store adds the Seen flag without asking the server to echo back the updated
            // flags.
            return carpeta.StoreAsync(Ids(uids),
                new StoreFlagsRequest(StoreAction.Add, MessageFlags.Seen) { Silent = true }, ct);
        }

        public async Task MoverAsync(IReadOnlyList<uint> uids, string nombre, CancellationToken ct)
        {
            IMailFolder destino;
            try
            {
                destino = await cliente.GetFolderAsync(nombre, ct);
            }
            catch (FolderNotFoundException)
            {
                // MailKit throws FolderNotFoundException for a missing target. The folder is then
                // created under the root of the first personal namespace, with true meaning it can
                // hold messages. A null result becomes an InvalidOperationException with localized
                // text.
                destino = await cliente.GetFolder(cliente.PersonalNamespaces[0])
                              .CreateAsync(nombre, true, ct)
                          ?? throw new InvalidOperationException(
                              TextosCore.Interfaz("Rebotes.NoSePudoCrearCarpeta", nombre));
            }

            await carpeta.MoveToAsync(Ids(uids), destino, ct);
        }

        public async Task BorrarAsync(IReadOnlyList<uint> uids, CancellationToken ct)
        {
            var ids = Ids(uids);
            // The messages are flagged Deleted and then only these UIDs are expunged, so other
            // messages already marked Deleted in the folder stay.
            await carpeta.StoreAsync(ids,
                new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true }, ct);
            await carpeta.ExpungeAsync(ids, ct);
        }

        public async ValueTask DisposeAsync()
        {
            // Connection and protocol errors while closing or logging out are swallowed, so that
            // disposal always reaches Dispose even when the server has already dropped the link.
            try
            {
                if (carpeta.IsOpen)
                {
                    await carpeta.CloseAsync();
                }

                await cliente.DisconnectAsync(true);
            }
            catch (Exception ex) when (ex is IOException or ImapProtocolException
                                           or ImapCommandException or OperationCanceledException)
            {
                // el buzón puede caer entre operaciones; lo soltamos igual
            }

            cliente.Dispose();
        }

        /// <summary>
        /// Converts raw uint UIDs into MailKit UniqueId values for the fetch, store, move and
        /// expunge calls.
        /// </summary>
        private static List<UniqueId> Ids(IReadOnlyList<uint> uids)
        {
            return uids.Select(u => new UniqueId(u)).ToList();
        }
    }
}
