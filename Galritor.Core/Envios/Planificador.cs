using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Contratos;
using Galritor.Core.Seguridad;

namespace Galritor.Core.Envios;

/// <summary>
/// Decide qué correos se envían y a quién. Es el corazón del motor de secuencias.
///
/// Modelo: cada suscriptor recibe el SIGUIENTE correo de su campaña — el primero al que aún no se
/// le ha mandado. Después espera sus días de intervalo y vuelve a salir en la tanda del día en que
/// toca.
///
/// La espera se cuenta desde el último correo que recibió, no desde que entró en la campaña.
///
/// Toda la selección de <see cref="PlanificarAsync"/> vive en SQL: cuenta lo que hay que mandar y
/// crea como mucho <see cref="MaximoPorPasada" /> envíos por pasada.
/// </summary>
public sealed class Planificador
{
    /// <summary>Tope de envíos que se crean en una tanda.</summary>
    public const int MaximoPorPasada = 5000;
    private const long TicksPorDia = TimeSpan.TicksPerDay;

    private readonly ContextoLocal bd;
    private readonly TimeProvider reloj;
    private readonly Ajustes ajustes;
    private readonly IPlanActual? plan;

    public Planificador(ContextoLocal bd, TimeProvider reloj, Ajustes ajustes, IPlanActual? plan = null)
    {
        this.bd = bd;
        this.reloj = reloj;
        this.ajustes = ajustes;
        this.plan = plan;
    }

    /// <summary>
    /// Crea los envíos pendientes de las campañas activas. Devuelve cuántos ha creado.
    ///
    /// Entran las suscripciones activas de campañas activas, sin freno y con remitente; con el contacto
    /// activo y fuera de supresiones; y sin envíos pendientes de la misma campaña. El mensaje que toca
    /// tiene que estar activo, dentro de sus fechas y dentro del tope de correos del plan.
    ///
    /// El intervalo entre correos se cuenta desde el último enviado, no desde que se apuntó en la campaña.
    /// </summary>
    public async Task<int> PlanificarAsync(int maximo = MaximoPorPasada, CancellationToken ct = default)
    {
        var prefijo = await ajustes.PrefijoInstalacionAsync(ct);

        // El "ahora" se calcula en .NET y entra como parámetro, en ticks.
        var ahora = reloj.GetUtcNow().UtcDateTime.Ticks;

        var tope = plan?.Limites.CorreosPorSecuencia ?? int.MaxValue;

        var conexion = (SqliteConnection)bd.Database.GetDbConnection();

        var abiertaAqui = conexion.State != System.Data.ConnectionState.Open;
        if (abiertaAqui)
            await conexion.OpenAsync(ct);
        try
        {
            // Un token de seguimiento por cada fila insertada; SQLite no sabe generarlo por sí mismo.
            conexion.CreateFunction<string>("token_seguimiento", () => TokensSeguimiento.NuevoToken(prefijo));

            await using var cmd = conexion.CreateCommand();
            cmd.CommandText = $"""
                -- El último enviado de cada suscriptor se busca con el índice (IdContacto, IdCampana, Estado)
                -- de cada uno: numerar antes todo el historial de envíos tardaba minutos con 180 000 y
                -- bloqueaba la base mientras tanto
                WITH Candidatos AS (
                    SELECT S.IdContacto, S.IdCampana, Co.Email, Co.Dominio, Co.Idioma AS IdiomaContacto,
                           C.IdiomaPorDefecto, C.IdRemitente, C.Prioridad,
                           (SELECT E.Id FROM Envios E
                             WHERE E.IdContacto = S.IdContacto AND E.IdCampana = S.IdCampana AND E.Estado = 1
                             ORDER BY E.FechaEnvio DESC, E.Id DESC LIMIT 1) AS IdUltimo
                    FROM Suscripciones S
                    JOIN Campanas C ON C.Id = S.IdCampana
                    JOIN Contactos Co ON Co.Id = S.IdContacto
                    WHERE S.Activa = 1
                      AND C.Activa = 1 AND C.PausadaPorFreno IS NULL AND C.IdRemitente IS NOT NULL
                      AND Co.Estado = 0
                      AND NOT EXISTS (SELECT 1 FROM Supresiones Su WHERE Su.EmailNorm = Co.EmailNorm)
                      -- sin acumular pendientes de la misma campaña para el mismo contacto
                      AND NOT EXISTS (SELECT 1 FROM Envios P
                                      WHERE P.IdContacto = S.IdContacto AND P.IdCampana = S.IdCampana AND P.Estado IN (0, 2))
                ),
                -- Solo a quien ya le toca: ha pasado la espera del último correo que recibió
                Tocan AS (
                    SELECT Ca.IdContacto, Ca.IdCampana, Ca.Email, Ca.Dominio, Ca.IdiomaContacto, Ca.IdiomaPorDefecto, Ca.IdRemitente, Ca.Prioridad,
                           U.FechaEnvio AS UltimoEnvio
                    FROM Candidatos Ca
                    LEFT JOIN Envios U ON U.Id = Ca.IdUltimo
                    LEFT JOIN Mensajes M ON M.Id = U.IdMensaje
                    WHERE U.FechaEnvio IS NULL OR U.FechaEnvio + IFNULL(M.DiasDeIntervalo, 0) * {TicksPorDia} <= $ahora
                ),
                -- Los correos que pueden salir hoy: activos, vigentes y dentro del tope del plan.
                -- Se calculan una vez (son pocos) y cada suscriptor se queda con el primero que no tiene
                Disponibles AS MATERIALIZED (
                    SELECT Id, IdCampana, Orden FROM (
                        SELECT M.Id, M.IdCampana, M.Orden, M.FechaDesde, M.FechaHasta,
                               ROW_NUMBER() OVER (PARTITION BY M.IdCampana ORDER BY M.Orden, M.Id) AS N
                        FROM Mensajes M WHERE M.Activo = 1)
                    WHERE N <= $tope
                      AND (FechaDesde IS NULL OR FechaDesde <= $ahora)
                      AND (FechaHasta IS NULL OR FechaHasta >= $ahora)
                ),
                Siguiente AS (
                    SELECT Ca.*,
                           (SELECT D.Id FROM Disponibles D
                             WHERE D.IdCampana = Ca.IdCampana
                               AND NOT EXISTS (SELECT 1 FROM Envios E WHERE E.IdMensaje = D.Id AND E.IdContacto = Ca.IdContacto)
                             ORDER BY D.Orden, D.Id LIMIT 1) AS IdMensaje
                    FROM Tocan Ca
                )
                INSERT INTO Envios (IdMensaje, IdContacto, IdCampana, IdRemitente, Email, Dominio, Idioma, Estado, FechaCreacion,
                                    Intentos, Token, NumAperturas, NumAperturasHumanas, NumClics, Rebotado)
                SELECT S.IdMensaje, S.IdContacto, S.IdCampana, S.IdRemitente, S.Email, S.Dominio,
                       COALESCE((SELECT V.Idioma FROM VersionesMensaje V WHERE V.IdMensaje = S.IdMensaje AND V.Idioma = S.IdiomaContacto),
                                (SELECT V.Idioma FROM VersionesMensaje V WHERE V.IdMensaje = S.IdMensaje AND V.Idioma = S.IdiomaPorDefecto),
                                (SELECT V.Idioma FROM VersionesMensaje V WHERE V.IdMensaje = S.IdMensaje ORDER BY V.Id LIMIT 1),
                                S.IdiomaPorDefecto),
                       0, $ahora, 0, token_seguimiento(), 0, 0, 0, 0
                -- Por turnos: el primero de cada campaña, luego el segundo de cada una… Así una
                -- tanda de 5000 no se la lleva entera la campaña cuyos contactos tienen los Id más bajos
                FROM (SELECT S.*, ROW_NUMBER() OVER (PARTITION BY S.IdCampana ORDER BY S.UltimoEnvio, S.IdContacto) AS Turno
                        FROM Siguiente S
                       WHERE S.IdMensaje IS NOT NULL) S
                ORDER BY S.Prioridad DESC, S.Turno, S.IdCampana
                LIMIT $maximo;
                """;
            cmd.Parameters.AddWithValue("$ahora", ahora);
            cmd.Parameters.AddWithValue("$maximo", maximo);
            cmd.Parameters.AddWithValue("$tope", tope);

            // Dentro de la transacción de EF si la hay.
            if (bd.Database.CurrentTransaction?.GetDbTransaction() is DbTransaction tx)
                cmd.Transaction = (SqliteTransaction)tx;

            return await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            if (abiertaAqui)
                await conexion.CloseAsync();
        }
    }

    /// <summary>Envíos pendientes de enviar.</summary>
    public Task<int> PendientesAsync(CancellationToken ct = default) =>
        bd.Envios.CountAsync(e => e.Estado == EstadoEnvio.Pendiente, ct);

    /// <summary>
    /// Destinatarios activos de una campaña, fuera de supresiones y ordenados por nombre, con cuántos
    /// correos de la campaña han recibido ya y cuándo el último. Como mucho <paramref name="maximo"/>.
    /// </summary>
    public async Task<List<DestinatarioPrevisto>> PrevisualizarAsync(int idCampana, int maximo = 500,
        CancellationToken ct = default)
    {
        var supresiones = bd.Supresiones.Select(s => s.EmailNorm);

        var suscriptores = bd.Suscripciones
            .Where(s => s.IdCampana == idCampana && s.Activa
                        && s.Contacto.Estado == EstadoContacto.Activo
                        && !supresiones.Contains(s.Contacto.EmailNorm))
            .OrderBy(s => s.Contacto.Nombre);
        return await suscriptores
            .Select(s => new DestinatarioPrevisto(
                s.IdContacto,
                s.Contacto.Nombre,
                s.Contacto.Email,
                s.Contacto.Dominio,
                bd.Envios.Count(e => e.IdContacto == s.IdContacto && e.IdCampana == idCampana
                                     && e.Estado == EstadoEnvio.Enviado),
                bd.Envios.Where(e => e.IdContacto == s.IdContacto && e.IdCampana == idCampana
                                     && e.Estado == EstadoEnvio.Enviado)
                    .Max(e => e.FechaEnvio)))
            .Take(maximo).ToListAsync(ct);
    }

    /// <summary>
    /// Borra los envíos pendientes. Los enviados no se tocan.
    /// </summary>
    public Task<int> VaciarPendientesAsync(CancellationToken ct = default) =>
        bd.Envios.Where(e => e.Estado == EstadoEnvio.Pendiente).ExecuteDeleteAsync(ct);
}
