using Galritor.Core.Correo;
using Galritor.Core.Plantillas;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Microsoft.EntityFrameworkCore;

namespace Galritor.Programa.Servicios;

/// <summary>Plantillas propias del editor de correo, guardadas en la BD local.</summary>
public sealed class ServicioPlantillas
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly TimeProvider _reloj;

    public ServicioPlantillas(IDbContextFactory<ContextoLocal> fabrica, TimeProvider reloj)
    {
        _fabrica = fabrica;
        _reloj = reloj;
    }

    /// <summary>Destinatario de ejemplo en el idioma de la plantilla. Todos los datos son ficticios.</summary>
    public static DatosDestinatario Ejemplo(string idioma) => idioma switch
    {
        "en" => new DatosDestinatario("emma.wilson@wilson-engineering.example") { Nombre = "Emma Wilson", Empresa = "Wilson Engineering", Ciudad = "Leeds" },
        "fr" => new DatosDestinatario("camille.bernard@atelier-bernard.example") { Nombre = "Camille Bernard", Empresa = "Atelier Bernard", Ciudad = "Lyon" },
        "it" => new DatosDestinatario("giulia.rossi@officine-rossi.example") { Nombre = "Giulia Rossi", Empresa = "Officine Rossi", Ciudad = "Bologna" },
        "de" => new DatosDestinatario("lena.schmidt@schmidt-metallbau.example") { Nombre = "Lena Schmidt", Empresa = "Schmidt Metallbau", Ciudad = "Stuttgart" },
        _ => new DatosDestinatario("lucia.martin@talleres-ebro.example") { Nombre = "Lucía Martín", Empresa = "Talleres Ebro", Ciudad = "Zaragoza" }
    };

    /// <summary>Ficha de empresa guardada (si aún no hay ficha con razón social, una nueva con la razón social de ejemplo).</summary>
    public async Task<FichaEmpresa> FichaAsync(string razonSocialDeEjemplo, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct);
        // A saved card with an empty company name counts as missing. The fallback card is new and
        // is never stored here.
        return ficha is { RazonSocial.Length: > 0 } ? ficha : new FichaEmpresa { RazonSocial = razonSocialDeEjemplo };
    }

    /// <summary>Compone un correo de ejemplo en el idioma dado con los datos de la ficha de empresa.</summary>
    public static string? Componer(CorreoEjemplo c, string idioma, FichaEmpresa ficha)
    {
        var contenido = c.Contenido(idioma, ficha.Web);
        return DisenosCorreo.Componer(contenido, idioma, ficha, c.Asunto(idioma));
    }

    /// <summary>Vista previa: sustituye en el HTML del editor las mismas marcas que el envío real (con un destinatario de ejemplo).</summary>
    public string Previa(string html, string idioma, string? campana = null)
    {
        // The preview uses today's local date, while saves stamp UTC.
        var campos = Personalizacion.Campos(Ejemplo(idioma), idioma, DateOnly.FromDateTime(_reloj.GetLocalNow().DateTime), campana);
        campos["UrlBaja"] = "#"; // sin enlaces reales en la vista previa
        campos["UrlVerEnNavegador"] = "#";
        return Personalizacion.Aplicar(html, campos);
    }

    /// <summary>Plantillas guardadas en la BD local.</summary>
    public async Task<List<PlantillaPropia>> PropiasAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Newest first.
        var filas = await bd.Plantillas.AsNoTracking().OrderByDescending(p => p.FechaCreacion).ToListAsync(ct);
        return filas.Select(p => new PlantillaPropia(p.Id, p.Nombre, p.Descripcion, p.Idioma, p.Asunto, p.Preheader,
            ContenidoCorreo.DesdeJson(p.Bloques), p.Html, p.FechaCreacion)).ToList();
    }

    /// <summary>Guarda una plantilla: crea, o actualiza la existente con el mismo nombre. Devuelve el id de la fila.</summary>
    public async Task<int> GuardarAsync(string nombre, string? descripcion, string idioma, string? asunto, string? preheader,
        ContenidoCorreo? contenido, string html, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Names are stored trimmed, so "Oferta " and "Oferta" map to the same template.
        nombre = nombre.Trim();
        // This query is tracked, so the changes below are written by SaveChangesAsync.
        var p = await bd.Plantillas.FirstOrDefaultAsync(x => x.Nombre == nombre, ct);
        if (p is null)
        {
            // The creation date is set only on insert, so overwriting keeps the original date and
            // its place in PropiasAsync.
            p = new Plantilla { Nombre = nombre, FechaCreacion = _reloj.GetUtcNow().UtcDateTime };
            bd.Plantillas.Add(p);
        }
        // Blank or whitespace-only text is stored as null, not as an empty string.
        p.Descripcion = string.IsNullOrWhiteSpace(descripcion) ? null : descripcion.Trim();
        p.Idioma = idioma;
        p.Asunto = string.IsNullOrWhiteSpace(asunto) ? null : asunto.Trim();
        p.Preheader = string.IsNullOrWhiteSpace(preheader) ? null : preheader.Trim();
        // A null content clears any earlier saved blocks.
        p.Bloques = contenido?.ComoJson();
        p.Html = html;
        await bd.SaveChangesAsync(ct);
        // For a new row the id is filled in only after SaveChangesAsync.
        return p.Id;
    }

    /// <summary>Comprueba si ya hay una plantilla con ese nombre (para confirmar antes de sobrescribirla).</summary>
    public async Task<bool> ExisteAsync(string nombre, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Trim the same way GuardarAsync does, so the overwrite check finds the same row the save
        // will replace.
        nombre = nombre.Trim();
        return await bd.Plantillas.AnyAsync(p => p.Nombre == nombre, ct);
    }

    public async Task EliminarAsync(int id, CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // This deletes in the database without loading the row. An unknown id deletes nothing and
        // raises no error.
        await bd.Plantillas.Where(p => p.Id == id).ExecuteDeleteAsync(ct);
    }
}
