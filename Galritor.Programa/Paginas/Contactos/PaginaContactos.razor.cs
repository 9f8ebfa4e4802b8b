using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Contratos;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Contactos;

/// <summary>
/// Gestión de contactos por pestañas.
/// </summary>
/// <remarks>
/// Una ruta por solapa (<c>/contactos/listas</c>, <c>/contactos/etiquetas</c>,
/// <c>/contactos/segmentos</c>, <c>/contactos/campos</c>) para que cada una sea enlazable
/// y se pueda abrir directamente desde otra página. La selección para el panel de
/// contactos viaja en el query (<c>?lista=</c>, <c>?etiqueta=</c>, <c>?segmento=</c>,
/// <c>?campana=</c>).
/// </remarks>
[Route("/contactos")]
[Route("/contactos/{Pestana}")]
public partial class PaginaContactos : ComponentBase
{
    /// <summary>Las pestañas, en orden, y la ruta de cada una.</summary>
    private static readonly string[] Nombres = ["", "listas", "etiquetas", "segmentos", "campos"];

    /// <summary>La pestaña que toca, según la ruta. Una ruta cualquiera (typo) es Contactos.</summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? ""));

    [Inject] private IStringLocalizer<Galritor.Textos.Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private ServicioContactos Contactos { get; set; } = default!;

    /// <summary>
    /// This stays null until the first ResumenAsync call completes.
    /// </summary>
    private ResumenContactos? _resumen;

    /// <summary>
    /// This runs again on every route change, so switching tab reloads the summary. The first
    /// render happens before the load finishes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
        => _resumen = await Contactos.ResumenAsync();

    /// <summary>
    /// «47 · 42». Así es como se lee de un golpe: cuántos hay y cuántos envían (los
    /// inactivos no cuentan para el límite). Con límite, «47 · 42 de 1.000».
    /// </summary>
    private string? Subtitulo()
    {
        // While the summary has not arrived, the subtitle is left out instead of showing zeros.
        var r = _resumen; if (r is null) return null;
        // Only when Limite has a value does a third figure appear. Total 47, Activos 42 and tope
        // 1000 give «47 · 42 de 1.000».
        return r.Limite is { } tope
            ? T["Contactos.Subtitulo.Gratis", N(r.Total), N(r.Activos), N(tope)].Value
            : T["Contactos.Subtitulo", N(r.Total), N(r.Activos)].Value;
    }

    /// <summary>Los miles con el separador de esta cultura: «1.000» o «1,000».</summary>
    private static string N(int n)
        => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Lleva a la solapa, y la URL repite el nombre, así cada solapa se puede enlazar.
    /// </summary>
    private void Cambiar(int i) => Navegacion.NavigateTo(i == 0 ? "contactos" : "contactos/" + Nombres[i]);
}
