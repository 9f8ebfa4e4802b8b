namespace Galritor.Core.Rebotes;

/// <summary>Cómo se tratan los rebotes de una pasada, leído de los ajustes <c>Rebotes.*</c>.</summary>
public sealed class OpcionesRebotes
{
    public PoliticaBaja Politica { get; init; }
    public AccionRebote Accion { get; init; }
    public bool ComprobarDominios { get; init; }
    public bool LimpiarTodoLoEntendido { get; init; }
    public int DiasAtras { get; init; }
    public string CarpetaDestino { get; init; } = "";
    public int UmbralRebotesBlandos { get; init; }
    public bool SoloSimulacion { get; init; }

    public static async Task<OpcionesRebotes> CargarAsync(Ajustes ajustes, bool soloSimulacion, CancellationToken ct = default) => new()
    {
        Politica = (PoliticaBaja)await ajustes.EnteroAsync(ClavesAjustes.RebotesPolitica, ct),
        Accion = (AccionRebote)await ajustes.EnteroAsync(ClavesAjustes.RebotesAccion, ct),
        ComprobarDominios = await ajustes.SiNoAsync(ClavesAjustes.RebotesComprobarDominios, ct),
        LimpiarTodoLoEntendido = await ajustes.SiNoAsync(ClavesAjustes.RebotesLimpiarTodo, ct),
        DiasAtras = await ajustes.EnteroAsync(ClavesAjustes.RebotesDiasAtras, ct),
        CarpetaDestino = (await ajustes.TextoAsync(ClavesAjustes.RebotesCarpeta, ct)).Trim(),
        UmbralRebotesBlandos = await ajustes.EnteroAsync(ClavesAjustes.UmbralRebotesBlandos, ct),
        SoloSimulacion = soloSimulacion,
    };
}

/// <summary>Lo que salió de revisar los rebotes de un buzón.</summary>
public sealed class InformeRebotes
{
    public string Buzon { get; set; } = "";
    public bool Simulacion { get; set; }
    public List<string> Errores { get; } = [];
    public List<Rebote> Rebotes { get; } = [];
    /// <summary>Listas negras por dominio destino, con su diagnóstico.</summary>
    public Dictionary<string, string> Bloqueos { get; } = [];
    public HashSet<AvisoRebote> AvisosConfiguracion { get; } = [];
    public int MensajesRevisados { get; set; }
    public int NoReconocidos { get; set; }
    public int RebotesDetectados { get; set; }
    public int DominiosMuertos { get; set; }
    public int MensajesTratados { get; set; }
    public int SinContacto { get; set; }
    public int NoAccionables { get; set; }
    public int Accionables { get; set; }
    public int RebotesBlandos { get; set; }
    public int ContactosMarcados { get; set; }
    public int EnviosCancelados { get; set; }
    public int YaEstabanDeBaja { get; set; }
}
