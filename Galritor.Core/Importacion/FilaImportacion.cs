using Galritor.Core.Correo;

namespace Galritor.Core.Importacion;

/// <summary>Qué pasa con una fila del fichero al importarlo (texto: <c>Importar.Clase.&lt;valor&gt;</c>).</summary>
public enum ClaseFila
{
    Nueva,
    Existente,
    Errata,
    Invalida,
    Duplicada,
    Suprimida,
    Vetada,
    DominioSinCorreo,
    DominioSinComprobar,
}

/// <summary>Una fila analizada: sus valores por campo y cómo ha quedado clasificada.</summary>
public sealed class FilaImportacion
{
    public int Linea { get; set; }

    /// <summary>Campo → valor; los personalizados van como <c>Campo:&lt;clave&gt;</c> (<see cref="CampoImportacion.Personalizado"/>).</summary>
    public Dictionary<string, string> Valores { get; } = [];

    public string Email { get; set; } = "";
    public string EmailNorm { get; set; } = "";
    public ProblemaEmail Problema { get; set; }
    public string? Sugerencia { get; set; }
    public bool Generico { get; set; }
    public ClaseFila Clase { get; set; }
    public int IdExistente { get; set; }

    /// <summary>Entraría, pero conviene mirarla: una errata en el dominio o un dominio que no se pudo comprobar.</summary>
    public bool Dudosa => Clase is ClaseFila.Errata or ClaseFila.DominioSinComprobar;
}

/// <summary>Los campos a los que puede ir una columna del fichero.</summary>
public static class CampoImportacion
{
    /// <summary>Los campos propios del contacto.</summary>
    public static IReadOnlyList<string> Estandar { get; } =
        ["Email", "Nombre", "Apellidos", "Empresa", "Cargo", "Telefono", "Ciudad", "Pais", "Web", "Idioma", "Observaciones"];

    /// <summary>El destino de un campo personalizado.</summary>
    public static string Personalizado(string clave) => "Campo:" + clave;
}
