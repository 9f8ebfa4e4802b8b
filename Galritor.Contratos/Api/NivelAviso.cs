namespace Galritor.Contratos.Api;

/// <summary>Nivel de un aviso de Galritor.</summary>
public enum NivelAviso
{
    Normal = 0,
    Importante = 1
}
