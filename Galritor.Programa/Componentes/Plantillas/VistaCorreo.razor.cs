using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Galritor.Programa.Componentes.Plantillas;

/// <summary>
/// Vista previa del borrador dentro de un marco aislado; las clases del
/// contenedor reflejan los modos móvil, oscuro y miniatura.
/// </summary>
public partial class VistaCorreo : ComponentBase
{
    /// <summary>Html completo del borrador.</summary>
    [Parameter, EditorRequired] public string Html { get; set; } = "";
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;

    /// <summary>Vista previa en modo móvil.</summary>
    [Parameter] public bool Movil { get; set; }
    /// <summary>Vista previa en modo oscuro.</summary>
    [Parameter] public bool Oscuro { get; set; }
    /// <summary>Vista compacta; el marco queda fuera del orden de tabulación.</summary>
    [Parameter] public bool Miniatura { get; set; }
    /// <summary>Texto accesible del marco: el asunto del borrador cuando
    /// hay varios a la vez; si no, el rótulo genérico.</summary>
    [Parameter] public string? Titulo { get; set; }

    private string Clase() => string.Join(' ',
        new[] { "esc-vista-correo", Miniatura ? "esc-vista-correo--miniatura" : null,
            Movil ? "esc-vista-correo--movil" : null, Oscuro ? "esc-vista-correo--oscuro" : null }
            .Where(c => c is not null));
}
