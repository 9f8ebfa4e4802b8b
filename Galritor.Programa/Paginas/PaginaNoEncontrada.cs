using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Programa;
using Galritor.Textos;

namespace Galritor.Programa.Paginas;

[Route("/no-encontrada")]
public class PaginaNoEncontrada : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "esc-pagina");
        __builder.OpenComponent<Galritor.UI.Componentes.EstadoVacio>(2);
        __builder.AddComponentParameter(3, "Nivel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
        __builder.AddComponentParameter(4, "Icono", (object)"search");
        __builder.AddComponentParameter(5, "Titulo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(T["NoEncontrada.Titulo"])));
        __builder.AddComponentParameter(6, "Texto", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(T["NoEncontrada.Texto"])));
        __builder.AddAttribute(7, "Acciones", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Galritor.UI.Componentes.Boton>(8);
            __builder2.AddComponentParameter(9, "Href", (object)"");
            __builder2.AddComponentParameter(10, "Icono", (object)"house");
            __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(12, (string)(C["Seccion.Inicio"]));
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
