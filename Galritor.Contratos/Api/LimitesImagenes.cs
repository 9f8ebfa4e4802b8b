namespace Galritor.Contratos.Api;

/// <summary>
/// Límites de tamaño y formato de las imágenes de campaña. Los comparten el
/// agente, que reduce la imagen antes de subirla, y el servidor, que aplica
/// los mismos números.
/// </summary>
public static class LimitesImagenes
{
    /// <summary>Tamaño máximo de la imagen que viaja (1 MB), uniforme: no
    /// depende del tipo de licencia.</summary>
    public const int BytesMaximos = 1024 * 1024;

    /// <summary>Tope del original que acepta el transformador antes de reducir
    /// la imagen. Por encima se rechaza el original; no es el límite del envío.</summary>
    public const int BytesOriginalMaximos = 15 * 1024 * 1024;

    /// <summary>Lado máximo de la imagen que viaja (4000 px).</summary>
    public const int LadoMaximo = 4000;

    /// <summary>Cupo total de almacenamiento de imágenes del remitente: 5 MB en
    /// plan gratuito, 50 MB con licencia. Además del tope por imagen de
    /// <see cref="BytesMaximos"/>.</summary>
    public const long CupoGratis = 5L * 1024 * 1024;

    /// <inheritdoc cref="CupoGratis"/>
    public const long CupoPro = 50L * 1024 * 1024;

    /// <summary>Ancho fijo de presentación de las imágenes en el correo.</summary>
    public const int AnchoCorreo = 1040;

    /// <summary>Cupo total del remitente según su licencia.</summary>
    public static long Cupo(TipoLicencia tipo) =>
        tipo == TipoLicencia.Pro ? CupoPro : CupoGratis;

    /// <summary>Extensión canónica del formato; cualquier otro tipo se toma
    /// por JPEG.</summary>
    public static string Extension(string tipo) => tipo switch
    {
        "image/png" => "png",
        "image/gif" => "gif",
        _ => "jpg",
    };

    /// <summary>Tipos admitidos.</summary>
    public static readonly IReadOnlyList<string> Tipos =
        ["image/jpeg", "image/png", "image/gif"];

    /// <summary>Tipo de la imagen por su firma (los bytes mandan, no la
    /// extensión ni la cabecera Content-Type), o null si no es de los admitidos.</summary>
    public static string? TipoDe(ReadOnlySpan<byte> b)
    {
        // Length is checked before indexing in every branch, so a short or empty span returns null
        // instead of throwing.
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return "image/jpeg";
        if (b.Length >= 8 && b[..8].SequenceEqual<byte>(
                [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return "image/png";
        // Both the 87a and 89a GIF versions are accepted.
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8'
            && (b[4] == '7' || b[4] == '9') && b[5] == 'a')
            return "image/gif";
        return null;
    }

    /// <summary>Medidas de un JPEG, PNG o GIF leyendo solo sus cabeceras, o
    /// null si los bytes no alcanzan para medirlo o las medidas no son
    /// positivas.</summary>
    public static (int ancho, int alto)? Medidas(ReadOnlySpan<byte> b)
    {
        switch (TipoDe(b))
        {
            case "image/png":
                // PNG holds width and height as big-endian 32-bit values at offsets 16 and 20, so
                // 24 bytes are needed.
                if (b.Length < 24) return null;
                return Valido(Grande32(b[16..]), Grande32(b[20..]));
            case "image/gif":
                if (b.Length < 10) return null;
                // GIF holds them as little-endian 16-bit values at offsets 6 and 8.
                return Valido(b[6] | (b[7] << 8), b[8] | (b[9] << 8));
            case "image/jpeg":
                // The scan starts after the two-byte start marker; the bound keeps reads up to i +
                // 8 inside the span.
                for (var i = 2; i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    var t = b[i + 1];
                    if (t == 0xFF) { i++; continue; }
                    // These markers have no length field, so only the two marker bytes are
                    // skipped.
                    if (t is (>= 0xD0 and <= 0xD7) or 0xD8 or 0x01)
                    { i += 2; continue; }
                    // Frame headers store height before width, hence the swapped offsets; C4, C8
                    // and CC fall in the range but are not frame headers.
                    if (t is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                        return Valido(
                            (b[i + 7] << 8) | b[i + 8],
                            (b[i + 5] << 8) | b[i + 6]);
                    // The length counts its own two bytes, and the step is always at least 2, so
                    // the loop ends.
                    i += 2 + ((b[i + 2] << 8) | b[i + 3]);
                }
                return null;
            default:
                return null;
        }
    }

    static (int, int)? Valido(int ancho, int alto) =>
        ancho > 0 && alto > 0 ? (ancho, alto) : null;

    /// <summary>
    /// Values above int.MaxValue are clamped, so 0x80000000 gives int.MaxValue, not a negative
    /// number.
    /// </summary>
    static int Grande32(ReadOnlySpan<byte> b) =>
        (int)Math.Min(int.MaxValue,
            ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3]);
}
