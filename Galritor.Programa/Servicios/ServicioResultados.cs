namespace Galritor.Programa.Servicios;

using Microsoft.EntityFrameworkCore;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Datos;

/// <summary>La pantalla Resultados: una consulta por gráfica y tabla.</summary>
public sealed class ServicioResultados(
    IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj, IPlanActual plan, IEscritorio escritorio)
{
    /// <summary>
    /// Caps only Aperturas and Clics. AQuienLlamar uses its own 100.
    /// </summary>
    public const int MaximoFilas = 500;

    /// <summary>Cada consulta se ejecuta con su propio contexto: nunca se comparte un DbContext entre peticiones.</summary>
    private async Task<T> ConAsync<T>(Func<ConsultasResultados, CancellationToken, Task<T>> consulta, CancellationToken ct)
    {
        // The query is awaited inside the using: returning its task unawaited would dispose the
        // context while it still runs.
        await using ContextoLocal bd = await fabrica.CreateDbContextAsync(ct);
        return await consulta(new ConsultasResultados(bd, reloj, plan), ct);
    }

    /// <summary>
    /// Any other period gives null, meaning no lower bound. Filtro steps back dias - 1 days, so a
    /// Semana with local today on the 10th starts at local midnight of the 4th.
    /// </summary>
    public static int? Dias(PeriodoResultados p) => p switch
    {
        PeriodoResultados.Semana => 7, PeriodoResultados.Mes => 30,
        PeriodoResultados.Trimestre => 90, _ => p is PeriodoResultados.Ano ? 365 : null
    };

    // El período se mide en días del calendario LOCAL del usuario —un día acaba cuando acaba el suyo, que en UTC llevaba horas
    // empezado— y en su reloj: abarca los días enteros, de la medianoche en que cae en UTC hasta ahora. Sin Hasta, camina hasta
    // hoy.
    public FiltroResultados Filtro(PeriodoResultados periodo, int? idCampana) =>
        new(Dias(periodo) is { } dias ? Medianoche(DateOnly.FromDateTime(reloj.GetLocalNow().DateTime).AddDays(1 - dias)) : null, null, idCampana);

    /// <summary>
    /// Local midnight converted to UTC. If that midnight falls in a DST gap, ConvertTimeToUtc
    /// throws.
    /// </summary>
    private DateTime Medianoche(DateOnly dia) => TimeZoneInfo.ConvertTimeToUtc(dia.ToDateTime(TimeOnly.MinValue), reloj.LocalTimeZone);

    /// <summary>Las campañas para el filtro de la cabecera.</summary>
    public async Task<List<(int Id, string Nombre)>> CampanasAsync(CancellationToken ct = default)
    {
        await using ContextoLocal bd = await fabrica.CreateDbContextAsync(ct);
        // Projected to an anonymous type and turned into tuples in memory, because expression
        // trees cannot contain tuple literals.
        var campanas = await bd.Campanas.AsNoTracking()
            .OrderBy(c => c.Nombre).Select(c => new { c.Id, c.Nombre }).ToListAsync(ct);
        return campanas.Select(c => (c.Id, c.Nombre)).ToList();
    }

    public Task<Metricas> TotalAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.TotalAsync(f, t), ct);

    public Task<List<FilaCampana>> PorCampanaAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.PorCampanaAsync(f, t), ct);

    public Task<List<FilaMensaje>> PorMensajeAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.PorMensajeAsync(f, t), ct);

    public Task<List<FilaProveedor>> PorProveedorAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.PorProveedorAsync(f, t), ct);

    public Task<List<FilaApertura>> AperturasAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.AperturasAsync(f, MaximoFilas, t), ct);

    public Task<List<FilaClic>> ClicsAsync(FiltroResultados f, CancellationToken ct = default) =>
        ConAsync((c, t) => c.ClicsAsync(f, MaximoFilas, t), ct);

    public Task<List<FilaInteres>> AQuienLlamarAsync(CancellationToken ct = default) =>
        ConAsync((c, t) => c.AQuienLlamarAsync(100, t), ct);

    /// <summary>Los días del período —solo aparecen los que tuvieron envíos en la consulta—, rellenados hasta hoy con ceros
    /// para que la serie se dibuje continua. Sin período, la serie empieza en el primer día con datos.</summary>
    public async Task<List<FilaDia>> PorDiaAsync(FiltroResultados f, CancellationToken ct = default)
    {
        List<FilaDia> dias = await ConAsync((c, t) => c.PorDiaAsync(f, t), ct);
        // With no rows, no zero-filled series is returned, even when a period is set.
        if (dias.Count == 0)
            return dias;
        DateOnly hoy = DateOnly.FromDateTime(reloj.GetLocalNow().DateTime);
        // Desde is turned back into the local day, so the series starts on the day Filtro chose.
        // Without it, rows must arrive in ascending day order.
        DateOnly desde = f.Desde is { } d ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(d, reloj.LocalTimeZone)) : dias[0].Dia;
        // Throws on a repeated day, so the query must return one row per day.
        Dictionary<DateOnly, FilaDia> conDatos = dias.ToDictionary(x => x.Dia);
        List<FilaDia> serie = [];
        // Rows dated after today are dropped. If desde is later than today, the series is empty.
        for (DateOnly dia = desde; dia <= hoy; dia = dia.AddDays(1))
            serie.Add(conDatos.GetValueOrDefault(dia) ?? new FilaDia(dia, Metricas.Cero));
        return serie;
    }

    /// <summary>Plan Pro. Aquí se escribe el fichero en disco: es específico de escritorio y no lo hace Core.</summary>
    public Task<string?> ExportarAsync(TablaExportable tabla, FormatoExportacion formato, string idioma, CancellationToken ct = default)
    {
        // The plan check runs before the save dialog opens.
        plan.ExigirPro(FuncionPro.ExportarResultados);
        return GuardarTablaAsync(tabla, formato, idioma, ct);
    }

    public async Task<string?> GuardarTablaAsync(TablaExportable tabla, FormatoExportacion formato, string idioma, CancellationToken ct = default)
    {
        string extension = formato == FormatoExportacion.Csv ? ".csv" : ".xlsx";
        string nombre = $"{tabla.Nombre} {reloj.GetLocalNow():yyyy-MM-dd}{extension}";
        string? ruta = await escritorio.GuardarComoAsync(
            nombre, formato == FormatoExportacion.Csv ? TipoFichero.Csv : TipoFichero.Xlsx);
        // A null route means nothing is written.
        if (ruta is null)
            return null;
        // File.Create overwrites an existing file.
        await using FileStream fichero = File.Create(ruta);
        if (formato == FormatoExportacion.Csv)
            await Exportador.CsvAsync(fichero, tabla.Titulos, tabla.Filas, idioma, ct);
        else
            Exportador.Xlsx(fichero, tabla.Nombre, tabla.Titulos, tabla.Filas);
        return ruta;
    }
}
