namespace Galritor.Contratos.Api;

/// <summary>Resultado de una comprobación del remitente. La API lo manda como número: el orden cuenta.</summary>
public enum ResultadoComprobacion
{
    /// <summary>Aún sin resultado, o no se pudo concluir.</summary>
    Desconocido = 0,
    Cumple = 1,
    Aviso = 2,
    Critico = 3
}
