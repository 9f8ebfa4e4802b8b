using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Galritor.Datos;

public sealed partial class ContextoLocal
{
    /// <summary>Guarda la fecha como ticks UTC (el SQL en bruto divide y compara ticks) y la lee como UTC.</summary>
    private sealed class FechaATicks() : ValueConverter<DateTime, long>(
        f => Utc(f).Ticks,
        t => new DateTime(t, DateTimeKind.Utc));

    /// <summary>Lo mismo que <see cref="FechaATicks"/> para las fechas que pueden faltar.</summary>
    private sealed class FechaATicksNula() : ValueConverter<DateTime?, long?>(
        f => f.HasValue ? Utc(f.Value).Ticks : null,
        t => t.HasValue ? new DateTime(t.Value, DateTimeKind.Utc) : null);
}
