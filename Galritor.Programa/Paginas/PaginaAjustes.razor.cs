using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Paginas;

/// <summary>
/// Los ajustes del programa por pestañas, una ruta por solapa (<c>/ajustes/empresa</c>…) para que
/// la barra, el buscador y la revisión del envío lleven a la que toca.
/// </summary>
[Route("/ajustes")]
[Route("/ajustes/{Pestana}")]
public partial class PaginaAjustes : ComponentBase
{
    /// <summary>Las pestañas, en orden, y la ruta de cada una.</summary>
    private static readonly string[] Nombres = ["", "envio", "empresa", "devueltos", "copias", "galritor"];

    /// <summary>La solapa, y con ella la ruta. Sin ella, o con una que no existe, la general.</summary>
    [Parameter] public string? Pestana { get; set; }

    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? ""));

    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;

    private void Cambiar(int i) => Navegacion.NavigateTo(i == 0 ? "ajustes" : "ajustes/" + Nombres[i]);
}
