namespace Galritor.Core.Importacion;

/// <summary>Los errores que se muestran al usuario: se nombran para poder rechazar la importación sin que
/// suene a fallo.</summary>
public sealed class ImportacionSinBaseLegalException : InvalidOperationException
{
    public ImportacionSinBaseLegalException() : base(TextosCore.Interfaz("Importar.FaltaBaseLegal")) { }
}

public sealed class ImportacionSinEmailException : InvalidOperationException
{
    public ImportacionSinEmailException() : base(TextosCore.Interfaz("Importar.FaltaColumnaEmail")) { }
}
