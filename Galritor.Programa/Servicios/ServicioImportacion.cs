using Microsoft.EntityFrameworkCore;
using Galritor.Core.Correo;
using Galritor.Core.Importacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Importa contactos desde el panel: lee el fichero, casa las columnas, analiza (sin tocar
/// nada) y, si se confirma, inserta o actualiza y devuelve el informe. Cada momento del asistente
/// llama por separado y el <see cref="ContextoLocal"/> vive en su propio <c>using</c>: parsear el
/// fichero no abre la base de datos.
/// </summary>
public sealed class ServicioImportacion(
    IDbContextFactory<ContextoLocal> fabrica,
    TimeProvider reloj,
    Core.Seguridad.IPlanActual plan,
    ComprobadorDominio dominios)
{
    /// <summary>Lee un fichero elegido por el usuario.</summary>
    public Task<TablaImportada> LeerFicheroAsync(string ruta, CancellationToken ct = default)
        => LectorTabla.LeerFicheroAsync(ruta, ct);

    /// <summary>Lee texto pegado o soltado.</summary>
    public static TablaImportada LeerTexto(string texto)
    {
        var tabla = LectorTabla.LeerTexto(texto);
        // Pasted text with no rows throws here rather than returning an empty table, so the wizard
        // stops before matching. The file path does not check this here.
        if (tabla.Filas.Count == 0) throw new FicheroNoValidoException("Importar.Vacio");
        return tabla;
    }

    /// <summary>Propone la correspondencia columna → campo.</summary>
    public async Task<Dictionary<int, string>> AdivinarAsync(
        TablaImportada t, bool primeraLineaTitulos, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        // Custom fields are read without tracking, only so guessing can offer them as targets.
        var personales = await bd.CamposPersonalizados.AsNoTracking().ToListAsync(ct);
        return Importador.Adivinar(t, primeraLineaTitulos, personales);
    }

    /// <summary>
    /// Clasifica cada fila sin escribir nada.
    /// </summary>
    public async Task<AnalisisImportacion> AnalizarAsync(
        TablaImportada t, OpcionesImportacion op, IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        // Each step opens and disposes its own context, so nothing tracked carries over between
        // analysis and import.
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        // Sin comprobador no se comprueban los dominios.
        var comprob = op.ComprobarDominios ? dominios : null;
        return await new Importador(bd, reloj, plan, comprob).AnalizarAsync(t, op, progreso, ct);
    }

    /// <summary>
    /// Aplica el análisis a la base de datos y devuelve el informe del final.
    /// </summary>
    public async Task<InformeImportacion> ImportarAsync(
        AnalisisImportacion a, OpcionesImportacion op, IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        // Keep this rule identical to the one in analysis, or the import would check domains
        // differently from what the analysis showed.
        var comprob = op.ComprobarDominios ? dominios : null;
        return await new Importador(bd, reloj, plan, comprob).ImportarAsync(a, op, progreso, ct);
    }
}
