using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Galritor.Datos.Modelo;

/// <summary>
/// Dirección de envío con su servidor SMTP. Una campaña se asigna a un remitente y todos
/// los correos de esa campaña salen en su nombre.
/// </summary>
public sealed class Remitente
{
    /// <summary>Rampa de calentamiento: envíos permitidos en cada día del calentamiento.</summary>
    public static readonly IReadOnlyList<int> Rampa = [20, 40, 70, 100, 140, 180, 220, 280, 340, 400, 500, 600, 800, 1000];

    public int Id { get; set; }

    public string Nombre { get; set; } = "";

    public string NombreDe { get; set; } = "";

    public string EmailDe { get; set; } = "";

    public string? EmailResponder { get; set; }
    public string? EmailBajas { get; set; }

    public string Servidor { get; set; } = "";

    /// <summary>
    /// Default submission port, paired with the StartTls default below.
    /// </summary>
    public int Puerto { get; set; } = 587;

    public SeguridadConexion Seguridad { get; set; } = SeguridadConexion.StartTls;

    public string? Usuario { get; set; }

    public string? ContrasenaCifrada { get; set; }

    public AutenticacionBuzon Autenticacion { get; set; }

    /// <summary>Proveedor de envío por API, si lo hay.</summary>
    public string? Proveedor { get; set; }
    /// <summary>
    /// Primer día de envíos de este remitente. Mientras dura el calentamiento, el volumen diario
    /// sigue la <see cref="Rampa"/> en vez del límite ordinario. Nulo = sin calentamiento.
    /// </summary>
    public DateOnly? CalentamientoInicio { get; set; }

    /// <summary>Límite de hoy según la rampa de calentamiento; el límite diario si no calienta.</summary>
    public int LimiteDeHoy(DateOnly hoy)
    {
        // Without a start date there is no warm-up, only the daily limit.
        if (CalentamientoInicio is not { } inicio) return LimiteDiario;
        // Zero-based: the start day itself gives 0 and takes Rampa[0] = 20.
        var dia = hoy.DayNumber - inicio.DayNumber;
        // Before the start date nothing may be sent.
        if (dia < 0) return 0;
        // Past the last ramp day the ordinary limit applies, and no ramp value may exceed
        // LimiteDiario. With LimiteDiario 200, index 5 gives 180, index 6 gives min(220, 200) =
        // 200, and index 20 gives 200.
        return Math.Min(dia < Rampa.Count ? Rampa[dia] : LimiteDiario, LimiteDiario);
    }

    /// <summary>Día del calentamiento (1..N), o null si no aplica hoy.</summary>
    public int? DiaDeCalentamiento(DateOnly hoy)
    {
        if (CalentamientoInicio is not { } inicio) return null;
        var d = hoy.DayNumber - inicio.DayNumber;
        // One-based for display. It returns null once the ramp value reaches LimiteDiario, because
        // warm-up no longer restricts anything from then on. Rampa only grows, so with
        // LimiteDiario 200 this shows days 1 to 6 and null from day 7 onward.
        return d < 0 || d >= Rampa.Count || Rampa[d] >= LimiteDiario ? null : d + 1;
    }

    /// <summary>
    /// Also caps every ramp day in LimiteDeHoy, so lowering it shortens the effective warm-up.
    /// </summary>
    public int LimiteDiario { get; set; } = 200;

    public int LimiteHorario { get; set; } = 40;

    public int IntervaloMinSeg { get; set; } = 5;

    public bool Activo { get; set; } = true;

    // --- Buzón de entrada (rebotes y respuestas) ---

    public string? ImapServidor { get; set; }

    /// <summary>
    /// 993 is the IMAP port for implicit TLS, matching the SslImplicito default of ImapSeguridad.
    /// </summary>
    public int ImapPuerto { get; set; } = 993;
    public SeguridadConexion ImapSeguridad { get; set; } = SeguridadConexion.SslImplicito;
    public string? ImapUsuario { get; set; }
    public string? ImapContrasenaCifrada { get; set; }
    public string ImapCarpeta { get; set; } = "INBOX";
    public bool RevisarRebotes { get; set; } = true;
    public bool DetectarRespuestas { get; set; } = true;

    // --- Memoria del freno ---

    public DateTime? PausadoPorFreno { get; set; }
    public string? MotivoPausa { get; set; }

    public DateTime FechaCreacion { get; set; }

    // --- Calculado, nunca se guarda ---

    [JsonIgnore]
    public bool TieneBuzonConfigurado =>
        !string.IsNullOrWhiteSpace(ImapServidor) && !string.IsNullOrWhiteSpace(ImapUsuario);

    /// <summary>Clave que identifica el buzón: servidor, puerto y usuario.</summary>
    [JsonIgnore]
    public string ClaveBuzon =>
        $"{(ImapServidor ?? "").ToLowerInvariant()}|{ImapPuerto}|{(ImapUsuario ?? "").ToLowerInvariant()}";

    /// <summary>Trozo tras la @.</summary>
    [JsonIgnore]
    public string Dominio
    {
        get
        {
            var i = EmailDe.LastIndexOf('@');
            return i <= 0 ? "localhost" : EmailDe[(i + 1)..];
        }
    }
}

/// <summary>
/// Una campaña es un conjunto de mensajes enviados a sus suscriptores.
/// Se pausa sola si el freno salta.
/// </summary>
public sealed class Campana
{
    public int Id { get; set; }

    public string Nombre { get; set; } = "";

    /// <summary>
    /// Nullable, so a campaign can exist with no remitente assigned.
    /// </summary>
    public int? IdRemitente { get; set; }

    /// <summary>Remitente correspondiente a <see cref="IdRemitente"/>.</summary>
    public Remitente? Remitente { get; set; }

    public int Prioridad { get; set; } = 5;

    public bool Activa { get; set; }

    public bool TrackearAperturas { get; set; } = true;

    public bool TrackearClics { get; set; } = true;

    public string? Notas { get; set; }

    /// <summary>Idioma de los destinatarios que no traen uno. Los que lo traen usan el suyo.</summary>
    public string IdiomaPorDefecto { get; set; } = "es";

    public SalidaAlResponder AlResponder { get; set; } = SalidaAlResponder.DeEstaCampana;

    // --- Altas: página hospedada y plugin WordPress ---

    /// <summary>Token público con el que la página del formulario y el plugin identifican la campaña.</summary>
    public string? CodigoAltas { get; set; }

    /// <summary>Activa el punto de alta de esta campaña.</summary>
    public bool AltasActivas { get; set; }

    /// <summary>Página de agradecimiento tras el alta.</summary>
    public string? UrlGraciasAltas { get; set; }

    public string? FormularioAltas { get; set; }

    public DateTime? Archivada { get; set; }

    // --- Memoria del freno ---
    public DateTime? PausadaPorFreno { get; set; }

    public string? MotivoPausa { get; set; }

    public DateTime FechaCreacion { get; set; }

    public List<HorarioCampana> Horarios { get; set; } = [];

    public List<Mensaje> Mensajes { get; set; } = [];
}

/// <summary>
/// Cuándo se envía cada día de la semana. Si falta la hora de inicio o la de fin,
/// se usa el horario general.
/// </summary>
public sealed class HorarioCampana
{
    public int IdCampana { get; set; }

    /// <summary>
    /// 1 is Monday and 7 is Sunday, as produced by Numero and Semana.
    /// </summary>
    public int DiaSemana { get; set; }

    public bool Envia { get; set; } = true;

    public int? HoraInicio { get; set; }

    public int? HoraFin { get; set; }

    public bool UsaHorarioGeneral => HoraInicio is null || HoraFin is null;

    /// <summary>
    /// DayOfWeek numbers Sunday as 0. This keeps Monday to Saturday as 1 to 6 and moves Sunday to
    /// 7, the scale DiaSemana uses.
    /// </summary>
    public static int Numero(DayOfWeek dia) => dia == DayOfWeek.Sunday ? 7 : (int)dia;

    /// <summary>
    /// Builds one row per day 1 to 7, sending only Monday to Friday (d &lt;= 5). Hours stay null,
    /// so every day uses the general schedule.
    /// </summary>
    public static List<HorarioCampana> Semana(int idCampana = 0) => Enumerable.Range(1, 7)
        .Select(d => new HorarioCampana { IdCampana = idCampana, DiaSemana = d, Envia = d <= 5 })
        .ToList();
}

/// <summary>Una campaña tiene varios mensajes; van en orden.</summary>
public sealed class Mensaje
{
    public int Id { get; set; }

    public int IdCampana { get; set; }

    /// <summary>
    /// Orden is text, so it sorts character by character. Zero padding keeps "02" ahead of "10",
    /// whereas an unpadded "9" would sort after "10".
    /// </summary>
    public string Orden { get; set; } = "01";



    public string Variante { get; set; } = "A";

    /// <summary>Días que deben pasar tras el envío del anterior.</summary>
    public int DiasDeIntervalo { get; set; }

    public bool Activo { get; set; }

    public DateTime? FechaDesde { get; set; }

    public DateTime? FechaHasta { get; set; }

    public DateTime FechaCreacion { get; set; }

    public List<VersionMensaje> Versiones { get; set; } = [];

    public Campana? Campana { get; set; }
}

public sealed class VersionMensaje
{
    public int Id { get; set; }
    public int IdMensaje { get; set; }

    public string Idioma { get; set; } = "es";

    public string Asunto { get; set; } = "";

    public string? Preheader { get; set; }
    public string CuerpoHtml { get; set; } = "";

    public string? CuerpoTexto { get; set; }

    /// <summary>El cuerpo como lo guardó el editor de bloques, para reabrirlo y retocarlo.
    /// Null: versión escrita a mano.</summary>
    public string? Bloques { get; set; }

    /// <summary>Última puntuación de SpamAssassin. Null si nunca se ha pasado.</summary>
    public decimal? PuntuacionSpam { get; set; }

    /// <summary>Cuándo se miró por última vez.</summary>
    public DateTime? FechaAnalisis { get; set; }

}
/// <summary>
/// Links one contact to one campaign. It starts active, and MotivoSalida records why it stopped.
/// </summary>
public sealed class Suscripcion
{
    public int IdContacto { get; set; }

    public int IdCampana { get; set; }

    public bool Activa { get; set; } = true;

    public DateTime FechaAlta { get; set; }

    public string? MotivoSalida { get; set; }

    public Contacto? Contacto { get; set; }
    public Campana? Campana { get; set; }
}

/// <summary>
/// Alta recibida por el plugin WordPress o la página de formulario, con su resultado.
/// </summary>
public sealed class AltaRecibida
{
    public long Id { get; set; }

    public int? IdCampana { get; set; }

    public string Email { get; set; } = "";

    /// <summary>
    /// Normalized form of Email, kept alongside the address as typed.
    /// </summary>
    public string EmailNorm { get; set; } = "";

    public string? Nombre { get; set; }

    /// <summary>Ficha ya conocida, si la hay.</summary>
    public int? IdContacto { get; set; }

    public CanalAlta Canal { get; set; }

    /// <summary>Página desde la que se envió el alta.</summary>
    public string? Pagina { get; set; }

    public DateTime Fecha { get; set; }

    public ResultadoAlta Resultado { get; set; }
}

/// <summary>Plantilla reutilizable. Guarda los bloques del editor aparte del maquetado (Html).</summary>
public sealed class Plantilla
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    public string Html { get; set; } = "";
    public string? Bloques { get; set; }
    public string? Asunto { get; set; }
    public string? Preheader { get; set; }
    public string Idioma { get; set; } = "es";
    public DateTime FechaCreacion { get; set; }
}

public sealed class Contacto
{
    public int Id { get; set; }

    public string Email { get; set; } = "";

    /// <summary>Forma canónica del correo, para que la unicidad no dependa de cómo se escriba.</summary>
    public string EmailNorm { get; set; } = "";

    public string? Nombre { get; set; }
    public string? Apellidos { get; set; }

    /// <summary>Nombre completo sin dejar huecos ni saltos cuando una de las dos partes falta.</summary>
    public static string? NombreYApellidos(string? nombre, string? apellidos)
    {
        // Null or blank parts are dropped and the rest trimmed, so " a " with null gives "a", and
        // " a " with " b " gives "a b".
        var s = string.Join(' ', new[] { nombre, apellidos }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        // Returns null rather than an empty string when both parts are blank.
        return s.Length == 0 ? null : s;
    }

    public string Dominio { get; set; } = "";

    public string? Empresa { get; set; }

    public string? Cargo { get; set; }

    public string? Telefono { get; set; }

    public string? Ciudad { get; set; }

    public string? Pais { get; set; }

    public string? Web { get; set; }

    /// <summary>Idioma por defecto de este contacto.</summary>
    public string? Idioma { get; set; }

    public string? Observaciones { get; set; }

    public DateTime Alta { get; set; }

    public DateTime? Baja { get; set; }

    public string? MotivoBaja { get; set; }

    public EstadoContacto Estado { get; set; }

    /// <summary>Rebotes duros acumulados.</summary>
    public int RebotesDuros { get; set; }

    public int RebotesBlandos { get; set; }

    public DateTime? UltimoRebote { get; set; }

    public DateTime? UltimaApertura { get; set; }

    /// <summary>
    /// Última apertura NO automática — ni proxy de servidor ni apertura en serie.
    /// </summary>
    public DateTime? UltimaAperturaHumana { get; set; }

    public DateTime? UltimoClic { get; set; }

    public DateTime? UltimaRespuesta { get; set; }

    public int TotalEnvios { get; set; }

    public int TotalAperturas { get; set; }

    public int TotalClics { get; set; }

    // --- RGPD ---

    /// <summary>De dónde salió el consentimiento: "form", "import", "manual"…</summary>
    public string? OrigenDato { get; set; }

    public DateTime? FechaConsentimiento { get; set; }

    public string? BaseLegal { get; set; }

    /// <summary>Token propio del contacto.</summary>
    public string Token { get; set; } = "";

    /// <summary>Valores de los campos personalizados de la ficha.</summary>
    public Dictionary<string, string> Personalizados { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<ContactoLista> Listas { get; set; } = [];
    public List<ContactoEtiqueta> Etiquetas { get; set; } = [];
    public List<Suscripcion> Suscripciones { get; set; } = [];
}

public sealed class Lista
{
    public int Id { get; set; }

    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    public DateTime FechaCreacion { get; set; }

    public List<ContactoLista> Contactos { get; set; } = [];
}

/// <summary>
/// Join row between a contact and a list, with the date the contact was added.
/// </summary>
public sealed class ContactoLista
{
    public int IdContacto { get; set; }
    public int IdLista { get; set; }
    public DateTime FechaAlta { get; set; }

    public Contacto? Contacto { get; set; }
    public Lista? Lista { get; set; }
}

public sealed class CampoPersonalizado
{
    public int Id { get; set; }
    public string Clave { get; set; } = "";
    public string Nombre { get; set; } = "";
    public TipoCampoPersonalizado Tipo { get; set; }
    public int Orden { get; set; }
}

public sealed class Etiqueta
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public int Color { get; set; } = 1;
    public List<ContactoEtiqueta> Contactos { get; set; } = [];
}

/// <summary>
/// Join row between a contact and a tag.
/// </summary>
public sealed class ContactoEtiqueta
{
    public int IdContacto { get; set; }
    public int IdEtiqueta { get; set; }

    public Contacto? Contacto { get; set; }
    public Etiqueta? Etiqueta { get; set; }
}

/// <summary>
/// Consulta guardada sobre los contactos.
/// </summary>
public sealed class Segmento
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// The default is an empty JSON object rather than an empty string.
    /// </summary>
    public string Definicion { get; set; } = "{}";
    public DateTime FechaCreacion { get; set; }
}

public sealed class Envio
{
    public long Id { get; set; }

    public int IdMensaje { get; set; }

    public int IdContacto { get; set; }

    public int IdCampana { get; set; }

    /// <summary>
    /// Desde qué dirección salió el correo.
    /// </summary>
    public int? IdRemitente { get; set; }

    public string Idioma { get; set; } = "es";

    /// <summary>
    /// Asunto elegido al componer el envío.
    /// </summary>
    public string? Asunto { get; set; }

    public string Token { get; set; } = "";

    public string Email { get; set; } = "";

    public string Dominio { get; set; } = "";

    public EstadoEnvio Estado { get; set; }

    public DateTime FechaCreacion { get; set; }

    public DateTime? FechaEnvio { get; set; }

    public DateTime? ProximoIntento { get; set; }

    public int Intentos { get; set; }

    /// <summary>
    /// Mensaje del servidor al fallar.
    /// </summary>
    public string? UltimoError { get; set; }

    public string? MessageId { get; set; }

    // --- Aperturas y clics ---

    public DateTime? PrimeraApertura { get; set; }

    public DateTime? UltimaApertura { get; set; }

    public int NumAperturas { get; set; }

    /// <summary>Sin las automáticas: las que no entran son proxys de correo y aperturas en serie.</summary>
    public int NumAperturasHumanas { get; set; }

    public DateTime? PrimerClic { get; set; }

    public int NumClics { get; set; }

    public bool Rebotado { get; set; }

    public DateTime? FechaBaja { get; set; }
    public DateTime? FechaRespuesta { get; set; }
}
public sealed class Apertura
{
    public long Id { get; set; }

    public long IdEnvio { get; set; }

    public DateTime Fecha { get; set; }

    /// <summary>Marcada como automática: proxy de correo o varias aperturas seguidas.</summary>
    public bool EsProxy { get; set; }

    public string? Dispositivo { get; set; }
}

public sealed class Clic
{
    public long Id { get; set; }

    public long IdEnvio { get; set; }

    public DateTime Fecha { get; set; }

    public string Url { get; set; } = "";
}

public sealed class Baja
{
    public long Id { get; set; }

    public string Email { get; set; } = "";

    /// <summary>Nulo si la dirección no está en la base.</summary>
    public int? IdContacto { get; set; }

    public long? IdEnvio { get; set; }

    public DateTime Fecha { get; set; }

    public string? Motivo { get; set; }

    public string Origen { get; set; } = "";
}
public sealed class Respuesta
{
    public long Id { get; set; }

    /// <summary>Nulo cuando la respuesta no cita ningún envío.</summary>
    public long? IdEnvio { get; set; }

    public int IdContacto { get; set; }

    public string MessageId { get; set; } = "";

    public DateTime Fecha { get; set; }

    public string? Asunto { get; set; }
}

public sealed class Supresion
{
    public int Id { get; set; }

    /// <summary>
    /// Stored only in normalized form, like Contacto.EmailNorm.
    /// </summary>
    public string EmailNorm { get; set; } = "";

    public string? Motivo { get; set; }

    public DateTime Fecha { get; set; }

    public bool Subida { get; set; }
}

public sealed class Vetado
{
    public int Id { get; set; }

    public string Huella { get; set; } = "";

    public string Pista { get; set; } = "";

    public string Motivo { get; set; } = "";

    public string Referencia { get; set; } = "";

    public DateTime Fecha { get; set; }

    public bool Subido { get; set; }
}

public sealed class Borrado
{
    public int Id { get; set; }

    public string Referencia { get; set; } = "";

    public string Huella { get; set; } = "";

    public string Pista { get; set; } = "";

    public string Solicitante { get; set; } = "";

    public DateTime Fecha { get; set; }

    public int Envios { get; set; }

    public int Aperturas { get; set; }

    public int Clics { get; set; }

    public int Listas { get; set; }

    public int Campanas { get; set; }
}

public sealed class Configuracion
{
    public string Clave { get; set; } = "";

    public string? Valor { get; set; }
}

/// <summary>Día en el que no se envía nada.</summary>
public sealed class DiaSinEnvio
{
    public DateOnly Fecha { get; set; }

    public string Descripcion { get; set; } = "";

    public OrigenDiaSinEnvio Origen { get; set; }
}

/// <summary>Fila de la tabla Eventos: registro técnico.</summary>
public sealed class RegistroEvento
{
    public long Id { get; set; }

    public DateTime Fecha { get; set; }

    public string Nivel { get; set; } = "INFO";

    public string Texto { get; set; } = "";
    public string? Origen { get; set; }

    /// <summary>No siempre hay un envío detrás del evento.</summary>
    public long? IdEnvio { get; set; }
}

/// <summary>
/// Los datos de la empresa que van en cada correo: razón social, NIF y dirección.
/// Solo hay una fila.
/// </summary>
public sealed class FichaEmpresa
{
    /// <summary>Siempre la 1: solo hay una ficha.</summary>
    public int Id { get; set; } = 1;

    public string RazonSocial { get; set; } = "";

    public string? NombreComercial { get; set; }

    public string? Nif { get; set; }

    public string? Direccion { get; set; }

    public string? CodigoPostal { get; set; }

    public string? Ciudad { get; set; }

    public string? Provincia { get; set; }

    public string? Pais { get; set; }

    public string? EmailContacto { get; set; }

    public string? Telefono { get; set; }

    public string? Web { get; set; }

    public string? LogoUrl { get; set; }

    public string? ColorPrincipal { get; set; }

    public string? FirmaNombre { get; set; }

    public string? FirmaCargo { get; set; }

    public string? FirmaTelefono { get; set; }

    public string? FirmaEmail { get; set; }

    public bool OcultarPieGalritor { get; set; }

    /// <summary>Hay razón social y dirección.</summary>
    public bool Completa => !string.IsNullOrWhiteSpace(RazonSocial) && !string.IsNullOrWhiteSpace(Direccion);

    /// <summary>Dirección en una línea, para el pie.</summary>
    public string DireccionCompleta
    {
        get
        {
            // Postal code and city are joined by a space, leaving out blank ones. The parts
            // themselves are not trimmed.
            var via = string.Join(" ", new[] { CodigoPostal, Ciudad }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // The province goes in parentheses after them. If it is the only part, the Trim below
            // removes the leading space and leaves "(Provincia)".
            if (!string.IsNullOrWhiteSpace(Provincia)) via += $" ({Provincia})";
            // Blank parts are skipped so no stray " · " remains. "Calle Mayor 1", "28001",
            // "Madrid", "Madrid", "España" gives "Calle Mayor 1 · 28001 Madrid (Madrid) · España".
            return string.Join(" · ", new[] { Direccion, via.Trim(), Pais }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}

/// <summary>
/// Dominio de destino en pausa.
/// </summary>
public sealed class ProveedorPausado
{
    public string Dominio { get; set; } = "";

    public DateTime Desde { get; set; }

    public string Motivo { get; set; } = "";
}

/// <summary>
/// Aviso registrado cuando salta el freno. <see cref="Detalle"/> lleva la descripción del aviso.
/// </summary>
public sealed class AvisoFreno
{
    public long Id { get; set; }

    public DateTime Fecha { get; set; }

    public TipoFreno Tipo { get; set; }

    public int? IdCampana { get; set; }

    public int? IdRemitente { get; set; }

    public string? Dominio { get; set; }

    public string Detalle { get; set; } = "";

    public bool Resuelto { get; set; }
}
