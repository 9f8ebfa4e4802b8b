namespace Galritor.Contratos.Api;

/// <summary>Tipo de un evento de seguimiento.</summary>
public enum TipoEvento
{
    Apertura = 0,
    Clic = 1,
    Baja = 2,
    /// <summary>Baja de un clic (cabecera List-Unsubscribe-Post).</summary>
    BajaPorClic = 3
}
