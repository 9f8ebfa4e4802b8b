using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Ayuda a mirar por dentro un equipo que no es el nuestro.
/// </summary>
/// <remarks>
/// No arregla nada por su cuenta. Junta el registro de la aplicación, el estado que importa y la situación
/// de cada remitente en un zip. Lo guarda en disco o lo manda al servidor cuando hay problema.
///
/// El foco de todo es tapar los datos. De las campañas solo se cuentan,
/// los mensajes no se miran. De un contacto solo la dirección llega hecha con asteriscos.
///
/// Las comprobaciones que salen a la red no se repiten aquí: se lee lo que hay grabado.
/// </remarks>
public sealed partial class ServicioDiagnostico
{
    /// <summary>Las últimas líneas del registro que se junta.</summary>
    public const int LineasRegistro = 2000;

    /// <summary>
    /// Only these keys leave the machine; any setting not listed here never goes into the zip.
    /// </summary>
    private static readonly string[] AjustesQueSalen =
    [
        // La franja de envíos
        "HoraInicioEnvios", "HoraFinEnvios",

        // Límites de envío
        "MaxPorDominioHora", "UmbralRebotesBlandos",

        "InformeDiario", "InformeDiarioHora", "IdiomaInterfaz",

        // Instalación
        "Instalacion.Prefijo", "Instalacion.Fecha", "Sincronizacion.Ultima",

        // Festivos
        "Festivos.Pais", "Festivos.Region",

        // Inactivos
        "Inactivos.Envios", "Inactivos.Dias",

        // Rebotes y respuestas
        "Rebotes.Politica", "Rebotes.Accion", "Rebotes.ComprobarDominios",
        "Rebotes.LimpiarTodo", "Rebotes.DiasAtras", "Respuestas.Minutos",

        // Interfaz
        "Interfaz.Tema", "Interfaz.MinimizarAlCerrar", "Envio.EmpezarAlAbrir",
        "Envio.MantenerDespierto", "Copias.Ultima",

        // El primer uso.
        "PrimerArranque.Hecho",
    ];

    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly IEscritorio _escritorio;
    private readonly ClienteApi _api;
    private readonly ServicioEnvio _envio;
    private readonly ServicioSincronizacion _sincronizacion;
    private readonly IPlanActual _plan;
    private readonly TimeProvider _reloj;

    public ServicioDiagnostico(
        IDbContextFactory<ContextoLocal> fabrica,
        IEscritorio escritorio,
        ClienteApi api,
        ServicioEnvio envio,
        ServicioSincronizacion sincronizacion,
        IPlanActual plan,
        TimeProvider reloj)
    {
        _fabrica = fabrica;
        _escritorio = escritorio;
        _api = api;
        _envio = envio;
        _sincronizacion = sincronizacion;
        _plan = plan;
        _reloj = reloj;
    }

    /// <summary>Arma el zip en memoria, sin tocar el disco ni la red.</summary>
    public async Task<byte[]> ConstruirAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrica.CreateDbContextAsync(ct);

        var ajustes = new Ajustes(ctx);
        // Ordinal sorting gives the same key order on every machine and culture, so two reports
        // can be compared line by line.
        var instalacion = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var clave in AjustesQueSalen)
        {
            var valor = await ajustes.TextoAsync(clave, ct);
            // Missing or empty settings are left out instead of being written as empty strings.
            if (!string.IsNullOrEmpty(valor)) instalacion[clave] = valor;
        }

        // La situación de cada remitente. No se vuelve a comprobar
        // nada: se lee lo grabado.
        var remitentes = new List<object>();
        // Ordering by Id keeps the list of senders in the same order from one report to the next.
        foreach (var r in await ctx.Remitentes.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct))
        {
            // El motivo de la pausa puede llevar direcciones, se tapan.
            var informe = InformeRemitente.DesdeJson(await ajustes.TextoAsync(InformeRemitente.Clave(r.Id), ct));
            // Only the fields listed here leave the machine. comprobaciones is null when no report
            // has been stored for the sender.
            remitentes.Add(new
            {
                id = r.Id,
                activo = r.Activo,
                proveedor = r.Proveedor,
                servidor = r.Servidor,
                puerto = r.Puerto,
                seguridad = r.Seguridad.ToString(),
                autenticacion = r.Autenticacion.ToString(),
                limiteDiario = r.LimiteDiario,
                limiteHorario = r.LimiteHorario,
                calentamientoInicio = r.CalentamientoInicio,
                tieneBuzon = r.TieneBuzonConfigurado,
                imapServidor = r.ImapServidor,
                pausado = r.PausadoPorFreno,
                motivo = r.MotivoPausa is null ? null : Tapar(r.MotivoPausa),
                comprobaciones = informe?.Resultados
                    .Select(x => new { tipo = x.Tipo.ToString(), resultado = x.Resultado.ToString() }),
            });
        }

        // The database section holds counts only; no contact, campaign or message content is read.
        var datos = new
        {
            generado = _reloj.GetUtcNow().UtcDateTime,
            instalacion = new
            {
                version = _escritorio.Version, windows = _escritorio.Windows,
                runtime = RuntimeInformation.FrameworkDescription,
                arquitectura = RuntimeInformation.ProcessArchitecture.ToString(),
            },
            sesion = new
            {
                idioma = CultureInfo.CurrentUICulture.Name,
                zona = _reloj.LocalTimeZone.Id,
                plan = _plan.EsPro,
            },
            envio = new
            {
                activo = _envio.Estado.Activo,
                motivo = _envio.Estado.Motivo.ToString(),
                enviadosSesion = _envio.Estado.EnviadosSesion,
                erroresSesion = _envio.Estado.ErroresSesion,
                pendientes = _envio.Estado.Pendientes,
            },
            sincronizacion = new { ultima = _sincronizacion.Ultima, conProblemas = _sincronizacion.ConProblemas },
            @base = new
            {
                contactos = (await ctx.Contactos.GroupBy(c => c.Estado)
                    .Select(g => new { estado = g.Key, n = g.Count() })
                    .ToDictionaryAsync(x => x.estado.ToString(), x => x.n, ct)),
                campanas = await ctx.Campanas.CountAsync(ct),
                campanasActivas = await ctx.Campanas.CountAsync(c => c.Activa, ct),
                mensajes = await ctx.Mensajes.CountAsync(ct),
                envios = (await ctx.Envios.GroupBy(e => e.Estado)
                    .Select(g => new { estado = g.Key, n = g.Count() })
                    .ToDictionaryAsync(x => x.estado.ToString(), x => x.n, ct)),
                aperturas = await ctx.Aperturas.CountAsync(ct),
                clics = await ctx.Clics.CountAsync(ct),
                supresiones = await ctx.Supresiones.CountAsync(ct),
                avisosFreno = await ctx.AvisosFreno.CountAsync(a => !a.Resuelto, ct),
            },
            instalacionConfig = instalacion,
            remitentes,
        };

        var registro = new StringBuilder();
        // The newest LineasRegistro events are taken by descending Id and then reversed, so the
        // text reads oldest first. With 5000 events, ids 3001 to 5000 are written in ascending
        // order.
        var eventos = await ctx.Registro.AsNoTracking()
            .OrderByDescending(e => e.Id).Take(LineasRegistro).ToListAsync(ct);
        // PadRight(5) keeps the columns aligned but does not cut longer levels. A null Origen is
        // written as "-".
        foreach (var e in eventos.AsEnumerable().Reverse())
            registro.Append(e.Fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append(' ').Append(e.Nivel.PadRight(5)).Append(' ').Append(e.Origen ?? "-")
                .Append(": ").AppendLine(Tapar(e.Texto));

        // El zip se arma en un flujo aparte y ahí se cierra, si no el contenedor sale medio escrito.
        using var memoria = new MemoryStream();
        // leaveOpen is true so that disposing the archive writes its central directory into
        // memoria without closing it; ToArray below must run only after this block ends, or the
        // zip comes out incomplete.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
        {
            // Each entry stream is disposed before the next entry is created, because an archive
            // in Create mode allows only one open entry at a time.
            await using (var s = zip.CreateEntry("diagnostico.json", CompressionLevel.Optimal).Open())
                await JsonSerializer.SerializeAsync(s, datos, Json, ct);

            await using (var s = zip.CreateEntry("registro.txt", CompressionLevel.Optimal).Open())
                await s.WriteAsync(Encoding.UTF8.GetBytes(registro.ToString()), ct);
        }
        return memoria.ToArray();
    }

    /// <summary>Lo manda al servidor. Devuelve el número para cruzarlo con la incidencia.</summary>
    public async Task<long> EnviarAsync(string? comentario, CancellationToken ct = default)
    {
        var zip = await ConstruirAsync(ct);

        // El comentario va en la ruta; el cuerpo es el zip.
        var ruta = "/v1/diagnostico" +
            (string.IsNullOrWhiteSpace(comentario) ? ""
                : "?comentario=" + Uri.EscapeDataString(comentario.Trim()[..Math.Min(LineasRegistro, comentario.Trim().Length)]));
        // A comment that is only whitespace sends no query string. Otherwise it is trimmed and cut
        // to LineasRegistro characters before escaping, so the escaped form can still be longer.
        var respuesta = await _api.PostBytesAsync<RespuestaDiagnostico>(ruta, zip, "application/zip", ct);
        return respuesta.Id;
    }

    /// <summary>Lo guarda en el disco para mandarlo nosotros por cualquier otro sitio.</summary>
    public async Task<string?> GuardarAsync(CancellationToken ct = default)
    {
        // The name goes down to the minute, so two saves within the same minute suggest the same
        // file name.
        var nombre = $"galritor-diagnostico-{_reloj.GetLocalNow():yyyy-MM-dd-HHmm}.zip";
        var ruta = await _escritorio.GuardarComoAsync(nombre, TipoFichero.Zip);
        // A null path means the save dialog was cancelled, and nothing is built or written.
        if (ruta is null) return null;

        var zip = await ConstruirAsync(ct);
        // Any existing file at the chosen path is overwritten.
        await File.WriteAllBytesAsync(ruta, zip, ct);
        return ruta;
    }

    /// <summary>Tapa la parte local de cada correo y deja el dominio.</summary>
    public static string Tapar(string texto) =>
        Email().Replace(texto, m => "•••@" + m.Groups[1].Value);

    [GeneratedRegex(@"[A-Za-z0-9._%+'\-]+@([A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+)")]
    private static partial Regex Email();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
