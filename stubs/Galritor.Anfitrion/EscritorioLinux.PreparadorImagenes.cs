// Sustituto de EscritorioWindows.PreparadorImagenes (Galritor.Escritorio, imágenes de WPF) para arrancar el programa aquí:
// lo mismo con SixLabors.ImageSharp 2.1.13, totalmente gestionado, así que carga en x86 y en Arm.
using Galritor.Contratos.Api;
using Galritor.Programa.Servicios;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Galritor.Anfitrion;

/// <summary>
/// Prepara las imágenes para enviarlas: las endereza según EXIF, las reduce a 1040 píxeles de ancho y las codifica
/// en PNG o JPEG sin pasar de 1 MB.
/// </summary>
public static class PreparadorImagenes
{
    private const int TamanoMaximo = LimitesImagenes.BytesMaximos;

    private static readonly int[] Calidades = [85, 75, 65, 55];

    /// <summary>
    /// Devuelve la imagen lista para enviar, o nulo si no se puede leer o no cabe.
    /// </summary>
    public static ImagenPreparada? Preparar(byte[] original)
    {
        try
        {
            using var imagen = Image.Load<Rgba32>(original, out IImageFormat formato);

            // Los GIF animados se envían tal cual, si caben y se les pueden leer las medidas.
            if (formato is GifFormat && imagen.Frames.Count > 1)
            {
                return original.Length <= TamanoMaximo && LimitesImagenes.Medidas(original) is { } medidas
                    ? new ImagenPreparada(original, "image/gif", medidas.Item1, medidas.Item2)
                    : null;
            }

            imagen.Mutate(x => x.AutoOrient());
            if (imagen.Width > LimitesImagenes.AnchoCorreo)
                imagen.Mutate(x => x.Resize(LimitesImagenes.AnchoCorreo, 0));
            var datos = imagen.Metadata;
            datos.ExifProfile = null;
            datos.IptcProfile = null;
            datos.XmpProfile = null;
            datos.IccProfile = null;

            if (TieneTransparencias(imagen))
            {
                var png = Codificar(imagen, new PngEncoder());
                if (png.Length <= TamanoMaximo)
                    return new ImagenPreparada(png, "image/png", imagen.Width, imagen.Height);
                imagen.Mutate(x => x.BackgroundColor(Color.White));
            }

            foreach (var calidad in Calidades)
            {
                var jpeg = Codificar(imagen, new JpegEncoder { Quality = calidad });
                if (jpeg.Length <= TamanoMaximo)
                    return new ImagenPreparada(jpeg, "image/jpeg", imagen.Width, imagen.Height);
            }
            return null;
        }
        catch (Exception e) when (e is ImageFormatException or NotSupportedException or ArgumentException
                                       or InvalidOperationException or OverflowException or IOException
                                       or ImageProcessingException)
        {
            return null;
        }
    }

    private static byte[] Codificar(Image imagen, IImageEncoder codificador)
    {
        using var flujo = new MemoryStream();
        imagen.Save(flujo, codificador);
        return flujo.ToArray();
    }

    /// <summary>
    /// Mira si algún píxel no es del todo opaco.
    /// </summary>
    private static bool TieneTransparencias(Image<Rgba32> imagen)
    {
        var transparente = false;
        imagen.ProcessPixelRows(filas =>
        {
            for (var y = 0; y < filas.Height && !transparente; y++)
            {
                foreach (ref var pixel in filas.GetRowSpan(y))
                {
                    if (pixel.A < 255)
                    {
                        transparente = true;
                        break;
                    }
                }
            }
        });
        return transparente;
    }
}
