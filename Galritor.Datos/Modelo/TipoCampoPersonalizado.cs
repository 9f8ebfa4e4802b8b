namespace Galritor.Datos.Modelo;

// Tipo de cada campo personalizado del contacto. No afecta al envío: al
// insertar se vuelve texto y se escapa con los demás datos del contacto.
public enum TipoCampoPersonalizado : byte
{
    /// <summary>
    /// Values are fixed bytes; reordering or inserting members reassigns existing numbers.
    /// </summary>
    Texto = 0,
    Numero = 1,
    Fecha = 2,
    SiNo = 3,
}
