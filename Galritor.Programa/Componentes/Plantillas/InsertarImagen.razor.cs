/*
 * Shows a small button that opens the image dialog, and when an image is chosen, closes the dialog
 * and has the page script insert that image's HTML at the cursor in the box named by Destino. The
 * only state is _abierto: the button's click sets it, cancelling or choosing clears it, and each
 * render passes it to the dialog as Visible.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Plantillas;

// Inserta en el cuadro de mensaje, como HTML, la imagen elegida en el diálogo.
public class InsertarImagen : ComponentBase
{
    private bool _abierto;

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    // El cuadro de mensaje al que se inserta.
    [Parameter, EditorRequired] public string Destino { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment texto = b => b.AddContent(6, T["Imagen.Insertar"].Value);

        builder.OpenComponent<Boton>(0);
        builder.AddComponentParameter(1, "Pequeno", true);
        builder.AddComponentParameter(2, "Variante", VarianteBoton.Fantasma);
        builder.AddComponentParameter(3, "Icono", "image");
        // The lambda only flips the flag; the event callback then re-renders this component, which
        // opens the dialog.
        builder.AddComponentParameter(4, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _abierto = true));
        builder.AddAttribute(5, "ChildContent", texto);
        builder.CloseComponent();

        builder.AddMarkupContent(7, "\n");

        builder.OpenComponent<DialogoImagen>(8);
        builder.AddComponentParameter(9, "Visible", _abierto);
        builder.AddComponentParameter(10, "OnElegida",
            EventCallback.Factory.Create<ImagenElegida>(this, InsertarAsync));
        builder.AddComponentParameter(11, "OnCancelar",
            EventCallback.Factory.Create(this, () => _abierto = false));
        builder.CloseComponent();
    }

    // Pone la imagen en la posición del cursor.
    private async Task InsertarAsync(ImagenElegida imagen)
    {
        // Cleared before the script call, so the dialog closes even if the insertion fails.
        _abierto = false;
        try
        {
            // A JSException is swallowed: a failed insertion leaves the box unchanged and shows no
            // error.
            await JS.InvokeVoidAsync("galritorPrograma.insertar", Destino,
                ServicioImagenes.Html(imagen));
        }
        catch (JSException)
        {
        }
    }
}
