/*
 * Holds the outcome of a synchronization cycle as plain counters and yes/no flags, with a list of
 * error texts that starts out empty.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.Contratos.Api;
using Galritor.Core.Correo;
using Galritor.Core.Licencias;
using Galritor.Core.Plantillas;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Sincronizacion;

/// <summary>Resultado legible del ciclo de sincronización: lo que hubo y lo que se hizo.</summary>
public sealed class InformeSincronizacion
{
    public int Aperturas { get; set; }
    public int Clics { get; set; }
    public int Bajas { get; set; }
    public int SinEnvio { get; set; }
    public int Altas { get; set; }
    public bool AltasPublicadas { get; set; }
    public int SupresionesSubidas { get; set; }
    public int VersionesWebSubidas { get; set; }
    public bool PerfilSubido { get; set; }
    public int Festivos { get; set; }
    public bool Telemetria { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add messages to this one list rather than replacing
    /// it; an empty list means nothing was recorded.
    /// </summary>
    public List<string> Errores { get; } = [];
}
