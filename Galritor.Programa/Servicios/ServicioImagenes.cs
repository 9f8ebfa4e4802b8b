using System.Net;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Plantillas;
using Galritor.Core.Sincronizacion;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Las imágenes alojadas en el servidor para insertarlas en los correos: se preparan en el
/// escritorio y se suben; el correo sólo lleva su URL.
/// </summary>
public sealed class ServicioImagenes(ClienteApi api, IEscritorio escritorio) {

    public const int AnchoVisible = 520;

    /// <summary>Lanza ErrorImagenException si no hay conexión o el equipo no está registrado.</summary>
    public async Task<PaginaImagenes> ListarAsync(CancellationToken ct = default) {
        try {
            return await api.GetAsync<PaginaImagenes>("/v1/imagenes", ct, true);
        } catch (HttpRequestException) {
            throw new ErrorImagenException("SinConexion");
        } catch (ErrorApiException ex) when (ex.Estado == HttpStatusCode.Unauthorized) {
            throw new ErrorImagenException("SinRegistro");
        }
    }

    public async Task<ImagenSubida> SubirAsync(byte[] original, string nombre, CancellationToken ct = default) {
        if (original.Length > LimitesImagenes.BytesOriginalMaximos) {
            throw new ErrorImagenException("Grande", 15);
        }
        ImagenPreparada preparada = await escritorio.PrepararImagenAsync(original)
            ?? throw new ErrorImagenException("NoEsImagen");
        try {
            return await api.PostBytesAsync<ImagenSubida>(
                "/v1/imagenes?nombre=" + Uri.EscapeDataString(nombre),
                preparada.Datos, preparada.Tipo, ct);
        } catch (HttpRequestException) {
            throw new ErrorImagenException("SinConexion");
        } catch (ErrorApiException ex) when (ex.Codigo == "cupo-imagenes") {
            throw new ErrorImagenException("Cupo");
        } catch (ErrorApiException ex) when (ex.Estado == HttpStatusCode.Unauthorized) {
            throw new ErrorImagenException("SinRegistro");
        } catch (ErrorApiException) {
            throw new ErrorImagenException("NoEsImagen");
        }
    }

    /// <summary>Borra la imagen del servidor; si ya no existía, no es un error.</summary>
    public async Task BorrarAsync(string id, CancellationToken ct = default) {
        try {
            await api.EnviarAsync(HttpMethod.Delete, RutasApi.Imagen(id), null, ct);
        } catch (HttpRequestException) {
            throw new ErrorImagenException("SinConexion");
        } catch (ErrorApiException ex) when (ex.Estado == HttpStatusCode.NotFound) {
            // ya no existía: el resultado es el mismo.
        }
    }

    /// <summary>Lo que se inserta en el cuerpo del mensaje: la imagen a 520 px como máximo, enlazada si lleva enlace.</summary>
    public static string Html(ImagenElegida i) {
        string ancho = Math.Min(AnchoVisible, i.Ancho).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string img = $"<img src=\"{WebUtility.HtmlEncode(i.Url)}\" alt=\"{WebUtility.HtmlEncode(i.Alt)}\" width=\"{ancho}\" " +
                     $"style=\"display:block;width:100%;max-width:{ancho}px;height:auto;border:0;outline:none;text-decoration:none;\">";
        string? enlace = DisenosCorreo.Url(i.Enlace);
        return enlace is null ? img : $"<a href=\"{WebUtility.HtmlEncode(enlace)}\" style=\"text-decoration:none;\">{img}</a>";
    }
}

/// <summary>
/// Error de ServicioImagenes con una clave: el código de la UI distingue el motivo sin parsear mensajes.
/// </summary>
public sealed class ErrorImagenException(string clave, object? dato = null) : Exception(clave) {
    public string Clave { get; } = clave;
    public object? Dato { get; } = dato;
}
