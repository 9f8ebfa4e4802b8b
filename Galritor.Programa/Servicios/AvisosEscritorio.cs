using System.Globalization;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Galritor.Core;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Las avisos del escritorio: un freno que se llevó un dato, una licencia que deja de ser la que era y
/// una versión nueva. Corren al arrancar y cada pocas horas.
/// </summary>
/// <remarks>
/// <para>
/// Cada aviso guarda la <b>última vez que se dijo</b>, así no se repite al volver a revisar; el de los
/// frenos es además más estricto que los otros dos: pregunta por los que han llegado desde que se revisó,
/// de modo que un tirón doble no dispara dos notificaciones.
/// </para>
/// <para>
/// Las notificaciones son del propio sistema
/// (<see cref="IEscritorio.Notificar(string?, string)"/>).
/// </para>
/// <para>
/// La versión sale de la respuesta del <c>estado</c> de la licencia; si no trae versión, no hay de qué
/// avisar.
/// </para>
/// </remarks>
public sealed class AvisosEscritorio
{
    /// <summary>
    /// El identificador del último freno avisado; se avisa de lo que llegue después. El
    /// prefijo, como con el resto de temas, para no chocar con los del programa.
    /// </summary>
    public const string UltimoFreno = "Notificacion.Freno";

    /// <summary>
    /// La situación de la licencia ya avisada, <c>[fecha]:[situación]</c>: se repite cada día mientras
    /// dure, pero no dos veces el mismo y mismo día <c>[A02]</c>.
    /// </summary>
    public const string UltimaLicencia = "Notificacion.Licencia";

    /// <summary>La última versión nueva avisada, para no repetirla.</summary>
    public const string UltimaVersion = "Notificacion.Version";

    /// <summary>
    /// Si la licencia era de pago la última vez que se miró <c>[A02]</c>: lo único cierto para saber si
    /// ahora se es <c>Free</c> por <b>haberse caído</b> la licencia (hay que avisar, como el día que
    /// acaba) o por <b>no tenerla nunca</b> (no hay nada que avisar).
    /// </summary>
    public const string EraPro = "Notificacion.EraPro";

    /// <summary>
    /// Con estos días o menos para que la licencia no pueda comprobarse, el aviso pasa a «vas a dejar de
    /// poder registrar» <c>[A02]</c>.
    /// </summary>
    public const int DiasSinConexionAviso = 3;

    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;
    private readonly ServicioLicencia _licencia;
    private readonly IEscritorio _escritorio;
    private readonly IStringLocalizer<TextosPrograma> _t;

    /// <summary>Un aviso que repasa los frenos, la licencia y la versión.</summary>
    public AvisosEscritorio(
        IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, ServicioLicencia licencia,
        IEscritorio escritorio, IStringLocalizer<TextosPrograma> t)
    {
        _fabrica = fabrica;
        _reloj = reloj;
        _licencia = licencia;
        _escritorio = escritorio;
        _t = t;
    }

    /// <summary>Avisa de lo que haya pasado.</summary>
    public async Task RevisarAsync(CancellationToken ct = default)
    {
        await using ContextoLocal bd = await _fabrica.CreateDbContextAsync(ct);
        var ajustes = new Galritor.Core.Ajustes(bd);

        await FrenosAsync(bd, ajustes, ct);
        await LicenciaAsync(ajustes, ct);
        await VersionAsync(ajustes, ct);
    }

    /// <summary>
    /// Los frenos que llegaron desde que se miró, de uno en uno; el primer arranque solo avisa de los del
    /// último día.
    /// </summary>
    private async Task FrenosAsync(ContextoLocal bd, Galritor.Core.Ajustes ajustes, CancellationToken ct)
    {
        string? visto = await ajustes.TextoAsync(UltimoFreno, ct);
        long? desde = long.TryParse(visto, CultureInfo.InvariantCulture, out long v) ? v : null;
        DateTime ayer = _reloj.GetUtcNow().UtcDateTime.AddDays(-1);

        List<AvisoFreno> llegaron = await bd.AvisosFreno.AsNoTracking()
            .Where(a => desde == null
                ? a.Fecha >= ayer
                : a.Id > desde)
            .OrderBy(a => a.Id)
            .ToListAsync(ct);

        foreach (AvisoFreno a in llegaron.Where(a => !a.Resuelto))
        {
            _escritorio.Notificar(_t["Notificacion.Freno.Titulo"], $"{TextosFreno.Detalle(a, _t)} {_t["Inicio.Freno." + a.Tipo]}".Trim());
        }

        // Se marca hasta lo último del todo, también para los que no se dijeron: así la próxima vuelta
        // parte de aquí, y si no llegó ninguno, del último aviso que haya.
        long hasta = llegaron.Count > 0 ? llegaron[^1].Id : desde ?? await bd.AvisosFreno.MaxAsync(a => (long?)a.Id, ct) ?? 0;
        await ajustes.GuardarAsync(UltimoFreno, hasta.ToString(CultureInfo.InvariantCulture), ct);
    }

    /// <summary>
    /// En prueba o apurando: el que está ahora, en la fecha de hoy, y vuelve a decir algo cuando deja de
    /// ser el mismo o pasa otro día. El que <b>ya</b> era <c>Free</c> no se dice: «te has quedado como
    /// estabas» no es algo que avisar.
    /// </summary>
    private async Task LicenciaAsync(Galritor.Core.Ajustes ajustes, CancellationToken ct)
    {
        string hoy = DateOnly.FromDateTime(_reloj.GetLocalNow().DateTime).ToString("O", CultureInfo.InvariantCulture);

        // Lo que está <b>pasando ahora</b>, no lo último que contestó el servidor:
        // dejar de recibirlo también cuenta — si no el aviso no llega cuando más falta hace, que es el
        // día que se va a cortar del todo.
        string? situacion = null;
        var modo = _licencia.UltimoEstado?.Estado;
        if (modo == Galritor.Contratos.Licencias.EstadoLicencia.EnGracia)
        {
            situacion = "EnGracia";
        }
        else if (_licencia.DiasSinConexionRestantes is { } d && d <= DiasSinConexionAviso)
        {
            situacion = "SinConexion";
        }

        // Lo que hace falta para avisar del final es que la licencia sí estuviera y ya no esté.
        bool eraPro = await ajustes.SiNoAsync(EraPro, ct);
        if (eraPro && !_licencia.EsPro && _licencia.Registrada)
        {
            situacion = "Terminado";
        }

        if (eraPro != _licencia.EsPro)
        {
            await ajustes.GuardarAsync(EraPro, _licencia.EsPro ? "1" : "0", ct);
        }

        if (situacion == null)
        {
            return;
        }

        string clave = hoy + ":" + situacion;
        if (await ajustes.TextoAsync(UltimaLicencia, ct) == clave)
        {
            return;
        }

        _escritorio.Notificar(
            _t["Notificacion.Licencia." + situacion + ".Titulo"],
            _t["Notificacion.Licencia." + situacion + ".Texto", _licencia.DiasSinConexionRestantes ?? 0]);
        await ajustes.GuardarAsync(UltimaLicencia, clave, ct);
    }

    /// <summary>
    /// Una versión más nueva que la que hay, según el último estado de la licencia.
    /// </summary>
    private async Task VersionAsync(Galritor.Core.Ajustes ajustes, CancellationToken ct)
    {
        string? ultima = _licencia.UltimoEstado?.UltimaVersion;
        if (ultima is not { Length: > 0 } || !EsMasNueva(ultima, _escritorio.Version))
        {
            return;
        }

        if (await ajustes.TextoAsync(UltimaVersion, ct) == ultima)
        {
            return;
        }

        _escritorio.Notificar(_t["Notificacion.Version.Titulo"], _t["Notificacion.Version.Texto", ultima]);
        await ajustes.GuardarAsync(UltimaVersion, ultima, ct);
    }

    /// <summary>
    /// Si <paramref name="candidata"/> es un número de versión mayor que <paramref name="actual"/>.
    /// Se come lo de después del guion y del signo más — <c>1.3.6-prueba.8</c> — y las que no sean un
    /// número: con dos que no parecen versión no hay nada que comparar, y muda antes que gritar.
    /// </summary>
    public static bool EsMasNueva(string candidata, string actual)
    {
        return Version.TryParse(candidata.Split('-', '+')[0], out var a)
               && Version.TryParse(actual.Split('-', '+')[0], out var b)
               && a > b;
    }
}
