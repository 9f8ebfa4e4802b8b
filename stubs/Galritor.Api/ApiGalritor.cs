// Sustituto local de la API de Galritor (ver Program.cs): sus rutas, con la firma de cada petición comprobada.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Galritor.Contratos;
using Galritor.Contratos.Api;
using Galritor.Contratos.Licencias;

namespace Galritor.Api;

/// <summary>Las rutas del sustituto de la API de Galritor (ver Program.cs).</summary>
public static class ApiGalritor
{
    public const string UrlPorDefecto = "http://127.0.0.1:5080";

    /// <summary>El pixel de apertura: un GIF transparente de 1×1.</summary>
    private static readonly byte[] Pixel = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

    /// <summary>
    /// La aplicación lista para arrancar. Escucha en <see cref="UrlPorDefecto"/> salvo otro <c>--urls</c>; <c>--Avisos</c>
    /// admite una lista JSON de <see cref="AvisoGalritor"/> para <c>GET /v1/avisos</c>.
    /// </summary>
    public static WebApplication Crear(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(UrlPorDefecto);
        var avisos = builder.Configuration["Avisos"] is { Length: > 0 } json
            ? JsonSerializer.Deserialize<List<AvisoGalritor>>(json, JsonSerializerOptions.Web) ?? [] : [];
        builder.Services.AddSingleton(new Almacen(TimeProvider.System, avisos));

        var app = builder.Build();
        var a = app.Services.GetRequiredService<Almacen>();
        app.Use(async (ctx, siguiente) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/v1") && !Publica(ctx.Request))
            {
                ctx.Request.EnableBuffering();
                var cuerpo = await Bytes(ctx.Request);
                var h = ctx.Request.Headers;
                var destino = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? ctx.Request.Path + ctx.Request.QueryString;
                var (inst, error) = a.Autenticar(h[FirmaPeticiones.CabeceraInstalacion], h[FirmaPeticiones.CabeceraFecha],
                    h[FirmaPeticiones.CabeceraNonce], h[FirmaPeticiones.CabeceraFirma], ctx.Request.Method, destino, cuerpo);
                if (inst is null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await ctx.Response.WriteAsJsonAsync(new ErrorApi(error));
                    return;
                }
                ctx.Items[nameof(Instalacion)] = inst;
            }
            await siguiente(ctx);
        });

        // Registro: reto de prueba de trabajo y alta de la instalación, sin firma (aún no hay secreto).
        app.MapGet(RutasApi.Reto, () =>
        {
            var reto = FirmaPeticiones.NuevoNonce();
            lock (a.Cerrojo) a.Retos[reto] = a.Reloj.GetUtcNow().AddMinutes(10);
            return new RetoRegistro(reto, PruebaTrabajo.DificultadPorDefecto);
        });
        app.MapPost(RutasApi.Instalaciones, (PeticionRegistro p, HttpRequest peticion) =>
        {
            lock (a.Cerrojo)
            {
                if (!a.Retos.Remove(p.Reto, out var caduca) || caduca < a.Reloj.GetUtcNow()
                    || !PruebaTrabajo.Cumple(p.Reto, p.Solucion, PruebaTrabajo.DificultadPorDefecto))
                    return Fallo(HttpStatusCode.BadRequest, "reto");
                if (!LimitesAltas.EmailAceptable(p.Email?.Trim()))
                    return Fallo(HttpStatusCode.BadRequest, "email");
                if (p.CodigoTraspaso is not null)
                    return Fallo(HttpStatusCode.NotFound, "codigo");
                string prefijo;
                do prefijo = TokensSeguimiento.NuevoPrefijo(); while (a.PorPrefijo(prefijo) is not null);
                var inst = new Instalacion(Guid.NewGuid(), FirmaPeticiones.NuevoSecreto(), prefijo, FirmaPeticiones.NuevoSecreto(),
                    $"{peticion.Scheme}://{peticion.Host}");
                a.Instalaciones[inst.Id] = inst;
                return Results.Ok(new RespuestaRegistro(inst.Id, inst.Secreto, inst.Prefijo, inst.ClaveFirma, inst.UrlSeguimiento, "", ""));
            }
        });

        // Licencias: ninguna. El estado es el plan gratuito sin token; activar, mover y liberar no encuentran el código.
        app.MapPost(RutasApi.LicenciaEstado, (PeticionEstadoLicencia p) =>
            new RespuestaEstadoLicencia("", TipoLicencia.Gratis, EstadoLicencia.Activa, null, null, "0.0.0", p.Version, a.Avisos().Count));
        foreach (var ruta in new[] { RutasApi.LicenciaActivar, RutasApi.InstalacionMover, RutasApi.LicenciaLiberar })
            app.MapPost(ruta, () => Fallo(HttpStatusCode.NotFound, "codigo"));

        // Sincronización.
        app.MapGet(RutasApi.Eventos, (long cursor, HttpContext c) =>
        {
            const int porPagina = 500;
            lock (a.Cerrojo)
            {
                var pendientes = Inst(c).Eventos.Where(e => e.Id > cursor).ToList();
                var pagina = pendientes.Take(porPagina).ToList();
                return new PaginaEventos(pagina, pagina.Count > 0 ? pagina[^1].Id : cursor, pendientes.Count > porPagina);
            }
        });
        app.MapPost(RutasApi.EventosConfirmar, (ConfirmarEventos p, HttpContext c) =>
        {
            lock (a.Cerrojo) Inst(c).Eventos.RemoveAll(e => e.Id <= p.Hasta);
            return Results.NoContent();
        });
        app.MapPut(RutasApi.Supresiones, (SubirSupresiones p, HttpContext c) =>
        {
            lock (a.Cerrojo)
                foreach (var s in p.Huellas) Inst(c).Supresiones[s.Huella] = s;
            return Results.NoContent();
        });
        app.MapPut("/v1/mensajes/{id:int}/version-web", (int id, VersionWeb v, HttpContext c) =>
        {
            lock (a.Cerrojo) Inst(c).Versiones[(id, v.Idioma)] = v;
            return Results.NoContent();
        });
        app.MapPost(RutasApi.MensajesActivos, (MensajesActivos p, HttpContext c) =>
        {
            lock (a.Cerrojo)
                foreach (var clave in Inst(c).Versiones.Keys.Where(k => !p.Ids.Contains(k.Mensaje)).ToList())
                    Inst(c).Versiones.Remove(clave);
            return Results.NoContent();
        });
        app.MapPut(RutasApi.PerfilBaja, (PerfilBaja p, HttpContext c) =>
        {
            lock (a.Cerrojo) Inst(c).Perfil = p;
            return Results.NoContent();
        });
        app.MapGet(RutasApi.Festivos, (string pais, int anio, string? region) =>
            pais.Length == 2 && anio is >= 1900 and <= 2200
                ? Results.Ok(Almacen.Festivos(pais.ToUpperInvariant(), anio, region))
                : Fallo(HttpStatusCode.BadRequest, "datos"));
        app.MapGet(RutasApi.Avisos, () => a.Avisos());
        app.MapPost(RutasApi.Telemetria, (Telemetria t, HttpContext c) =>
        {
            lock (a.Cerrojo) Inst(c).Telemetria = t;
            return Results.NoContent();
        });

        // Imágenes de los correos, con el cupo del plan gratuito (no hay otro).
        app.MapGet(RutasApi.Imagenes, (HttpContext c) =>
        {
            lock (a.Cerrojo)
            {
                var propias = a.Imagenes.Values.Where(i => i.Instalacion == Inst(c).Id).Select(i => i.Datos).OrderBy(i => i.Creada).ToList();
                return new PaginaImagenes(propias, propias.Sum(i => (long)i.Bytes), LimitesImagenes.Cupo(TipoLicencia.Gratis));
            }
        });
        app.MapPost(RutasApi.Imagenes, async (string? nombre, HttpContext c) =>
        {
            var bytes = await Bytes(c.Request);
            if (bytes.Length > LimitesImagenes.BytesMaximos)
                return Fallo(HttpStatusCode.RequestEntityTooLarge, "imagen-grande");
            var tipo = LimitesImagenes.TipoDe(bytes);
            if (tipo is null || LimitesImagenes.Medidas(bytes) is not { } medidas
                || medidas.ancho > LimitesImagenes.LadoMaximo || medidas.alto > LimitesImagenes.LadoMaximo)
                return Fallo(HttpStatusCode.UnsupportedMediaType, "imagen");
            lock (a.Cerrojo)
            {
                var inst = Inst(c);
                var usados = a.Imagenes.Values.Where(i => i.Instalacion == inst.Id).Sum(i => (long)i.Bytes.Length);
                if (usados + bytes.Length > LimitesImagenes.Cupo(TipoLicencia.Gratis))
                    return Fallo(HttpStatusCode.RequestEntityTooLarge, "cupo-imagenes");
                var id = TokensSeguimiento.Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));
                var datos = new ImagenSubida(id, TokensSeguimiento.UrlImagen(inst.UrlSeguimiento, id, tipo),
                    LimitesAltas.Limpio(nombre) ?? "imagen", tipo, medidas.ancho, medidas.alto, bytes.Length, a.Ahora);
                a.Imagenes[id] = new Imagen(inst.Id, datos, bytes);
                return Results.Ok(datos);
            }
        });
        app.MapDelete(RutasApi.Imagenes + "/{id}", (string id, HttpContext c) =>
        {
            lock (a.Cerrojo)
                return a.Imagenes.TryGetValue(id, out var i) && i.Instalacion == Inst(c).Id && a.Imagenes.Remove(id)
                    ? Results.NoContent() : Fallo(HttpStatusCode.NotFound, "imagen");
        });

        // Altas desde la web: la publicación de las campañas, las pendientes y su confirmación.
        app.MapPut(RutasApi.AltasPublicar, (PublicarAltas p, HttpContext c) =>
        {
            lock (a.Cerrojo)
            {
                if (p.Campanas.Any(e => !LimitesAltas.EsCodigo(e.Codigo) || a.Campana(e.Codigo) is { } otra && otra.Instalacion != Inst(c)))
                    return Fallo(HttpStatusCode.Conflict, "codigo-altas");
                Inst(c).Altas = p;
                return Results.NoContent();
            }
        });
        app.MapGet(RutasApi.AltasPendientes, (long cursor, HttpContext c) =>
        {
            lock (a.Cerrojo)
            {
                var pendientes = Inst(c).Pendientes.Where(p => p.Id > cursor).ToList();
                var pagina = pendientes.Take(LimitesAltas.PorPagina).ToList();
                return new PaginaAltas(pagina, pagina.Count > 0 ? pagina[^1].Id : cursor, pendientes.Count > LimitesAltas.PorPagina);
            }
        });
        app.MapPost(RutasApi.AltasConfirmar, (ConfirmarAltas p, HttpContext c) =>
        {
            lock (a.Cerrojo) Inst(c).Pendientes.RemoveAll(x => x.Id <= p.Hasta);
            return Results.NoContent();
        });
        // Un alta mandada por la API de la cuenta, con la clave de ingesta (Authorization: Bearer sz_alta_…).
        app.MapPost(RutasApi.Altas, (AltaExterna p, HttpRequest peticion) =>
        {
            var clave = peticion.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal).Trim();
            lock (a.Cerrojo)
            {
                if (a.Campana(p.Campana) is not ({ } inst, { } campana))
                    return Fallo(HttpStatusCode.NotFound, "campana");
                if (!LimitesAltas.EsClave(clave) || inst.Altas.HuellaClave != LimitesAltas.Huella(clave))
                    return Fallo(HttpStatusCode.Unauthorized, "clave");
                if (!LimitesAltas.EmailAceptable(p.Email?.Trim()))
                    return Fallo(HttpStatusCode.BadRequest, "email");
                var datos = new DatosContactoAlta(L(p.Nombre), L(p.Apellidos), L(p.Empresa), L(p.Cargo), L(p.Telefono), L(p.Ciudad),
                    L(p.Pais), L(p.Web), L(p.Idioma) ?? campana.Idioma,
                    p.Campos?.Take(LimitesAltas.CamposPropiosMaximos).ToDictionary(x => x.Key, x => L(x.Value) ?? ""));
                return a.Pendiente(inst, campana, p.Email!.Trim(), datos, OrigenAlta.Api, p.Consentimiento, peticion.Headers.Referer)
                    ? Results.Accepted() : Fallo(HttpStatusCode.TooManyRequests, "pendientes");
            }
        });

        // Pro: prueba de envío real y listas negras. Sin licencia Pro (y aquí no la hay) se niegan.
        app.MapPost(RutasApi.PruebaEnvio, () => Fallo(HttpStatusCode.Forbidden, "solo-pro"));
        app.MapGet(RutasApi.PruebaEnvio + "/{id}", () => Fallo(HttpStatusCode.Forbidden, "solo-pro"));
        app.MapPost(RutasApi.ListasNegras, () => Fallo(HttpStatusCode.Forbidden, "solo-pro"));

        app.MapPost(RutasApi.Diagnostico, async (string? comentario, HttpContext c) =>
        {
            var zip = await Bytes(c.Request);
            lock (a.Cerrojo)
            {
                var id = a.NuevoId();
                Inst(c).Diagnosticos.Add((id, comentario, zip));
                return Results.Ok(new { Id = id });
            }
        });

        // Seguimiento: lo que los correos llevan escrito (TokensSeguimiento) y abren los destinatarios.
        app.MapGet("/a/{token}.gif", (string token, HttpRequest p) =>
        {
            a.Apuntar(token, TipoEvento.Apertura, p.Headers.UserAgent);
            p.HttpContext.Response.Headers.CacheControl = "no-store";
            return Results.File(Pixel, "image/gif");
        });
        app.MapGet("/c/{token}", (string token, string? u, string? f, HttpRequest p) =>
        {
            string destino;
            try { destino = TokensSeguimiento.DesdeBase64Url(u ?? ""); }
            catch (FormatException) { return Pagina("Enlace no válido", "", HttpStatusCode.BadRequest); }
            Instalacion? inst;
            lock (a.Cerrojo) inst = TokensSeguimiento.EsTokenValido(token) ? a.PorPrefijo(TokensSeguimiento.PrefijoDe(token)) : null;
            if (inst is null || !TokensSeguimiento.FirmaCorrecta(token, destino, inst.ClaveFirma, f)
                || !Uri.TryCreate(destino, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                return Pagina("Enlace no válido", "", HttpStatusCode.BadRequest);
            a.Apuntar(token, TipoEvento.Clic, p.Headers.UserAgent, destino);
            return Results.Redirect(destino);
        });
        app.MapGet("/b/{token}", (string token, string? l) =>
        {
            Instalacion? inst;
            lock (a.Cerrojo) inst = TokensSeguimiento.EsTokenValido(token) ? a.PorPrefijo(TokensSeguimiento.PrefijoDe(token)) : null;
            if (inst is null) return Pagina("Enlace no válido", "", HttpStatusCode.NotFound);
            return Pagina("Darse de baja",
                $"<p>¿Quieres dejar de recibir los correos de {E(inst.Perfil?.Nombre ?? "este remitente")}?</p>" +
                "<form method=\"post\"><p><label>Si quieres, dinos por qué:<br><textarea name=\"motivo\" rows=\"3\" cols=\"40\"></textarea></label></p>" +
                $"<button type=\"submit\" style=\"background:{E(inst.Perfil?.Color ?? "#1d4ed8")};color:#fff;border:0;padding:.6em 1.2em\">Darme de baja</button></form>",
                HttpStatusCode.OK, inst.Perfil, l);
        });
        // La baja: desde la página, con su motivo, o la de un clic del cliente de correo (RFC 8058).
        app.MapPost("/b/{token}", async (string token, string? l, HttpRequest p) =>
        {
            var f = p.HasFormContentType ? await p.ReadFormAsync() : FormCollection.Empty;
            var unSoloClic = f["List-Unsubscribe"] == "One-Click";
            var inst = a.Apuntar(token, unSoloClic ? TipoEvento.BajaPorClic : TipoEvento.Baja, p.Headers.UserAgent,
                motivo: unSoloClic ? null : LimitesAltas.Limpio(f["motivo"], 500));
            if (inst is null) return Pagina("Enlace no válido", "", HttpStatusCode.NotFound);
            return Pagina("Baja hecha", $"<p>Ya no recibirás más correos de {E(inst.Perfil?.Nombre ?? "este remitente")}.</p>",
                HttpStatusCode.OK, inst.Perfil, l);
        });
        app.MapGet("/v/{instalacion:guid}/{mensaje:int}/{idioma}", (Guid instalacion, int mensaje, string idioma) =>
        {
            lock (a.Cerrojo)
            {
                var v = a.Instalaciones.GetValueOrDefault(instalacion)?.Versiones
                    .Where(x => x.Key.Mensaje == mensaje).OrderByDescending(x => x.Key.Idioma == idioma).Select(x => x.Value).FirstOrDefault();
                return v is null ? Pagina("Este correo ya no está disponible", "", HttpStatusCode.NotFound)
                    : Results.Content(v.Html, "text/html; charset=utf-8");
            }
        });
        app.MapGet("/i/{id}.{ext}", (string id) =>
        {
            lock (a.Cerrojo)
                return a.Imagenes.TryGetValue(id, out var i) ? Results.File(i.Bytes, i.Datos.Tipo) : Results.NotFound();
        });
        // El formulario de altas de una campaña, enviado desde el navegador de quien se apunta.
        app.MapPost("/alta/{codigo}", async (string codigo, HttpRequest p) =>
        {
            var f = p.HasFormContentType ? await p.ReadFormAsync() : FormCollection.Empty;
            lock (a.Cerrojo)
            {
                if (a.Campana(codigo) is not ({ } inst, { } campana))
                    return Pagina("Formulario no disponible", "", HttpStatusCode.NotFound);
                var email = f["email"].ToString().Trim();
                if (!LimitesAltas.EmailAceptable(email))
                    return Pagina("Dirección no válida", "<p>Vuelve atrás y revisa tu dirección de correo.</p>", HttpStatusCode.BadRequest);
                // El campo trampa solo lo rellenan los robots: se les contesta igual, sin guardar nada.
                if (string.IsNullOrEmpty(f[LimitesAltas.CampoTrampa]))
                {
                    string? C(string campo) => L(f[campo]);
                    var propios = f.Keys.Where(k => k.StartsWith(LimitesAltas.PrefijoCampoPropio, StringComparison.Ordinal))
                        .Take(LimitesAltas.CamposPropiosMaximos)
                        .ToDictionary(k => k[LimitesAltas.PrefijoCampoPropio.Length..], k => C(k) ?? "");
                    var datos = new DatosContactoAlta(C("nombre"), C("apellidos"), C("empresa"), C("cargo"), C("telefono"), C("ciudad"),
                        C("pais"), C("web"), C("idioma") ?? campana.Idioma, propios.Count > 0 ? propios : null);
                    if (!a.Pendiente(inst, campana, email, datos, OrigenAlta.Formulario, !string.IsNullOrEmpty(f["consentimiento"]),
                            p.Headers.Referer))
                        return Pagina("Inténtalo más tarde", "", HttpStatusCode.TooManyRequests);
                }
                return campana.UrlGracias is { } gracias ? Results.Redirect(gracias)
                    : Pagina("¡Gracias!", "<p>Hemos recibido tus datos.</p>", HttpStatusCode.OK, null, campana.Idioma);
            }
        });

        return app;
    }

    /// <summary>Las rutas sin firma: el reto y el registro (aún no hay secreto) y las altas con clave de ingesta.</summary>
    private static bool Publica(HttpRequest p) =>
        (HttpMethods.IsGet(p.Method) && p.Path == RutasApi.Reto)
        || (HttpMethods.IsPost(p.Method) && (p.Path == RutasApi.Instalaciones || p.Path == RutasApi.Altas));

    private static Instalacion Inst(HttpContext c) => (Instalacion)c.Items[nameof(Instalacion)]!;

    private static IResult Fallo(HttpStatusCode estado, string codigo) => Results.Json(new ErrorApi(codigo), statusCode: (int)estado);

    private static async Task<byte[]> Bytes(HttpRequest p)
    {
        using var memoria = new MemoryStream();
        await p.Body.CopyToAsync(memoria);
        if (p.Body.CanSeek) p.Body.Position = 0;
        return memoria.ToArray();
    }

    private static string? L(string? valor) => LimitesAltas.Limpio(valor);

    private static string E(string texto) => WebUtility.HtmlEncode(texto);

    /// <summary>Una página sencilla para el navegador del destinatario, con el nombre, el logo y el color del remitente si los subió.</summary>
    private static IResult Pagina(string titulo, string cuerpo, HttpStatusCode estado, PerfilBaja? perfil = null, string? idioma = null)
    {
        var logo = perfil?.LogoUrl is { Length: > 0 } url ? $"<p><img src=\"{E(url)}\" alt=\"{E(perfil.Nombre)}\" style=\"max-height:64px\"></p>" : "";
        var pie = perfil?.Privacidad is { Length: > 0 } privacidad ? $"<p><a href=\"{E(privacidad)}\">Privacidad</a></p>" : "";
        return Results.Content(
            $"<!DOCTYPE html><html lang=\"{E(idioma ?? "es")}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
            $"<title>{E(titulo)}</title></head><body style=\"font-family:system-ui,sans-serif;max-width:36rem;margin:3rem auto;padding:0 1rem\">" +
            $"{logo}<h1>{E(titulo)}</h1>{cuerpo}{pie}</body></html>",
            "text/html; charset=utf-8", statusCode: (int)estado);
    }
}
