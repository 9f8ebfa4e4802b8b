using System.Threading;
namespace Galritor.UI.Componentes;

/// <summary>Los mensajes que el servicio lleva a la interfaz. Un registro de valor: dos mensajes iguales son el mismo mensaje.</summary>
/// <param name="Id">Identifica el mensaje para poder cerrarlo.</param>
/// <param name="Titulo">Opcional. El texto en negrita sobre el mensaje.</param>
/// <param name="Texto">El mensaje. Obligatorio: quien lo llama ya lo ha traducido e interpolado, así este componente de la interfaz queda libre de textos.</param>
/// <param name="Tono">El tono del mensaje.</param>
public sealed record Notificacion(Guid Id, string? Titulo, string Texto, Tono Tono);

/// <summary>
/// Manda mensajes a las notificaciones y sabe decir cuáles están vivas. Un único sitio de la interfaz da a conocer los mensajes.
/// </summary>
public sealed class ServicioNotificaciones
{
    /// <summary>
    /// Only read or changed while holding _candado.
    /// </summary>
    private readonly List<Notificacion> _activas = [];
    private readonly Lock _candado = new();

    /// <summary>Cada vez que cambia el juego de notificaciones vivas.</summary>
    public event Action? Cambio;

    /// <summary>Las notificaciones vivas, en el orden en que llegaron. Es una <b>copia</b>: cambiar después la lista no cambia nada y solo las cambia este servicio.</summary>
    public IReadOnlyList<Notificacion> Activas
    {
        get
        {
            // La copia se hace dentro del candado: sin él se podía copiar una lista que a la vez cambiaba.
            lock (_candado)
                return [.. _activas];
        }
    }

    /// <summary>Muestra un mensaje y lo retira solo pasado un tiempo.</summary>
    public Guid Mostrar(string texto, Tono tono = Tono.Bien, string? titulo = null, TimeSpan? duracion = null)
    {
        // Each call gets a fresh Guid, so two messages with the same text and tone still show and
        // close separately.
        var n = new Notificacion(Guid.NewGuid(), titulo, texto, tono);
        lock (_candado)
            _activas.Add(n);
        // Raised after the lock is released, so subscribers run without holding it.
        Cambio?.Invoke();

        // `Peligro` dura más: es el que trae un error y no quieres perderte.
        var espera = duracion ?? (tono == Tono.Peligro ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(5));
        // This is not awaited and never cancelled. Quitar later runs on a thread-pool thread, so
        // Cambio can fire off the render thread, and a message already closed by hand is simply
        // not found.
        _ = Task.Delay(espera).ContinueWith(_ => Quitar(n.Id), TaskScheduler.Default);
        return n.Id;
    }

    /// <summary>Quita un mensaje y avisa, pero solo si seguía estando. Así el contador de un <c>Task.Delay</c> que se despierta tarde no avisa de nada que ya no está: el mensaje cerrado a mano se va una vez, no dos.</summary>
    public void Quitar(Guid id)
    {
        bool cambio;
        lock (_candado)
            cambio = _activas.RemoveAll(n => n.Id == id) > 0;
        if (cambio)
            Cambio?.Invoke();
    }
}
