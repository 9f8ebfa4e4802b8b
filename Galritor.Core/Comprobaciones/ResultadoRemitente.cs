using System.Text.Json;
using Galritor.Contratos.Api;

namespace Galritor.Core.Comprobaciones;

/// <summary>Una fila de resultado: la prueba hecha, cuál es su veredicto y los
/// hallazgos en el orden en que se fueron anotando.</summary>
public sealed record ResultadoRemitente(
    TipoComprobacion Tipo,
    ResultadoComprobacion Resultado,
    IReadOnlyList<string> Hallazgos,
    IReadOnlyDictionary<string, string> Datos,
    string? NombreRegistro = null,
    string? RegistroActual = null,
    string? RegistroPropuesto = null)
{
    /// <summary>Si la prueba carece de veredicto y sólo informa.</summary>
    public bool Informativo =>
        Tipo is TipoComprobacion.ReputacionIp or TipoComprobacion.ReputacionDominio;
}
