using Galritor.Datos.Modelo;
using Galritor.UI.Componentes;
namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// Los estados de contacto y su apariencia: la clave de su texto y el color de su chip.
/// </summary>
public static class EstadosContacto
{
    /// <summary>Qué dice el chip de un estado (sus claves <c>Estado.&lt;nombre&gt;</c>).</summary>
    public static string Clave(EstadoContacto e) => e switch
    {
        EstadoContacto.Activo => "Estado.Activo",
        EstadoContacto.BajaVoluntaria => "Estado.DeBaja",
        EstadoContacto.RebotadoDuro => "Estado.NoExiste",
        EstadoContacto.Queja => "Estado.MarcoSpam",
        EstadoContacto.EmailInvalido => "Estado.MalEscrita",
        _ => "Estado.Inactivo"
    };

    /// <summary>El color del chip, que el usuario también lee por la palabra.</summary>
    public static Tono Tono(EstadoContacto e) => e switch
    {
        EstadoContacto.Activo => Galritor.UI.Componentes.Tono.Acento,
        EstadoContacto.RebotadoDuro or EstadoContacto.Queja => Galritor.UI.Componentes.Tono.Peligro,
        EstadoContacto.EmailInvalido => Galritor.UI.Componentes.Tono.Cuidado,
        _ => Galritor.UI.Componentes.Tono.Neutro
    };

    /// <summary>Todos los estados, en el orden del enum.</summary>
    public static IReadOnlyList<EstadoContacto> Todos { get; } = Enum.GetValues<EstadoContacto>();
}
