using Microsoft.EntityFrameworkCore;

using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Reputacion;

/// <summary>
/// Pasadas de baja automática por inactividad. Van por SQL directo: tocan de golpe a
/// decenas de miles de filas, y materializarlas para actualizarlas de una en una sería
/// inviable.
/// </summary>
public sealed class LimpiezaInactivos
{
    private readonly ContextoLocal _bd;
    private readonly TimeProvider _reloj;
    private readonly Ajustes _ajustes;

    public LimpiezaInactivos(ContextoLocal bd, TimeProvider reloj, Ajustes ajustes)
    {
        _bd = bd;
        _reloj = reloj;
        _ajustes = ajustes;
    }

    /// <summary>
    /// La pasada diaria: quien ha abierto dentro del plazo vuelve a recibir, y quien
    /// acumula envíos medidos sin abrir, pulsar ni responder pasa a baja por inactividad.
    /// Con cualquiera de los dos ajustes a 0 no hace nada.
    /// </summary>
    public async Task<int> AplicarAsync(CancellationToken ct = default)
    {
        var envios = await _ajustes.EnteroAsync("Inactivos.Envios", ct);
        var dias = await _ajustes.EnteroAsync("Inactivos.Dias", ct);
        if (envios <= 0 || dias <= 0) return 0;

        var corte = _reloj.GetUtcNow().UtcDateTime.AddDays(-dias).Ticks;

        await _bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE Contactos SET Estado = 0
             WHERE Estado = 5 AND UltimaApertura >= {corte}
            """, ct);

        return await _bd.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE Contactos SET Estado = 5
             WHERE Estado = 0
               AND (UltimaApertura IS NULL OR UltimaApertura < {corte})
               AND (UltimoClic IS NULL OR UltimoClic < {corte})
               AND (UltimaRespuesta IS NULL OR UltimaRespuesta < {corte})
               AND (SELECT COUNT(*) FROM Envios E JOIN Campanas C ON C.Id = E.IdCampana
                     WHERE E.IdContacto = Contactos.Id AND E.Estado = 1 AND E.FechaEnvio >= {corte}
                       AND (C.TrackearAperturas = 1 OR C.TrackearClics = 1)) >= {envios};
            """, ct);
    }

    /// <summary>
    /// Reactiva los indicados. Solo toca los que siguen de baja automática: la decisión
    /// de quien recibe el aviso llega tarde si en medio se han dado de baja a mano.
    /// </summary>
    public Task<int> ReactivarAsync(IReadOnlyCollection<int> ids, CancellationToken ct = default)
        => _bd.Contactos
            .Where(c => ids.Contains(c.Id) && c.Estado == EstadoContacto.Inactivo)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Estado, EstadoContacto.Activo), ct);
}
