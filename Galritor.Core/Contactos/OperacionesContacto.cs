/*
 * Holds the outcome of an unsubscribe and the exception for exceeding a plan limit. That
 * exception's message is always Spanish, with the limit formatted in Spanish culture.
 */
using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Textos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Contactos;

public sealed class ResultadoBaja
{
    public bool Encontrado { get; set; }
    public int IdContacto { get; set; }
    public int EnviosCancelados { get; set; }
    public bool YaEstaba { get; set; }
    public bool Superado { get; set; }
    public string Email { get; set; } = "";
}
public sealed class LimiteDelPlanException(string que, int limite)
    : InvalidOperationException(TextosCore.En("es", "Plan.Limite",
        TextosCore.En("es", que), limite.ToString(System.Globalization.CultureInfo.GetCultureInfo("es"))))
{
    public string Que { get; } = que;
    public int Limite { get; } = limite;
}
