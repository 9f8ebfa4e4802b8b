using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>Un envío del historial, para la ficha: a qué campaña, cómo ha ido y
/// las marcas que lleva encima (baja, contestación...).</summary>
public sealed record EnvioFicha(
    long                Id,
    string              Campana,
    string?             Asunto,
    EstadoEnvio         Estado,
    DateTime?           FechaEnvio,
    DateTime            FechaCreacion,
    int                 Aperturas,
    int                 Clics,
    bool                Rebotado,
    DateTime?           FechaBaja,
    DateTime?           FechaRespuesta);
