using System.Text.RegularExpressions;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Correo;

/// <summary>Los colores y la fuente compartidos de los correos. El acento viene de la
/// ficha de empresa y, si no es un color válido, es el azul por defecto.</summary>
public sealed record EstiloCorreo(string Acento)
{
    public const string Tinta = "#2b3137";
    public const string TintaFuerte = "#14181c";
    public const string Tenue = "#6b7280";
    public const string Borde = "#e8eaed";
    public const string Fondo = "#f4f5f7";
    public const string Fuente = "Arial, Helvetica, sans-serif";

    /// <summary>El estilo del cliente, por su ficha.</summary>
    public static EstiloCorreo De(FichaEmpresa? ficha) =>
        new(EsColor(ficha?.ColorPrincipal) ? ficha!.ColorPrincipal! : "#0b5fd0");

    /// <summary>
    /// Only # followed by exactly six hex digits passes, such as #0B5FD0. Shorthand like #fff and
    /// colour names fall back to the default blue.
    /// </summary>
    private static bool EsColor(string? c) =>
        c is not null && Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$");
}
