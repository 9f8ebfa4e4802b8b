using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using MimeKit;
using Galritor.Core;
using Galritor.Core.Buzones;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Correo;
using Galritor.Core.Dns;
using Galritor.Core.Envios;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Contratos.Api;

namespace Galritor.Programa.Servicios;

/// <summary>Comprobaciones de los remitentes: las pruebas locales, la puntuación de spam local, y la prueba de envío
/// real y las listas negras (medidas desde la nube). Los últimos resultados se guardan en Ajustes, junto con el
/// selector DKIM que aporte la prueba de envío.</summary>
public sealed class ServicioComprobaciones(IDbContextFactory<ContextoLocal> fabrica, ComprobacionesRemitente comprobaciones,
    ServicioBuzones buzones, ClienteApi api, IEntregaCorreo entrega, IProtectorSecretos secretos, ITokensMicrosoft tokens,
    IConsultasDns dns, TimeProvider reloj, IStringLocalizer<TextosPrograma> t)
{
    /// <summary>Tiempo máximo que la prueba de envío espera el informe antes de quedarse con lo recibido.</summary>
    public static readonly TimeSpan EsperaPruebaReal = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Clave del último informe de la prueba de envío de un remitente en Ajustes.</summary>
    public static string ClavePrueba(int id) => "Comprobacion.Prueba." + id;

    /// <summary>Clave de las listas negras del remitente en Ajustes.</summary>
    public static string ClaveListas(int id) => "Comprobacion.Listas." + id;

    /// <summary>El informe guardado de las pruebas locales; nulo si no hay.</summary>
    public async Task<InformeRemitente?> UltimoAsync(int id, CancellationToken ct = default) =>
        InformeRemitente.DesdeJson(await TextoAsync(InformeRemitente.Clave(id), ct));

    /// <summary>Lanza las pruebas locales, guarda el resultado y lo devuelve.</summary>
    public async Task<InformeRemitente> ComprobarAsync(Remitente r, CancellationToken ct = default)
    {
        var selector = await TextoAsync(ServicioBuzones.ClaveSelector(r.Id), ct);
        var informe = await comprobaciones.ComprobarAsync(r, selector.Length > 0 ? selector : null, ct);
        await buzones.GuardarComprobacionAsync(informe, ct);
        return informe;
    }

    /// <summary>El último informe de la prueba de envío del remitente; nulo si no se ha hecho ninguna.</summary>
    public async Task<InformePruebaEnvio?> UltimaPruebaAsync(int id, CancellationToken ct = default) =>
        Leer<InformePruebaEnvio>(await TextoAsync(ClavePrueba(id), ct));

    /// <summary>Manda el mensaje de prueba al buzón del servicio, espera el informe y lo devuelve. Si el informe trae
    /// un selector DKIM se guarda para el remitente. El informe queda guardado para los cambios de pantalla.
    /// <paramref name="progreso"/> recibe el aviso de que el envío se hizo y después el estado final.</summary>
    public async Task<InformePruebaEnvio> PruebaRealAsync(Remitente r, IProgress<EstadoPruebaEnvio>? progreso = null,
        CancellationToken ct = default)
    {
        var prueba = await api.PostAsync<RespuestaPruebaEnvio>("/v1/comprobaciones/prueba-envio", default(object?), ct);

        var mensaje = new MimeMessage { Subject = prueba.Asunto };
        mensaje.From.Add(new MailboxAddress(r.NombreDe, r.EmailDe));
        mensaje.To.Add(MailboxAddress.Parse(prueba.Direccion));
        mensaje.Body = new BodyBuilder
        {
            TextBody = t["PruebaReal.Cuerpo"],
            HtmlBody = "<p>" + WebUtility.HtmlEncode(t["PruebaReal.Cuerpo"]) + "</p>",
        }.ToMessageBody();   // mensaje simple de texto y HTML, sin seguimiento

        await entrega.EnviarAsync(r, await CredencialesBuzon.SmtpAsync(r, secretos, tokens, ct), mensaje, ct);
        progreso?.Report(EstadoPruebaEnvio.EnCurso);

        var limite = reloj.GetUtcNow() + EsperaPruebaReal;
        InformePruebaEnvio informe;
        do
        {
            await Task.Delay(TimeSpan.FromSeconds(5), reloj, ct);
            informe = await api.GetAsync<InformePruebaEnvio>($"/v1/comprobaciones/prueba-envio/{prueba.Id}", ct);
        }
        while (informe.Estado == EstadoPruebaEnvio.EnCurso && reloj.GetUtcNow() < limite);

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);
        await ajustes.GuardarAsync(ClavePrueba(r.Id), JsonSerializer.Serialize(informe, Json), ct);
        if (informe.SelectorDkim is { Length: > 0 } selector)
            await ajustes.GuardarAsync(ServicioBuzones.ClaveSelector(r.Id), selector, ct);
        progreso?.Report(informe.Estado);   // el resultado final
        return informe;
    }

    /// <summary>Las listas negras del último resultado guardado; nulo si no hay.</summary>
    public async Task<RespuestaListasNegras?> UltimasListasAsync(int id, CancellationToken ct = default) =>
        Leer<RespuestaListasNegras>(await TextoAsync(ClaveListas(id), ct));

    /// <summary>Comprueba si la IP de salida y el dominio aparecen en alguna de las listas y guarda el resultado.
    /// La IP sale de la prueba de envío guardada; si no hay, se resuelve la del servidor del remitente.</summary>
    public async Task<RespuestaListasNegras?> ListasNegrasAsync(Remitente r, CancellationToken ct = default)
    {
        var ultimaPrueba = await UltimaPruebaAsync(r.Id, ct);
        var ip = ultimaPrueba?.IpSalida
            ?? (await dns.DireccionesAsync(r.Servidor, ct)).FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork)?.ToString();

        var respuesta = await api.PostAsync<RespuestaListasNegras>("/v1/comprobaciones/listas-negras",
            new PeticionListasNegras(ip, ValidadorEmail.DominioDe(r.EmailDe)), ct: ct);

        await using var bd = await fabrica.CreateDbContextAsync(ct);
        await new Ajustes(bd).GuardarAsync(ClaveListas(r.Id), JsonSerializer.Serialize(respuesta, Json), ct);
        return respuesta;
    }

    /// <summary>El estado de los requisitos grandes, mezclando las pruebas locales con la prueba de envío:
    /// pasa o falla según el caso (pendiente si no están).</summary>
    public async Task<IReadOnlyList<RequisitoGrandes>> RequisitosAsync(Remitente r, InformeRemitente? informe,
        InformePruebaEnvio? prueba, CancellationToken ct = default)
    {
        ResultadoComprobacion De(TipoComprobacion tipo) => informe?.Resultados.FirstOrDefault(x => x.Tipo == tipo)?.Resultado ?? ResultadoComprobacion.Desconocido;
        var alineacion = prueba is { Estado: EstadoPruebaEnvio.Completada }
            ? prueba.Dmarc == ResultadoComprobacion.Critico ? ResultadoComprobacion.Critico : ResultadoComprobacion.Cumple
            : ResultadoComprobacion.Desconocido;

        // Quejas de abuso: los envíos de los últimos 30 días frente al umbral de Google.
        var desde = reloj.GetUtcNow().UtcDateTime.AddDays(-30);
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var enviados = await bd.Envios.CountAsync(e => e.IdRemitente == r.Id && e.Estado == EstadoEnvio.Enviado && e.FechaEnvio >= desde, ct);
        var conQueja = await bd.Contactos.CountAsync(c => c.Estado == EstadoContacto.Queja && c.Baja >= desde
            && bd.Envios.Any(e => e.IdContacto == c.Id && e.IdRemitente == r.Id), ct);
        var quejas = enviados == 0 ? ResultadoComprobacion.Desconocido
            : (double)conQueja / enviados < 0.003 ? ResultadoComprobacion.Cumple : ResultadoComprobacion.Critico;

        return
        [
            new RequisitoGrandes("Spf", De(TipoComprobacion.Spf)),
            new RequisitoGrandes("Dkim", De(TipoComprobacion.Dkim)),
            new RequisitoGrandes("Dmarc", De(TipoComprobacion.Dmarc) == ResultadoComprobacion.Critico ? ResultadoComprobacion.Critico
                : De(TipoComprobacion.Dmarc) == ResultadoComprobacion.Desconocido ? ResultadoComprobacion.Desconocido : ResultadoComprobacion.Cumple),
            new RequisitoGrandes("Alineacion", alineacion),
            new RequisitoGrandes("BajaUnClic", ResultadoComprobacion.Cumple),   // siempre activado en los envíos
            new RequisitoGrandes("Cifrado", De(TipoComprobacion.Cifrado)),
            new RequisitoGrandes("Ptr", De(TipoComprobacion.Ptr) == ResultadoComprobacion.Critico ? ResultadoComprobacion.Critico : De(TipoComprobacion.Ptr)),
            new RequisitoGrandes("Quejas", quejas),
        ];
    }

    /// <summary>El contenido repasado: cada versión de los mensajes activos de las campañas del remitente, con la
    /// puntuación de spam local, de mayor a menor. No se guarda.</summary>
    public async Task<IReadOnlyList<ContenidoRepasado>> ContenidoAsync(Remitente r, CancellationToken ct = default)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        var versiones = await bd.VersionesMensaje.AsNoTracking()
            .Where(v => bd.Mensajes.Any(m => m.Id == v.IdMensaje && m.Activo && m.Campana.IdRemitente == r.Id))
            .Select(v => new { v.IdMensaje, v.Idioma, v.Asunto, v.Preheader, v.CuerpoHtml, v.CuerpoTexto,
                Campana = bd.Mensajes.Where(m => m.Id == v.IdMensaje).Select(m => new { m.IdCampana, m.Orden, m.Campana.Nombre }).First() })
            .ToListAsync(ct);

        return versiones.Select(v => new ContenidoRepasado(v.Campana.IdCampana, v.IdMensaje, v.Campana.Nombre, v.Campana.Orden, v.Idioma,
            v.Asunto, AnalizadorSpam.Analizar(v.Asunto, v.CuerpoHtml, v.CuerpoTexto, v.Idioma, ValidadorEmail.DominioDe(r.EmailDe)).Puntuacion))
            .OrderByDescending(c => c.Puntuacion).ToList();
    }

    private async Task<string> TextoAsync(string clave, CancellationToken ct)
    {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        return await new Ajustes(bd).TextoAsync(clave, ct);
    }

    private static T? Leer<T>(string json) where T : class => json.Length == 0 ? null : TryLeer<T>(json);

    private static T? TryLeer<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }
}
