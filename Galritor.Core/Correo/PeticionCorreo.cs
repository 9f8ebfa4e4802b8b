namespace Galritor.Core.Correo;

/// <summary>
/// Todo lo que hace falta para mandar un aviso por correo. Los campos opcionales
/// (campaña, token, id de la fila de envío) se rellenan después.
/// </summary>
public sealed record PeticionCorreo(
    DatosDestinatario Destinatario,
    string Idioma,
    string Asunto,
    string CuerpoHtml)
{
    public string Preheader { get; init; }
    public string CuerpoTexto { get; init; }
    public string NombreCampana { get; init; } = "";
    public string Token { get; init; } = "";
    public int IdMensaje { get; init; }

    // ¿Metemos el pixel y reescribimos los enlaces? True por defecto.
    public bool TrackearAperturas { get; init; } = true;
    public bool TrackearClics { get; init; } = true;

    // ¿Mete al final el aviso Galritor? False por defecto.
    public bool PieGalritor { get; init; }
}
