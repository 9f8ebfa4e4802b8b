using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Envios;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// El motor de envíos visto desde la interfaz: una instancia única del motor, la
/// actividad reciente para mostrarla y el aviso de que ha cambiado algo, de modo
/// que las vistas se repinten solas sin sondear nada.
/// </summary>
/// <remarks>
/// <para>
/// Arranca y detiene el envío manualmente. El tráfico no empieza al abrir la
/// aplicación: hay que proceder.
/// </para>
/// <para>
/// La actividad se guarda además en el registro, en la tabla `registro_evento`
/// con el origen `Envio`, para que siga ahí después de cerrar la aplicación.
/// </para>
/// </remarks>
public sealed class ServicioEnvio : IDisposable
{
    /// <summary>Cuántos eventos se ven en la pantalla de inicio.</summary>
    public const int ActividadVisible = 300;

    /// <summary>La procedencia con la que se guarda la actividad del motor.</summary>
    public const string OrigenRegistro = "Envio";

    private readonly LinkedList<EventoMotor> _actividad = [];
    private readonly Lock _cerrojo = new();
    private readonly MotorEnvio _motor;
    private readonly IEscritorio _escritorio;
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private bool _cargada;

    public ServicioEnvio(MotorEnvio motor, IEscritorio escritorio,
                         IDbContextFactory<ContextoLocal> fabrica)
    {
        _motor = motor;
        _escritorio = escritorio;
        _fabrica = fabrica;
        _motor.Evento += AlEvento;
        _motor.CambioEstado += AlCambiarEstado;
    }

    /// <summary>Lo que hay en marcha y lo que no; cambia al arrancar y al parar.</summary>
    public EstadoMotor Estado => _motor.Estado;

    /// <summary>Si el motor está enviando; lo que las vistas preguntan más.</summary>
    public bool Enviando => _motor.Estado.Activo;

    /// <summary>El motor, por si alguna vista necesita los datos de su configuración.</summary>
    public MotorEnvio Motor => _motor;

    /// <summary>
    /// Lo que ha ocurrido recientemente, la más nueva primero. Vacía hasta que
    /// arranca el motor o se llama a <see cref="CargarActividadAsync"/>.
    /// </summary>
    public IReadOnlyList<EventoMotor> Actividad
    {
        // A copy is returned so that views iterate a snapshot while new events keep arriving.
        get { lock (_cerrojo) return [.. _actividad]; }
    }

    /// <summary>
    /// Carga los últimos eventos guardados y los pone detrás de los que ya hay en
    /// memoria, solo una vez. Se llama desde la pantalla de inicio al arrancar;
    /// desde entonces la actividad de la memoria y la del registro se mantienen
    /// en paralelo.
    /// </summary>
    public async Task CargarActividadAsync(CancellationToken ct = default)
    {
        // Cheap check that skips the database once loaded; it is repeated under the lock.
        if (_cargada) return;
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var guardados = await bd.Registro.AsNoTracking()
            .Where(r => r.Origen == OrigenRegistro)
            .OrderByDescending(r => r.Fecha).ThenByDescending(r => r.Id)
            .Take(ActividadVisible)
            .Select(r => new EventoMotor(r.Nivel, r.Texto, r.Fecha, null))
            .ToListAsync(ct);

        lock (_cerrojo)
        {
            // The query runs outside the lock, so two concurrent calls can both pass the first
            // check; only the one that gets here first merges, and the other discards its rows.
            if (_cargada) return;
            _cargada = true;
            // Lo que ya hay en memoria también está guardado, así que de lo
            // guardado solo se añade lo anterior al evento más antiguo en memoria.
            var desde = _actividad.Last?.Value.Momento;
            // If memory is empty, desde is null and every stored row is kept. Otherwise, with a
            // newest in-memory event at 10:05 and an oldest at 10:00, only stored rows before
            // 10:00 are added, keeping the list newest-first without duplicates.
            foreach (var e in guardados.Where(e => desde is null || e.Momento < desde))
                _actividad.AddLast(e);
            // Memory plus stored rows can reach 600; trimming from the end drops the oldest.
            while (_actividad.Count > ActividadVisible)
                _actividad.RemoveLast();
        }
        // Raised outside the lock, so handlers that read Actividad never run while it is held.
        Cambio?.Invoke();
    }

    /// <summary>Se avisa de que el estado o la actividad han cambiado: repintar.</summary>
    public event Action? Cambio;

    /// <summary>
    /// Arranca el motor y, si así está ajustado, mantiene despierto el equipo.
    /// Avisa a las vistas para que cambien la presentación.
    /// </summary>
    public async Task EmpezarAsync(CancellationToken ct = default)
    {
        _motor.Arrancar();
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // The motor starts whatever the setting; only the wake request depends on it.
        if (await new Ajustes(bd).SiNoAsync("Envio.MantenerDespierto", ct))
            _escritorio.MantenerDespierto(true);
        Cambio?.Invoke();
    }

    /// <summary>Para el envío y libera el aviso de reposo.</summary>
    public async Task DetenerAsync()
    {
        await _motor.DetenerAsync();
        _escritorio.MantenerDespierto(false);
        Cambio?.Invoke();
    }

    private void AlEvento(object? origen, EventoMotor e)
    {
        lock (_cerrojo)
        {
            // Newest goes first; trimming from the end keeps at most ActividadVisible entries.
            _actividad.AddFirst(e);
            while (_actividad.Count > ActividadVisible)
                _actividad.RemoveLast();
        }
        // Sin esperarlo: guardar la actividad no puede retrasar el envío.
        _ = GuardarAsync(e);
        Cambio?.Invoke();
    }

    /// <summary>
    /// Swallowing these failures leaves the event in memory but not in the register.
    /// </summary>
    private async Task GuardarAsync(EventoMotor e)
    {
        try
        {
            await using var bd = await _fabrica.CreateDbContextAsync();
            bd.Registro.Add(new RegistroEvento
            {
                Fecha = e.Momento, Nivel = e.Nivel, Origen = OrigenRegistro,
                // Por si algún evento cargase con mucho texto (un fallo entero).
                Texto = e.Texto.Length > 1000 ? e.Texto[..1000] : e.Texto,
            });
            await bd.SaveChangesAsync();
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // La base de datos cerrándose de golpe: perder un evento es mejor
            // que romper el envío.
        }
    }

    private void AlCambiarEstado(object? origen, EstadoMotor e)
    {
        // Al parar se libera el aviso de reposo; al arrancar ya lo toma EmpezarAsync.
        if (!e.Activo) _escritorio.MantenerDespierto(false);
        Cambio?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribing stops the motor from calling into a disposed service.
        _motor.Evento -= AlEvento;
        _motor.CambioEstado -= AlCambiarEstado;
    }
}
