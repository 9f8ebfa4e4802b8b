// Sustituto local de la API de Galritor (ver Program.cs): los datos que guarda, en memoria.
using Galritor.Contratos;
using Galritor.Contratos.Api;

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

    /// <summary>Los festivos nacionales de un país y un año: los de fecha fija y los que dependen de la Pascua.</summary>
    public static List<Festivo> Festivos(string pais, int anio)
    {
        (int Mes, int Dia, string Nombre)[] fijos = pais switch
        {
            "ES" => [(1, 1, "Año Nuevo"), (1, 6, "Epifanía del Señor"), (5, 1, "Fiesta del Trabajo"), (8, 15, "Asunción de la Virgen"),
                (10, 12, "Fiesta Nacional de España"), (11, 1, "Todos los Santos"), (12, 6, "Día de la Constitución"),
                (12, 8, "Inmaculada Concepción"), (12, 25, "Natividad del Señor")],
            "PT" => [(1, 1, "Ano Novo"), (4, 25, "Dia da Liberdade"), (5, 1, "Dia do Trabalhador"), (6, 10, "Dia de Portugal"),
                (8, 15, "Assunção de Nossa Senhora"), (10, 5, "Implantação da República"), (11, 1, "Dia de Todos os Santos"),
                (12, 1, "Restauração da Independência"), (12, 8, "Imaculada Conceição"), (12, 25, "Natal")],
            "FR" => [(1, 1, "Jour de l'an"), (5, 1, "Fête du Travail"), (5, 8, "Victoire 1945"), (7, 14, "Fête nationale"),
                (8, 15, "Assomption"), (11, 1, "Toussaint"), (11, 11, "Armistice 1918"), (12, 25, "Noël")],
            "IT" => [(1, 1, "Capodanno"), (1, 6, "Epifania"), (4, 25, "Festa della Liberazione"), (5, 1, "Festa del Lavoro"),
                (6, 2, "Festa della Repubblica"), (8, 15, "Ferragosto"), (11, 1, "Ognissanti"), (12, 8, "Immacolata Concezione"),
                (12, 25, "Natale"), (12, 26, "Santo Stefano")],
            "DE" => [(1, 1, "Neujahr"), (5, 1, "Tag der Arbeit"), (10, 3, "Tag der Deutschen Einheit"), (12, 25, "1. Weihnachtstag"),
                (12, 26, "2. Weihnachtstag")],
            _ => [],
        };
        (int Dias, string Nombre)[] moviles = pais switch
        {
            "ES" => [(-2, "Viernes Santo")],
            "PT" => [(-2, "Sexta-feira Santa"), (60, "Corpo de Deus")],
            "FR" => [(1, "Lundi de Pâques"), (39, "Ascension"), (50, "Lundi de Pentecôte")],
            "IT" => [(1, "Lunedì dell'Angelo")],
            "DE" => [(-2, "Karfreitag"), (1, "Ostermontag"), (39, "Christi Himmelfahrt"), (50, "Pfingstmontag")],
            _ => [],
        };
        var pascua = Pascua(anio);
        return [.. fijos.Select(f => new Festivo(new DateOnly(anio, f.Mes, f.Dia), f.Nombre, ""))
            .Concat(moviles.Select(m => new Festivo(pascua.AddDays(m.Dias), m.Nombre, "")))
            .OrderBy(f => f.Fecha)];
    }

    /// <summary>El domingo de Pascua del calendario gregoriano (algoritmo anónimo de Meeus).</summary>
    private static DateOnly Pascua(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        return new DateOnly(y, (h + l - 7 * m + 114) / 31, (h + l - 7 * m + 114) % 31 + 1);
    }
}
