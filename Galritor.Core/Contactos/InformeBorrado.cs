namespace Galritor.Core.Contactos;

/// <summary>Se lanza cuando la palabra de confirmación del borrado no es la pedida.</summary>
public sealed class ConfirmacionIncorrectaException : InvalidOperationException
{
    public ConfirmacionIncorrectaException(string palabra) : base(TextosCore.Interfaz("Borrado.ConfirmacionIncorrecta", palabra)) { }
}

/// <summary>Datos del informe de un borrado.</summary>
public sealed class InformeBorrado
{
    /// <summary>
    /// Text properties start empty rather than null, so a report built without setting them still
    /// yields strings.
    /// </summary>
    public string Referencia { get; set; } = "";
    public string Pista { get; set; } = "";
    public string Solicitante { get; set; } = "";
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Counts default to zero when not set.
    /// </summary>
    public int Envios { get; set; }
    public int Aperturas { get; set; }
    public int Clics { get; set; }
    public int Listas { get; set; }
    public int Campanas { get; set; }
}
