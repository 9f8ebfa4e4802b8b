using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes;

/// <summary>
/// Recuadro para lo que solo se ofrece con el PRO.
///
/// <para><c>ChildContent</c> explica qué gana uno pasándose, y debajo hay dos salidas:
/// ir a comprarlo o, si ya se tiene código, a "Mi licencia".</para>
/// </summary>
public partial class AvisoPro : ComponentBase
{
    /// <summary>El título del recuadro; por defecto, el texto "Pro.Titulo".</summary>
    [Parameter]
    public string? Titulo { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private IEscritorio Escritorio { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = null!;
    [Inject] private ServicioLicencia Licencia { get; set; } = null!;

    private void Comprar()
    {
        // The link takes the language and Licencia.Instalacion as they are at click time, so a
        // language changed after rendering is still used.
        Escritorio.AbrirEnlace(Opciones.Comprar(Preferencias.Idioma, Licencia.Instalacion));
    }
}
