namespace Galritor.Core.Seguridad;

/// <summary>Las funciones reservadas al plan PRO.</summary>
public enum FuncionPro
{
    Rebotes,
    Respuestas,
    Previsor,
    ResultadosAvanzados,
    ExportarResultados,
}
