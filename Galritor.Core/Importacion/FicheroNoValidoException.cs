using Galritor.Textos;

namespace Galritor.Core.Importacion;

/// <summary>Un fichero que no se ha podido leer: no es un <c>CSV</c> ni un
/// <c>XLSX</c> (un <c>XLS</c> antiguo no se lee), o está vacío.</summary>
public sealed class FicheroNoValidoException : InvalidOperationException
{
    /// <summary>
    /// The message is looked up by clave in TextosCore.Interfaz, formatted with argumentos.
    /// </summary>
    public FicheroNoValidoException
        (string clave, params object[] argumentos) : base(TextosCore.Interfaz(clave, argumentos)) {
    }
}
