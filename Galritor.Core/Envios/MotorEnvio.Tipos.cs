/*
 * Holds the results of one pass (a wait in seconds, its reason, and an optional detail, id and
 * delivery), timestamped level-tagged events, and a settable snapshot of counters and the next
 * scheduled time.
 */
using Galritor.Contratos;
using Galritor.Datos;

namespace Galritor.Core.Envios;

public sealed record ResultadoPasada(int EsperaSegundos, MotivoEspera Motivo,
    string? Detalle = null, long? IdEnvio = null, ResultadoEntrega? Entrega = null);

public sealed record EventoMotor(string Nivel, string Texto, DateTime Momento, string? Email = null);

public sealed class EstadoMotor
{
    public bool Activo { get; set; }
    public int EnviadosSesion { get; set; }
    public int ErroresSesion { get; set; }
    public int Pendientes { get; set; }
    /// <summary>
    /// Nullable, so it can be left empty when no next time is set.
    /// </summary>
    public DateTime? ProximoEnvio { get; set; }
    public MotivoEspera Motivo { get; set; }
    public string? Detalle { get; set; }
}
