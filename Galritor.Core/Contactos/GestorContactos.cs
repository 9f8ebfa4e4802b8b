using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galritor.Contratos;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core.Contactos;

/// <summary>Altas, bajas (con registro y supresión global por defecto), segmentación e hueco del plan.</summary>
public sealed class GestorContactos(ContextoLocal bd, TimeProvider reloj, IPlanActual plan)
{
    private long Ahora => reloj.GetUtcNow().UtcDateTime.Ticks;

    /// <summary>Alta manual: normaliza, comprueba veto y hueco, emite token de seguimiento.</summary>
    public async Task<int> GuardarAsync(Contacto c, CancellationToken ct = default)
    {
        c.Email = c.Email.Trim();
        c.EmailNorm = ValidadorEmail.Normalizar(c.Email);
        c.Dominio = ValidadorEmail.DominioDe(c.Email);
        if (await EstaVetadoAsync(c.EmailNorm, ct))
            throw new ContactoVetadoException(Huellas.Pista(c.Email), Huellas.De(c.Email));

        if (c.Id == 0)
        {
            await ComprobarHuecoAsync(1, ct);
            if (string.IsNullOrEmpty(c.Token))
                c.Token = NuevoToken();
            if (c.Alta == default)
                c.Alta = reloj.GetUtcNow().UtcDateTime;
            bd.Contactos.Add(c);
        }
        else if (bd.Entry(c).State == EntityState.Detached)
        {
            bd.Contactos.Update(c);
        }

        await bd.SaveChangesAsync(ct);
        return c.Id;
    }

    /// <summary>
    /// Comprueba que añadir <paramref name="nuevos"/> contactos activos no supera el límite del plan.
    /// Lanza <see cref="LimiteDelPlanException"/> si lo supera.
    /// </summary>
    public async Task ComprobarHuecoAsync(int nuevos, CancellationToken ct = default)
    {
        var limite = plan.Limites.Contactos;
        if (limite is null) return;
        var vigentes = await bd.Contactos.CountAsync(x => x.Estado == EstadoContacto.Activo, ct);
        if (vigentes + nuevos > limite) throw new LimiteDelPlanException("Contactos", limite.Value);
    }

    /// <summary>Hueco disponible en el plan (int.MaxValue si no hay límite).</summary>
    public async Task<int> HuecoAsync(CancellationToken ct = default)
    {
        var limite = plan.Limites.Contactos;
        if (limite is null) return int.MaxValue;
        var vigentes = await bd.Contactos.CountAsync(x => x.Estado == EstadoContacto.Activo, ct);
        return Math.Max(0, limite.Value - vigentes);
    }

    public Task<bool> EstaVetadoAsync(string email, CancellationToken ct = default)
    {
        var huella = Huellas.De(email);
        return bd.Vetados.AnyAsync(v => v.Huella == huella, ct);
    }

    /// <summary>Token opaco en base64 url-safe.</summary>
    public static string NuevoToken() => Guid.NewGuid().ToByteArray().Base64Url();

    /// <summary>
    /// Da de baja: registra la baja, añade a Supresiones y cancela los envíos pendientes.
    /// Si ya estaba dado de baja, no duplica ni vuelve a suprimir.
    /// </summary>
    public Task<int> DarDeBajaAsync(
        int idContacto, string motivo, string origen, long? idEnvio = null, CancellationToken ct = default) =>
        DarDeBajaMasivoAsync([idContacto], motivo, origen, idEnvio, ct);

    /// <summary>
    /// Da de baja en lote: todo el trabajo es SQL sobre el conjunto, dentro de una transacción.
    /// Solo cuentan los activos; un id repetido o ya dado de baja se ignora. Devuelve las bajas efectivas.
    /// </summary>
    public async Task<int> DarDeBajaMasivoAsync(
        IReadOnlyCollection<int> ids, string motivo, string origen = "manual", long? idEnvio = null,
        CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        var lista = JsonSerializer.Serialize(ids);
        var ahora = Ahora;
        var tx = await TransaccionAsync(ct);
        try
        {
            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            INSERT INTO Bajas (IdContacto, IdEnvio, Email, Fecha, Origen, Motivo)
            SELECT C.Id, {idEnvio}, C.Email, {ahora}, {origen}, {motivo} FROM Contactos C
             WHERE C.Id IN (SELECT value FROM json_each({lista})) AND C.Estado = 0;
            """, ct);
            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            INSERT INTO Supresiones (EmailNorm, Motivo, Fecha, Subida)
            SELECT C.EmailNorm, {motivo}, {ahora}, 0 FROM Contactos C
             WHERE C.Id IN (SELECT value FROM json_each({lista}))
               AND NOT EXISTS (SELECT 1 FROM Supresiones S WHERE S.EmailNorm = C.EmailNorm);
            """, ct);
            var afectados = await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            UPDATE Contactos SET Estado = 1, Baja = {ahora}, MotivoBaja = {motivo}
             WHERE Id IN (SELECT value FROM json_each({lista})) AND Estado = 0;
            """, ct);
            await CancelarPendientesAsync(lista, ct);
            if (tx is not null) await tx.CommitAsync(ct);
            return afectados;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Marca un email como incorrecto: cambia el estado del contacto con el motivo indicado, suma un
    /// rebote duro, lo añade a Supresiones, marca como rebotado el envío indicado (o el último enviado)
    /// y cancela los envíos pendientes. Atómico: una única transacción para contadores, supresión y rebote.
    /// </summary>
    public async Task<ResultadoBaja> MarcarEmailIncorrectoAsync(
        string email, string motivo, long? idEnvio = null, EstadoContacto estado = EstadoContacto.EmailInvalido,
        CancellationToken ct = default)
    {
        var norm = ValidadorEmail.Normalizar(email);
        var resultado = new ResultadoBaja { Email = norm };
        var c = await bd.Contactos.AsNoTracking().Where(x => x.EmailNorm == norm)
            .Select(x => new { x.Id, x.Estado })
            .FirstOrDefaultAsync(ct);
        if (c is null) return resultado;

        resultado.Encontrado = true;
        resultado.IdContacto = c.Id;
        resultado.YaEstaba = c.Estado != EstadoContacto.Activo;

        resultado.EnviosCancelados = await bd.Envios.CountAsync(e => e.IdContacto == c.Id && e.Estado == EstadoEnvio.Pendiente, ct);

        var ahora = Ahora;
        var codigo = (byte)estado;
        var tx = await TransaccionAsync(ct);
        try
        {
            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            UPDATE Contactos SET Estado = {codigo}, Baja = IFNULL(Baja, {ahora}), MotivoBaja = {motivo},
                   RebotesDuros = RebotesDuros + 1, UltimoRebote = {ahora}
             WHERE Id = {c.Id};
            """, ct);

            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            INSERT INTO Supresiones (EmailNorm, Motivo, Fecha, Subida)
            SELECT {norm}, {motivo}, {ahora}, 0 WHERE NOT EXISTS (SELECT 1 FROM Supresiones WHERE EmailNorm = {norm});
            """, ct);

            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"""
            UPDATE Envios SET Rebotado = 1
             WHERE Id = IFNULL({idEnvio}, (SELECT Id FROM Envios WHERE IdContacto = {c.Id} AND Estado = 1
                                ORDER BY FechaEnvio DESC, Id DESC LIMIT 1));
            """, ct);

            await bd.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Envios SET Estado = 4 WHERE IdContacto = {c.Id} AND Estado = 0;", ct);
            if (tx is not null) await tx.CommitAsync(ct);
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
        return resultado;
    }

    /// <summary>
    /// Registra un fallo temporal por email: suma un rebote blando y, al llegar al umbral sin estar
    /// ya dado de baja, marca el email como incorrecto con un motivo que recoge el original y el total acumulado.
    /// </summary>
    public async Task<ResultadoBaja> RegistrarReboteBlandoAsync(
        string email, string motivo, int umbral = 3,
        CancellationToken ct = default)
    {
        var norm = ValidadorEmail.Normalizar(email);
        var resultado = new ResultadoBaja { Email = norm };
        var c = await bd.Contactos.AsNoTracking().Where(x => x.EmailNorm == norm)
            .Select(x => new { x.Id, x.Estado, x.RebotesBlandos }).FirstOrDefaultAsync(ct);
        if (c is null) return resultado;

        resultado.Encontrado = true;
        resultado.IdContacto = c.Id;
        resultado.YaEstaba = c.Estado != EstadoContacto.Activo;

        var acumulado = c.RebotesBlandos + 1;
        var ahora = Ahora;
        await bd.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Contactos SET RebotesBlandos = RebotesBlandos + 1, UltimoRebote = {ahora} WHERE Id = {c.Id};", ct);

        if (acumulado >= umbral && !resultado.YaEstaba)
        {
            var motivoFinal = TextosCore.Interfaz("Rebote.BlandosAcumulados", motivo, acumulado);
            var baja = await MarcarEmailIncorrectoAsync(norm, motivoFinal, null, EstadoContacto.EmailInvalido, ct);
            resultado.EnviosCancelados = baja.EnviosCancelados;
            resultado.Superado = true;
        }
        return resultado;
    }

    private async Task<IDbContextTransaction?> TransaccionAsync(CancellationToken ct) =>
        bd.Database.CurrentTransaction is null
            ? await bd.Database.BeginTransactionAsync(ct) : null;

    /// <summary>Cancela los envíos pendientes de los contactos del conjunto, sin traerlos a .NET.</summary>
    private Task<int> CancelarPendientesAsync(string listaJson, CancellationToken ct) =>
        bd.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Envios SET Estado = 4 WHERE Estado = 0 AND IdContacto IN (SELECT value FROM json_each({listaJson}));", ct);

    /// <summary>Añade los contactos a una lista (ignorando los ya incluidos). SQL puro sobre el conjunto.</summary>
    public async Task<int> AnadirAListaAsync(int idLista, IReadOnlyCollection<int> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        var lista = JsonSerializer.Serialize(ids);
        var ahora = Ahora;
        return await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO ContactosListas (IdContacto, IdLista, FechaAlta)
            SELECT C.Id, {idLista}, {ahora} FROM Contactos C
             WHERE C.Id IN (SELECT value FROM json_each({lista}))
               AND NOT EXISTS (SELECT 1 FROM ContactosListas CL WHERE CL.IdContacto = C.Id AND CL.IdLista = {idLista});
            """, ct);
    }

    /// <summary>Quita los contactos de una lista. SQL puro: no mueve ids por .NET.</summary>
    public Task<int> QuitarDeListaAsync(int idLista, IReadOnlyCollection<int> ids, CancellationToken ct = default) =>
        ids.Count == 0 ? Task.FromResult(0)
            : bd.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM ContactosListas WHERE IdLista = {idLista} AND IdContacto IN (SELECT value FROM json_each({JsonSerializer.Serialize(ids)}));", ct);

    /// <summary>Aplica una etiqueta a los contactos. SQL puro sobre el conjunto.</summary>
    public async Task<int> EtiquetarAsync(int idEtiqueta, IReadOnlyCollection<int> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        var lista = JsonSerializer.Serialize(ids);
        return await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO ContactosEtiquetas (IdContacto, IdEtiqueta)
            SELECT C.Id, {idEtiqueta} FROM Contactos C
             WHERE C.Id IN (SELECT value FROM json_each({lista}))
               AND NOT EXISTS (SELECT 1 FROM ContactosEtiquetas CE WHERE CE.IdContacto = C.Id AND CE.IdEtiqueta = {idEtiqueta});
            """, ct);
    }

    /// <summary>Suprime una etiqueta a los contactos. SQL puro: no mueve ids por .NET.</summary>
    public Task<int> QuitarEtiquetaAsync(int idEtiqueta, IReadOnlyCollection<int> ids, CancellationToken ct = default) =>
        ids.Count == 0 ? Task.FromResult(0)
            : bd.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM ContactosEtiquetas WHERE IdEtiqueta = {idEtiqueta} AND IdContacto IN (SELECT value FROM json_each({JsonSerializer.Serialize(ids)}));", ct);

    /// <summary>Suscribe contactos a una campaña. SQL puro sobre el conjunto.</summary>
    public async Task<int> SuscribirAsync(int idCampana, IReadOnlyCollection<int> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        var lista = JsonSerializer.Serialize(ids);
        var ahora = Ahora;
        var reactivados = await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE Suscripciones SET Activa = 1, MotivoSalida = NULL
             WHERE IdCampana = {idCampana} AND Activa = 0 AND IdContacto IN (SELECT value FROM json_each({lista}));
            """, ct);
        var nuevos = await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO Suscripciones (IdContacto, IdCampana, FechaAlta, Activa)
            SELECT C.Id, {idCampana}, {ahora}, 1 FROM Contactos C
             WHERE C.Id IN (SELECT value FROM json_each({lista}))
               AND NOT EXISTS (SELECT 1 FROM Suscripciones S WHERE S.IdContacto = C.Id AND S.IdCampana = {idCampana});
            """, ct);
        return reactivados + nuevos;
    }

    /// <summary>
    /// Desuscribe contactos de una campaña (manteniéndolos en las demás). La suscripción conserva el motivo;
    /// los envíos pendientes de la campaña se cancelan. SQL puro sobre el conjunto.
    /// </summary>
    public async Task<int> DessuscribirAsync(
        int idCampana, IReadOnlyCollection<int> ids, string? motivo = null, CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        var lista = JsonSerializer.Serialize(ids);
        var afectados = await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE Suscripciones SET Activa = 0, MotivoSalida = {motivo}
             WHERE IdCampana = {idCampana} AND Activa = 1 AND IdContacto IN (SELECT value FROM json_each({lista}));
            """, ct);
        await bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE Envios SET Estado = 4
             WHERE IdCampana = {idCampana} AND Estado = 0 AND IdContacto IN (SELECT value FROM json_each({lista}));
            """, ct);
        return afectados;
    }

    /// <summary>Suscribe todos los contactos de una lista a una campaña.</summary>
    public async Task<int> SuscribirListaAsync(int idLista, int idCampana, CancellationToken ct = default)
    {
        var ids = await bd.ContactosListas.Where(cl => cl.IdLista == idLista)
            .Join(bd.Contactos.Where(c => c.Estado == EstadoContacto.Activo),
                  cl => cl.IdContacto, c => c.Id, (cl, c) => c.Id)
            .ToListAsync(ct);
        return await SuscribirAsync(idCampana, ids, ct);
    }
}
