using MimeKit;

namespace Galritor.Core.Correo;

/// <summary>
/// Resultado de <see cref="CompositorMensaje.Componer"/>: el mensaje MIME ya
/// armado, con su MessageId, el asunto, el html y el texto finales, la URL de baja
/// y los avisos que generó el componer.
/// </summary>
public sealed class CorreoCompuesto
{
    public MimeMessage Mensaje { get; set; } = new();
    public string MessageId { get; set; } = "";
    public string AsuntoFinal { get; set; } = "";
    public string HtmlFinal { get; set; } = "";
    public string TextoFinal { get; set; } = "";
    public string UrlBaja { get; set; } = "";
    public List<string> Avisos { get; } = [];
}
