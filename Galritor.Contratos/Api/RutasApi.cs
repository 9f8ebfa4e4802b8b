namespace Galritor.Contratos.Api;

/// <summary>
/// Rutas de la API pública, fuera de las de la consola de gestión: entre otras
/// la tarea del agente retro y los servicios de aviso.
/// </summary>
public static class RutasApi
{
    /// <summary>
    /// Each constant is the literal path with the /v1 prefix, so editing one changes the URL that
    /// every caller of that constant requests.
    /// </summary>
    public const string Instalaciones = "/v1/instalaciones";
    public const string Reto = "/v1/instalaciones/reto";
    public const string InstalacionMover = "/v1/instalaciones/mover";
    public const string LicenciaEstado = "/v1/licencias/estado";
    public const string LicenciaActivar = "/v1/licencias/activar";
    public const string LicenciaLiberar = "/v1/licencias/liberar";
    public const string Telemetria = "/v1/telemetria";
    /// <summary>Lote de eventos del envío. Los confirmados se notifican en
    /// <see cref="EventosConfirmar"/>.</summary>
    public const string Eventos = "/v1/eventos";
    /// <summary>
    /// Confirmation is a separate request, so fetching a batch from Eventos does not confirm it on
    /// its own.
    /// </summary>
    public const string EventosConfirmar = "/v1/eventos/confirmar";
    /// <summary>Supresiones que el agente debe aplicar.</summary>
    public const string Supresiones = "/v1/supresiones";
    public const string MensajesActivos = "/v1/mensajes/activos";
    public const string PerfilBaja = "/v1/perfil-baja";
    public const string Festivos = "/v1/festivos";
    public const string Avisos = "/v1/avisos";
    public const string ListasNegras = "/v1/comprobaciones/listas-negras";
    public const string PruebaEnvio = "/v1/comprobaciones/prueba-envio";
    /// <summary>Entrega del registro de diagnóstico.</summary>
    public const string Diagnostico = "/v1/diagnostico";
    /// <summary>Subida de imágenes de campaña.</summary>
    public const string Imagenes = "/v1/imagenes";
    /// <summary>Descarga de una imagen subida por su id.</summary>
    public static string Imagen(string id) => Imagenes + "/" + id;
    public const string Altas = "/v1/altas";
    public const string AltasPublicar = "/v1/altas/campanas";
    public const string AltasPendientes = "/v1/altas/pendientes";
    public const string AltasConfirmar = "/v1/altas/confirmar";
    /// <summary>Versión web de un mensaje.</summary>
    public static string VersionWeb(int idMensaje) =>
        $"/v1/mensajes/{idMensaje}/version-web";
}

/// <summary>
/// Cuerpo de error de la API: el código y, si lo hay, un detalle.
/// </summary>
public sealed record ErrorApi(string Codigo, string? Detalle = null);
