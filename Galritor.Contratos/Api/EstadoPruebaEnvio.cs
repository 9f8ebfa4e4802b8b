namespace Galritor.Contratos.Api;

/// <summary>Estado de una prueba de envío real: se consulta mientras está en curso.</summary>
public enum EstadoPruebaEnvio
{
    EnCurso = 0,
    Completada = 1
}
