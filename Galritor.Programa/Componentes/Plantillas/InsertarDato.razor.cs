using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Core.Correo;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes.Plantillas;

// Inserta un dato de personalización: los estándar del programa, con su nombre traducido
// en la lista, y los propios, que se ofrecen tal cual.
public class InsertarDato : ComponentBase
{
    private static readonly string[] Estandar =
        ["PrimerNombre", "Nombre", "Empresa", "Cargo", "Ciudad", "Remitente", "Fecha"];

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private Preferencias Preferencias { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    // El campo al que se inserta.
    [Parameter, EditorRequired] public string Destino { get; set; } = "";

    // Campos propios que se ofrecen tal cual en la lista.
    [Parameter] public IReadOnlyList<string> Propios { get; set; } = [];

    // La lista vuelve siempre a la primera opción, así que cada elección inserta un dato.
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "sz-entrada esc-insertar");
        builder.AddAttribute(2, "aria-label", T["Dato.Insertar"].Value);
        builder.AddAttribute(3, "value", "");
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, InsertarAsync, ""));
        // Marks value as changed by the browser, so each render sends the empty value again and
        // the list drops back to the prompt after every choice.
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value");
        builder.AddContent(7, T["Dato.Insertar"].Value);
        builder.CloseElement();

        foreach (var campo in Estandar)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", campo);
            builder.AddContent(10, T["Dato." + campo].Value);
            builder.CloseElement();
        }

        foreach (var propio in Propios)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", propio);
            builder.AddContent(13, propio);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Inserta en la posición del cursor. El nombre de un dato estándar va traducido al
    // idioma de las preferencias.
    private async Task InsertarAsync(string campo)
    {
        // The empty value belongs to the prompt option, so picking it inserts nothing.
        if (string.IsNullOrEmpty(campo))
        {
            return;
        }

        // The standard list is checked first, so a custom field spelled like a standard one is
        // translated as well.
        var nombre = Estandar.Contains(campo)
            ? Personalizacion.AliasEn(campo, Preferencias.Idioma)
            : campo;

        try
        {
            // The doubled braces are escapes, so the name ends up inside two pairs: a custom field
            // Zona becomes {{Zona}}. A failing script call leaves the field unchanged and shows no
            // error.
            await JS.InvokeVoidAsync("galritorPrograma.insertar", Destino, $"{{{{{nombre}}}}}");
        }
        catch (JSException)
        {
        }
    }
}
