using Microsoft.EntityFrameworkCore;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Altas;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;
namespace Galritor.Programa.Servicios;

/// <summary>El formulario de Altas de una campaña: sus casillas, su URL de gracias y la clave. Cada cambio se guarda y,
/// con licencia registrada, se publica.</summary>
public sealed class ServicioAltas(IDbContextFactory<ContextoLocal> fabrica, SincronizadorGalritor sincronizador, IProtectorSecretos secretos, ServicioLicencia licencia)
{
    public const int UltimasQueSeEnsenan = 20;

    public async Task<EstadoAltas?> LeerAsync(int idCampana, CancellationToken ct = default)
    {
        await using ContextoLocal bd = await fabrica.CreateDbContextAsync(ct);
        Campana? c = await bd.Campanas.AsNoTracking().FirstOrDefaultAsync(x => x.Id == idCampana, ct);
        if (c == null) return null;

        Ajustes ajustes = new(bd);
        // Solo nombre y color, para asomar la página de gracias con la misma pinta de la landing.
        FichaEmpresa? ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct);
        // Id breaks ties between entries with the same Fecha, so the newest UltimasQueSeEnsenan
        // (20) come out in a fixed order.
        List<AltaRecibida> ultimas = await bd.AltasRecibidas.AsNoTracking().Where(a => a.IdCampana == idCampana).OrderByDescending(a => a.Fecha).ThenByDescending(a => a.Id).Take(UltimasQueSeEnsenan).ToListAsync(ct);

        string clave = await ajustes.SecretoAsync("Altas.Clave", secretos, ct);
        OpcionesFormulario opciones = OpcionesFormulario.DesdeJson(c.FormularioAltas);
        if (c.FormularioAltas == null) opciones = opciones with { Idioma = c.IdiomaPorDefecto }; // una campaña sin guardar aún arranca en su idioma
        // An empty stored key means none has been generated yet, and it is passed on as null
        // rather than "".
        return new(licencia.Registrada, c.AltasActivas, c.CodigoAltas, c.UrlGraciasAltas, opciones, c.Nombre, ficha == null ? "" : string.IsNullOrWhiteSpace(ficha.NombreComercial) ? ficha.RazonSocial : ficha.NombreComercial, ficha?.ColorPrincipal, await ajustes.TextoAsync("Seguimiento.UrlBase", ct), clave.Length > 0 ? clave : null, ultimas);
    }

    /// <summary>Apaga o vuelve a encender el formulario. Reencenderlo conserva el código que ya estaba repartido (apagar no
    /// es un código nuevo, y encenderlo no debe cambiar el que ya hay en el correo y en las paredes). Solo si nunca tuvo
    /// código, le da uno. Después publica el cambio.</summary>
    public async Task<bool> ActivarAsync(int idCampana, bool activas, CancellationToken ct = default)
    {
        await using (ContextoLocal bd = await fabrica.CreateDbContextAsync(ct))
        {
            Campana? c = await bd.Campanas.FirstOrDefaultAsync(x => x.Id == idCampana, ct);
            if (c == null) return false;
            c.AltasActivas = activas;
            // Only a campaign that never had a code gets one; switching off keeps the code, so
            // switching back on reuses it.
            if (activas && c.CodigoAltas == null)
            {
                string codigo;
                // Draws again until no campaign holds the code, so each code belongs to a single
                // campaign.
                do codigo = LimitesAltas.NuevoCodigo();
                while (await bd.Campanas.AnyAsync(x => x.CodigoAltas == codigo, ct));
                c.CodigoAltas = codigo;
            }
            await bd.SaveChangesAsync(ct);
        }
        // Publishing runs only after the change is saved and the context is released.
        return await PublicarAsync(ct);
    }

    /// <summary>Guarda las opciones y la URL de gracias de la campaña. Solo si la URL de gracias cambia, publica el
    /// cambio.</summary>
    public async Task<bool> GuardarAsync(int idCampana, OpcionesFormulario opciones, string? urlGracias, CancellationToken ct = default)
    {
        await using (ContextoLocal bd = await fabrica.CreateDbContextAsync(ct))
        {
            Campana? c = await bd.Campanas.FirstOrDefaultAsync(x => x.Id == idCampana, ct);
            if (c == null) return false;
            // A blank or unacceptable URL is stored as null, which clears any previous thank-you
            // page.
            string? gracias = UrlAceptable(urlGracias) ? urlGracias!.Trim() : null;
            // This compares the trimmed value, so re-saving the same URL with extra spaces does
            // not publish.
            bool cambiaGracias = gracias != c.UrlGraciasAltas; // sin cambio en la URL de gracias no hace falta publicar
            c.FormularioAltas = opciones.AJson();
            c.UrlGraciasAltas = gracias;
            await bd.SaveChangesAsync(ct);
            if (!cambiaGracias) return true;
        }
        return await PublicarAsync(ct);
    }

    /// <summary>Genera una clave nueva, la guarda cifrada junto con su huella y publica el cambio. Devuelve la clave nueva,
    /// para enseñarla una sola vez, y si llegó a publicarse.</summary>
    public async Task<(string? Clave, bool Publicado)> NuevaClaveAsync(CancellationToken ct = default)
    {
        // The key is returned even when publishing fails; Publicado then tells the caller it did
        // not go out.
        string clave = LimitesAltas.NuevaClave();
        await using (ContextoLocal bd = await fabrica.CreateDbContextAsync(ct))
        {
            Ajustes ajustes = new(bd);
            await ajustes.GuardarSecretoAsync("Altas.Clave", clave, secretos, ct);
            await ajustes.GuardarAsync("Altas.HuellaClave", LimitesAltas.Huella(clave), ct);
        }
        return (clave, await PublicarAsync(ct));
    }

    /// <summary>Una URL de la página de gracias: absoluta, http o https, con un dominio y de hasta 500 caracteres.</summary>
    public static bool UrlAceptable(string? url) => url != null && url.Length is > 0 and <= 500 && Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? r) && (r.Scheme == Uri.UriSchemeHttps || r.Scheme == Uri.UriSchemeHttp) && r.Host.Contains('.', StringComparison.Ordinal);

    /// <summary>
    /// Without a registered licence nothing is sent and the result is false, although the change is
    /// already saved.
    /// </summary>
    private async Task<bool> PublicarAsync(CancellationToken ct) => licencia.Registrada && (await sincronizador.AltasAhoraAsync(ct)).Errores.Count == 0;
}
