using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Core.Rebotes;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

/// <summary>Los ajustes que se editan en las pantallas de ajustes, leídos y guardados de una vez (claves de <see cref="ClavesAjustes"/>).</summary>
public sealed class ValoresAjustes
{
    public int HoraInicio { get; set; }
    public int HoraFin { get; set; }
    public int MaxPorProveedorHora { get; set; }
    public string EmailPruebas { get; set; } = "";
    public string EmailAdministracion { get; set; } = "";
    public bool InformeDiario { get; set; }
    public int InformeDiarioHora { get; set; }
    public string FestivosPais { get; set; } = "";
    public string? FestivosRegion { get; set; }
    public bool EmpezarAlAbrir { get; set; }
    public bool MantenerDespierto { get; set; }
    public bool MinimizarAlCerrar { get; set; }
    public int InactivosEnvios { get; set; }
    public int InactivosDias { get; set; }
    public int UmbralRebotesBlandos { get; set; }
    public PoliticaBaja RebotesPolitica { get; set; }
    public AccionRebote RebotesAccion { get; set; }
    public bool RebotesComprobarDominios { get; set; }
    public bool RebotesLimpiarTodo { get; set; }
    public int RebotesDiasAtras { get; set; }
    public string RebotesCarpeta { get; set; } = "";
    public int RespuestasMinutos { get; set; }

    public static async Task<ValoresAjustes> LeerAsync(IDbContextFactory<ContextoLocal> fabrica, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var a = new Ajustes(bd);
        var region = await a.TextoAsync(ClavesAjustes.FestivosRegion, ct);
        return new ValoresAjustes
        {
            HoraInicio = await a.EnteroAsync(ClavesAjustes.HoraInicioEnvios, ct),
            HoraFin = await a.EnteroAsync(ClavesAjustes.HoraFinEnvios, ct),
            MaxPorProveedorHora = await a.EnteroAsync(ClavesAjustes.MaxPorDominioHora, ct),
            EmailPruebas = await a.TextoAsync(ClavesAjustes.EmailPruebas, ct),
            EmailAdministracion = await a.TextoAsync(ClavesAjustes.EmailAdministracion, ct),
            InformeDiario = await a.SiNoAsync(ClavesAjustes.InformeDiario, ct),
            InformeDiarioHora = await a.EnteroAsync(ClavesAjustes.InformeDiarioHora, ct),
            FestivosPais = await a.TextoAsync(ClavesAjustes.FestivosPais, ct),
            FestivosRegion = region.Length == 0 ? null : region,
            EmpezarAlAbrir = await a.SiNoAsync(ClavesAjustes.EmpezarAlAbrir, ct),
            MantenerDespierto = await a.SiNoAsync(ClavesAjustes.MantenerDespierto, ct),
            MinimizarAlCerrar = await a.SiNoAsync(ClavesAjustes.MinimizarAlCerrar, ct),
            InactivosEnvios = await a.EnteroAsync(ClavesAjustes.InactivosEnvios, ct),
            InactivosDias = await a.EnteroAsync(ClavesAjustes.InactivosDias, ct),
            UmbralRebotesBlandos = await a.EnteroAsync(ClavesAjustes.UmbralRebotesBlandos, ct),
            RebotesPolitica = (PoliticaBaja)await a.EnteroAsync(ClavesAjustes.RebotesPolitica, ct),
            RebotesAccion = (AccionRebote)await a.EnteroAsync(ClavesAjustes.RebotesAccion, ct),
            RebotesComprobarDominios = await a.SiNoAsync(ClavesAjustes.RebotesComprobarDominios, ct),
            RebotesLimpiarTodo = await a.SiNoAsync(ClavesAjustes.RebotesLimpiarTodo, ct),
            RebotesDiasAtras = await a.EnteroAsync(ClavesAjustes.RebotesDiasAtras, ct),
            RebotesCarpeta = await a.TextoAsync(ClavesAjustes.RebotesCarpeta, ct),
            RespuestasMinutos = await a.EnteroAsync(ClavesAjustes.RespuestasMinutos, ct),
        };
    }

    public async Task GuardarAsync(IDbContextFactory<ContextoLocal> fabrica, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var a = new Ajustes(bd);
        foreach (var (clave, valor) in Pares())
            await a.GuardarAsync(clave, valor, ct);
    }

    private IEnumerable<(string, string)> Pares() =>
    [
        (ClavesAjustes.HoraInicioEnvios, N(HoraInicio)), (ClavesAjustes.HoraFinEnvios, N(HoraFin)),
        (ClavesAjustes.MaxPorDominioHora, N(MaxPorProveedorHora)),
        (ClavesAjustes.EmailPruebas, EmailPruebas), (ClavesAjustes.EmailAdministracion, EmailAdministracion),
        (ClavesAjustes.InformeDiario, N(InformeDiario)), (ClavesAjustes.InformeDiarioHora, N(InformeDiarioHora)),
        (ClavesAjustes.FestivosPais, FestivosPais), (ClavesAjustes.FestivosRegion, FestivosRegion ?? ""),
        (ClavesAjustes.EmpezarAlAbrir, N(EmpezarAlAbrir)), (ClavesAjustes.MantenerDespierto, N(MantenerDespierto)),
        (ClavesAjustes.MinimizarAlCerrar, N(MinimizarAlCerrar)),
        (ClavesAjustes.InactivosEnvios, N(InactivosEnvios)), (ClavesAjustes.InactivosDias, N(InactivosDias)),
        (ClavesAjustes.UmbralRebotesBlandos, N(UmbralRebotesBlandos)),
        (ClavesAjustes.RebotesPolitica, N((int)RebotesPolitica)), (ClavesAjustes.RebotesAccion, N((int)RebotesAccion)),
        (ClavesAjustes.RebotesComprobarDominios, N(RebotesComprobarDominios)), (ClavesAjustes.RebotesLimpiarTodo, N(RebotesLimpiarTodo)),
        (ClavesAjustes.RebotesDiasAtras, N(RebotesDiasAtras)), (ClavesAjustes.RebotesCarpeta, RebotesCarpeta),
        (ClavesAjustes.RespuestasMinutos, N(RespuestasMinutos)),
    ];

    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);
    private static string N(bool si) => si ? "1" : "0";
}
