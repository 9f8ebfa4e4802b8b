/*
 * Turns raw image bytes into an image ready to send, or null when they can't be decoded or can't
 * be made to fit the byte limit. PrepararAsync runs Preparar on its own background STA thread and
 * passes back the result or exception through a TaskCompletionSource. Preparar decodes the first
 * frame and passes multi-frame GIFs through unchanged. Other images are straightened by their EXIF
 * orientation and scaled down to the mail width. PNG is tried only when some pixel is actually
 * transparent, with JPEG at falling quality as the fallback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galritor.Contratos.Api;
using Galritor.Programa.Servicios;

namespace Galritor.Escritorio;

/// <summary>
/// Prepara las imágenes para enviarlas, en un hilo STA propio: las endereza según EXIF, las reduce
/// a 1040 píxeles de ancho y las codifica en PNG o JPEG sin pasar de 1 MB.
/// </summary>
public static class PreparadorImagenes
{
    /// <summary>
    /// Every encoded result, and any GIF passed through, is compared against this with &lt;=.
    /// </summary>
    private const int TamanoMaximo = LimitesImagenes.BytesMaximos;

    /// <summary>
    /// Tried in this order, stopping at the first JPEG that fits; if even quality 55 is too large,
    /// Preparar returns null.
    /// </summary>
    private static readonly int[] Calidades = [85, 75, 65, 55];

    /// <summary>
    /// Formats with no alpha channel; images in any other format get the per-pixel transparency
    /// check.
    /// </summary>
    private static readonly PixelFormat[] Opacos =
    [
        PixelFormats.Bgr24, PixelFormats.Bgr32, PixelFormats.Rgb24, PixelFormats.Rgb48,
        PixelFormats.Bgr101010, PixelFormats.Bgr555, PixelFormats.Bgr565, PixelFormats.Cmyk32,
        PixelFormats.Gray2, PixelFormats.Gray4, PixelFormats.Gray8, PixelFormats.Gray16,
        PixelFormats.Gray32Float, PixelFormats.BlackWhite
    ];

    public static Task<ImagenPreparada?> PrepararAsync(byte[] original)
    {
        // Continuations run asynchronously, so awaiting code does not run on this short-lived
        // thread when the result is set.
        var tarea = new TaskCompletionSource<ImagenPreparada?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var hilo = new Thread(() =>
        {
            try
            {
                tarea.SetResult(Preparar(original));
            }
            catch (Exception e)
            {
                tarea.SetException(e);
            }
        }) { IsBackground = true, Name = "Preparar imagen" };
        // The apartment state must be set before Start, so every WPF imaging object in Preparar is
        // created on this STA thread.
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        return tarea.Task;
    }

    /// <summary>
    /// Devuelve la imagen lista para enviar, o nulo si no se puede leer o no cabe.
    /// </summary>
    public static ImagenPreparada? Preparar(byte[] original)
    {
        try
        {
            using var flujo = new MemoryStream(original, writable: false);
            var decodificador = BitmapDecoder.Create(flujo,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            // Still images use only this first frame, even if the container holds more.
            var marco = decodificador.Frames[0];

            // Los GIF animados se envían tal cual, si caben y se les pueden leer las medidas.
            if (decodificador is GifBitmapDecoder && decodificador.Frames.Count > 1)
            {
                // A GIF whose dimensions LimitesImagenes.Medidas can't read is rejected like an
                // oversized one.
                return original.Length <= TamanoMaximo && LimitesImagenes.Medidas(original) is { } medidas
                    ? new ImagenPreparada(original, "image/gif", medidas.Item1, medidas.Item2)
                    : null;
            }

            BitmapSource imagen = Girada(marco, Orientacion(marco));
            if (imagen.PixelWidth > LimitesImagenes.AnchoCorreo)
            {
                // The same factor on both axes keeps the aspect ratio: a width twice AnchoCorreo
                // gives 0.5, halving both sides.
                var escala = (double)LimitesImagenes.AnchoCorreo / imagen.PixelWidth;
                imagen = new TransformedBitmap(imagen, new ScaleTransform(escala, escala));
            }
            imagen.Freeze();

            // A format without alpha can't be transparent, so the pixel scan below is skipped for
            // it.
            var conAlfa = !Opacos.AsSpan().Contains(imagen.Format);
            if (conAlfa && TieneTransparencias(imagen))
            {
                // A PNG over the limit is not rejected; control falls through to the JPEG
                // attempts.
                var png = Codificar(new PngBitmapEncoder(), imagen);
                if (png.Length <= TamanoMaximo)
                    return new ImagenPreparada(png, "image/png", imagen.PixelWidth, imagen.PixelHeight);
            }

            // JPEG has no alpha, so images that may have it are first composed onto white to fill
            // transparent areas, then converted to three-byte Bgr24.
            var opaca = new FormatConvertedBitmap(conAlfa ? SobreBlanco(imagen) : imagen, PixelFormats.Bgr24, null, 0);
            opaca.Freeze();
            foreach (var calidad in Calidades)
            {
                var jpeg = Codificar(new JpegBitmapEncoder { QualityLevel = calidad }, opaca);
                if (jpeg.Length <= TamanoMaximo)
                    return new ImagenPreparada(jpeg, "image/jpeg", opaca.PixelWidth, opaca.PixelHeight);
            }
            // Reached only when all four quality levels exceed the limit.
            return null;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException
                                       or InvalidOperationException or OverflowException or COMException
                                       or IOException)
        {
            // Only these decoding and encoding failures become null; any other exception
            // propagates and, through PrepararAsync, faults the returned task.
            return null;
        }
    }

    private static byte[] Codificar(BitmapEncoder codificador, BitmapSource imagen)
    {
        // A WPF encoder can be saved only once, so each call takes a fresh encoder holding this
        // single frame.
        codificador.Frames.Add(BitmapFrame.Create(imagen));
        using var flujo = new MemoryStream();
        codificador.Save(flujo);
        return flujo.ToArray();
    }

    /// <summary>
    /// Orientación EXIF de la imagen, o 1 si no la trae o no es válida.
    /// </summary>
    private static int Orientacion(BitmapFrame marco)
    {
        try
        {
            var metadatos = marco.Metadata as BitmapMetadata;
            // Only a ushort from 1 to 8 is accepted; a missing tag or any other value falls back
            // to 1, which Girada leaves unchanged.
            if (metadatos?.GetQuery("System.Photo.Orientation") is ushort q
                && q is >= 1 and <= 8) return q;

            return 1;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException
                                       or COMException or ArgumentException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Endereza la imagen según su orientación EXIF.
    /// </summary>
    private static BitmapSource Girada(BitmapSource imagen, int orientacion) => orientacion switch
    {
        3 => new TransformedBitmap(imagen, new RotateTransform(180)),
        6 => new TransformedBitmap(imagen, new RotateTransform(90)),
        8 => new TransformedBitmap(imagen, new RotateTransform(270)),
        2 => new TransformedBitmap(imagen, new ScaleTransform(-1, 1)),
        4 => new TransformedBitmap(imagen, new ScaleTransform(1, -1)),
        5 => new TransformedBitmap(new TransformedBitmap(imagen, new RotateTransform(90)),
                new ScaleTransform(-1, 1)),
        7 => new TransformedBitmap(new TransformedBitmap(imagen, new RotateTransform(270)),
                new ScaleTransform(-1, 1)),
        _ => imagen
    };

    /// <summary>
    /// Mira si algún píxel no es del todo opaco.
    /// </summary>
    private static bool TieneTransparencias(BitmapSource imagen)
    {
        var bgra = new FormatConvertedBitmap(imagen, PixelFormats.Bgra32, null, 0);
        // Bgra32 takes four bytes per pixel, so one row is width × 4 bytes with no padding.
        var paso = bgra.PixelWidth * 4;
        var buffer = new byte[paso * bgra.PixelHeight];
        bgra.CopyPixels(buffer, paso, 0);
        // Starting at 3 and stepping by 4 reads only the alpha byte of each B, G, R, A group:
        // indices 3, 7, 11, and so on.
        for (var i = 3; i < buffer.Length; i += 4)
        {
            if (buffer[i] < 255)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Compone la imagen sobre blanco, para codificarla sin transparencia.
    /// </summary>
    private static BitmapSource SobreBlanco(BitmapSource imagen)
    {
        var lienzo = new DrawingVisual();
        using (var dibujo = lienzo.RenderOpen())
        {
            // The white rectangle is drawn first, so the image blends over it.
            dibujo.DrawRectangle(Brushes.White, null, new Rect(0, 0, imagen.PixelWidth, imagen.PixelHeight));
            dibujo.DrawImage(imagen, new Rect(0, 0, imagen.PixelWidth, imagen.PixelHeight));
        }
        // At 96 DPI, device-independent units equal pixels, so the Rects above cover exactly the
        // bitmap.
        var mapa = new RenderTargetBitmap(imagen.PixelWidth, imagen.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        mapa.Render(lienzo);
        mapa.Freeze();
        return mapa;
    }
}
