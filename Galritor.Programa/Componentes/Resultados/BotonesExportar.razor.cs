using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Seguridad;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;
namespace Galritor.Programa.Componentes.Resultados;

/// <summary>
/// Los dos botones de exportar (CSV y XLSX) de una tabla de resultados, y el aviso de que la
/// exportación es del plan Pro.
/// </summary>
public class BotonesExportar : ComponentBase
{
    /// <summary>Construye la tabla a exportar.</summary>
    [Parameter, EditorRequired] public Func<Task<TablaExportable>> Tabla { get; set; } = null!;

    /// <summary>
    /// Si la exportación es sólo del plan Pro: en el plan gratis se avisa en vez de sacar el archivo.
    /// </summary>
    [Parameter] public bool SoloPro { get; set; }

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private IPlanActual Plan { get; set; } = null!;
    [Inject] private ServicioResultados Resultados { get; set; } = null!;

    /// <summary>Mientras se exporta, los botones quedan deshabilitados.</summary>
    private bool _ocupado;

    /// <summary>El aviso de que esta exportación es del plan Pro, no se hace desde el plan gratis.</summary>
    private bool _avisoPro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sz-fila esc-exportar");

        builder.OpenComponent<Boton>(2);
        builder.AddComponentParameter(3, "Pequeno", true);
        builder.AddComponentParameter(4, "Variante", VarianteBoton.Fantasma);
        builder.AddComponentParameter(5, "Icono", "file-down");
        builder.AddComponentParameter(6, "Deshabilitado", _ocupado);
        builder.AddComponentParameter(7, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportarAsync(FormatoExportacion.Csv)));
        builder.AddAttribute(8, "ChildContent",
            (RenderFragment)(contenido => contenido.AddContent(9, T["Resultados.Exportar.Csv"].Value)));
        builder.CloseComponent();

        builder.AddMarkupContent(10, "\n    ");

        builder.OpenComponent<Boton>(11);
        builder.AddComponentParameter(12, "Pequeno", true);
        builder.AddComponentParameter(13, "Variante", VarianteBoton.Fantasma);
        builder.AddComponentParameter(14, "Icono", "file-spreadsheet");
        builder.AddComponentParameter(15, "Deshabilitado", _ocupado);
        builder.AddComponentParameter(16, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportarAsync(FormatoExportacion.Xlsx)));
        builder.AddAttribute(17, "ChildContent",
            (RenderFragment)(contenido => contenido.AddContent(18, T["Resultados.Exportar.Xlsx"].Value)));
        builder.CloseComponent();

        builder.CloseElement();

        // The notice renders after the span, outside the button row. Its sequence numbers 19–21
        // stay apart from the buttons' numbers so the diff can match it when it appears.
        if (_avisoPro)
        {
            builder.OpenComponent<AvisoPro>(19);
            builder.AddAttribute(20, "ChildContent",
                (RenderFragment)(contenido => contenido.AddContent(21, T["Resultados.Exportar.SoloPro"].Value)));
            builder.CloseComponent();
        }
    }

    private async Task ExportarAsync(FormatoExportacion formato)
    {
        // On the free plan only the notice is shown: nothing is built or saved, and the buttons
        // stay enabled.
        if (SoloPro && !Plan.EsPro)
        {
            _avisoPro = true;
            return;
        }
        // Set before the first await, so the render after the click shows both buttons disabled
        // while the table is built and written.
        _ocupado = true;
        try
        {
            TablaExportable tabla = await Tabla();
            // Pro-only tables go through ExportarAsync and the others through GuardarTablaAsync;
            // both use the current preference language.
            string? ruta = SoloPro
                ? await Resultados.ExportarAsync(tabla, formato, Preferencias.Idioma)
                : await Resultados.GuardarTablaAsync(tabla, formato, Preferencias.Idioma);
            // A null path shows no notification. Otherwise only the file name is shown, not the
            // folder.
            if (ruta is not null)
            {
                Notificaciones.Mostrar(T["Resultados.Exportado", Path.GetFileName(ruta)]);
            }
        }
        finally
        {
            // The finally block enables the buttons again even when building or saving the table
            // throws.
            _ocupado = false;
        }
    }
}
