// Sustituto local de la API de Galritor (ver Program.cs): los datos que guarda, en memoria.
using Galritor.Contratos;
using Galritor.Contratos.Api;
using PublicHoliday;

namespace Galritor.Api;

/// <summary>Una instalación registrada y lo que ha subido o ha llegado para ella.</summary>
public sealed class Instalacion(Guid id, string secreto, string prefijo, string claveFirma, string urlSeguimiento)
{
    public Guid Id { get; } = id;
    public string Secreto { get; } = secreto;
    public string Prefijo { get; } = prefijo;
    public string ClaveFirma { get; } = claveFirma;
    public string UrlSeguimiento { get; } = urlSeguimiento;
    public List<EventoSeguimiento> Eventos { get; } = [];
    public Dictionary<string, HuellaSupresion> Supresiones { get; } = [];
    public Dictionary<(int Mensaje, string Idioma), VersionWeb> Versiones { get; } = [];
    public PerfilBaja? Perfil { get; set; }
    public PublicarAltas Altas { get; set; } = new([], null!);
    public List<AltaPendiente> Pendientes { get; } = [];
    public Telemetria? Telemetria { get; set; }
    public List<(long Id, string? Comentario, byte[] Zip)> Diagnosticos { get; } = [];
}

/// <summary>Una imagen subida, con sus bytes.</summary>
public sealed record Imagen(Guid Instalacion, ImagenSubida Datos, byte[] Bytes);

/// <summary>
/// Todo lo que guarda el sustituto, en memoria y bajo un solo cerrojo: instalaciones, retos, números de un
/// solo uso, imágenes y avisos.
/// </summary>
public sealed class Almacen(TimeProvider reloj, IReadOnlyList<AvisoGalritor> avisos)
{
    public readonly Lock Cerrojo = new();
    public readonly Dictionary<Guid, Instalacion> Instalaciones = [];
    public readonly Dictionary<string, DateTimeOffset> Retos = [];
    public readonly Dictionary<string, Imagen> Imagenes = [];
    private readonly Dictionary<string, DateTimeOffset> nonces = [];
    private long ultimoId;

    public TimeProvider Reloj => reloj;
    public DateTime Ahora => reloj.GetUtcNow().UtcDateTime;
    public long NuevoId() => ++ultimoId;

    /// <summary>Los avisos vigentes ahora.</summary>
    public List<AvisoGalritor> Avisos() => [.. avisos.Where(a => a.Desde <= Ahora && (a.Hasta is null || a.Hasta >= Ahora))];

    /// <summary>
    /// La instalación que firma la petición, o el código del error: firma, fecha fuera del margen o nonce repetido.
    /// </summary>
    public (Instalacion? Instalacion, string Error) Autenticar(
        string? id, string? fecha, string? nonce, string? firma, string metodo, string destino, byte[] cuerpo)
    {
        lock (Cerrojo)
        {
            if (!Guid.TryParse(id, out var guid) || !Instalaciones.TryGetValue(guid, out var inst) || fecha is null || nonce is null
                || !FirmaPeticiones.FirmaCorrecta(inst.Secreto, metodo, destino, fecha, nonce, cuerpo, firma))
                return (null, "firma");
            var ahora = reloj.GetUtcNow();
            if (!FirmaPeticiones.FechaAceptable(fecha, ahora))
                return (null, "fecha");
            foreach (var (clave, visto) in nonces)
                if (ahora - visto > 2 * FirmaPeticiones.Margen) nonces.Remove(clave);
            return nonces.TryAdd(guid + ":" + nonce, ahora) ? (inst, "") : (null, "nonce");
        }
    }

    /// <summary>Apunta un evento de seguimiento a la instalación dueña del token; un token ajeno no deja nada.</summary>
    public Instalacion? Apuntar(string token, TipoEvento tipo, string? agente, string? url = null, string? motivo = null)
    {
        if (!TokensSeguimiento.EsTokenValido(token)) return null;
        var ua = agente ?? "";
        var proxy = ua.Contains("GoogleImageProxy", StringComparison.Ordinal) || ua.Contains("YahooMailProxy", StringComparison.Ordinal);
        var dispositivo = proxy || ua.Length == 0 ? Dispositivo.Desconocido
            : ua.Contains("iPad", StringComparison.Ordinal) || ua.Contains("Tablet", StringComparison.Ordinal) ? Dispositivo.Tableta
            : ua.Contains("Mobi", StringComparison.Ordinal) || ua.Contains("Android", StringComparison.Ordinal) ? Dispositivo.Movil
            : Dispositivo.Escritorio;
        lock (Cerrojo)
        {
            var inst = PorPrefijo(TokensSeguimiento.PrefijoDe(token));
            inst?.Eventos.Add(new EventoSeguimiento(NuevoId(), tipo, token, Ahora, proxy, dispositivo, url, motivo));
            return inst;
        }
    }

    public Instalacion? PorPrefijo(string prefijo) => Instalaciones.Values.FirstOrDefault(i => i.Prefijo == prefijo);

    /// <summary>La campaña publicada con ese código de altas y su instalación.</summary>
    public (Instalacion Instalacion, EntradaAltas Campana)? Campana(string? codigo) =>
        Instalaciones.Values.SelectMany(i => i.Altas.Campanas.Where(c => c.Codigo == codigo).Select(c => (i, c)))
            .Cast<(Instalacion, EntradaAltas)?>().FirstOrDefault();

    /// <summary>Guarda un alta pendiente; las caducadas se van y, con el cupo lleno, no entra.</summary>
    public bool Pendiente(Instalacion inst, EntradaAltas campana, string email, DatosContactoAlta datos, OrigenAlta origen,
        bool consentimiento, string? pagina)
    {
        inst.Pendientes.RemoveAll(a => a.Fecha < Ahora.AddDays(-LimitesAltas.DiasPendientes));
        if (inst.Pendientes.Count >= LimitesAltas.PendientesMaximas) return false;
        inst.Pendientes.Add(new AltaPendiente(NuevoId(), campana.IdCampana, email, datos, origen, consentimiento,
            LimitesAltas.Limpio(pagina, LimitesAltas.LargoPagina), Ahora));
        return true;
    }

    /// <summary>Los festivos de un país y un año, del paquete PublicHoliday: con los de la región donde el paquete
    /// la tiene (los estados alemanes y las naciones del Reino Unido), los nacionales en los demás; el día que se
    /// libra, uno por fecha. Un país que el paquete no tiene no da ninguno.</summary>
    public static List<Festivo> Festivos(string pais, int anio, string? region)
    {
        var parte = region?.Split('-')[^1] ?? "";
        PublicHolidayBase? calendario = pais switch
        {
            "ES" => new SpainPublicHoliday(),
            "FR" => new FrancePublicHoliday(),
            "IT" => new ItalyPublicHoliday(),
            "DE" => new GermanPublicHoliday
            {
                State = Enum.TryParse(parte, true, out GermanPublicHoliday.States estado) ? estado : GermanPublicHoliday.States.ALL,
            },
            "GB" => new UKBankHoliday(parte.ToUpperInvariant() switch
            {
                "SCT" => UKBankHoliday.UkCountries.Scotland,
                "WLS" => UKBankHoliday.UkCountries.Wales,
                "NIR" => UKBankHoliday.UkCountries.NorthernIreland,
                _ => UKBankHoliday.UkCountries.England,
            }),
            _ => null,
        };
        return calendario is null ? [] : [.. calendario.PublicHolidaysInformation(anio)
            .Select(f => new Festivo(DateOnly.FromDateTime(f.ObservedDate), f.Name, ""))
            .DistinctBy(f => f.Fecha)
            .OrderBy(f => f.Fecha)];
    }
}
