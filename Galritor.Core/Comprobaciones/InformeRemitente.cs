using System.Text.Json;
using Galritor.Contratos.Api;

namespace Galritor.Core.Comprobaciones;

/// Informe agregado de las comprobaciones de un remitente: el estado
/// general toma el peor resultado entre todas. Se persiste como JSON
/// bajo <c>Comprobacion.{id}</c>, junto con la fecha.
public sealed record InformeRemitente(
    int IdRemitente,
    string Dominio,
    string? ProveedorDns,
    bool DominioDelProveedor,
    DateTime Fecha,
    IReadOnlyList<ResultadoRemitente> Resultados)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>El peor resultado entre las comprobaciones no informativas
    /// (de peor a mejor: Error, Aviso, no concluyente, OK); si no hay ninguna,
    /// el resultado es no concluyente.</summary>
    public ResultadoComprobacion General =>
        Resultados.Where(r => !r.Informativo).Select(r => r.Resultado)
            .DefaultIfEmpty(ResultadoComprobacion.Desconocido)
            .OrderBy(r => r switch
            { ResultadoComprobacion.Critico => 0, ResultadoComprobacion.Aviso => 1, ResultadoComprobacion.Desconocido => 2, _ => 3 })
            .First();

    public string ComoJson() => JsonSerializer.Serialize(this, Json);

    public static InformeRemitente? DesdeJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<InformeRemitente>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// Clave bajo la que se guarda el informe de un remitente.
    public static string Clave(int idRemitente) => "Comprobacion." + idRemitente;
}
