using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Galritor.UI.Componentes;

/// <summary>
/// <strong>El cambio de vista</strong>: alternan el contenido sin salir de la página.
/// <para>
/// La lista lleva <c>tablist</c>; cada pestaña, <c>tab</c> con <c>aria-selected</c> y
/// <c>aria-controls</c>; el panel, <c>tabpanel</c> con <c>aria-labelledby</c>; y la
/// pestaña activa es la única con <c>tabindex="0"</c> -las demás, <c>-1</c>- porque se
/// recorren con las <strong>flechas</strong> (y <kbd>Inicio</kbd>/<kbd>Fin</kbd>), no con
/// <kbd>Tab</kbd>.
/// </para>
/// <para>
/// Al elegir una pestaña se avisa por <c>ActivaChanged</c>, de modo que admite <c>@bind-Activa</c>.
/// </para>
/// </summary>
public class Pestanas : ComponentBase
{
    // Cada pestaña se registra a sí misma a través de la cascada.
    private readonly List<Pestana> _pestanas = [];
    private readonly string _id = "pestanas-" + Guid.NewGuid().ToString("N")[..8];
    private readonly Dictionary<int, ElementReference> _botones = new();
    private int? _enfocar;

    /// <summary>La etiqueta accesible de la fila de pestañas.</summary>
    [Parameter, EditorRequired] public string Etiqueta { get; set; } = "";
    /// <summary>La pestaña activa. <c>@bind-Activa</c>.</summary>
    [Parameter] public int Activa { get; set; }
    [Parameter] public EventCallback<int> ActivaChanged { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal int Registrar(Pestana pestana)
    {
        _pestanas.Add(pestana);
        StateHasChanged();
        return _pestanas.Count - 1;
    }

    internal string IdPestana(int i) => $"{_id}-pestana-{i}";
    internal string IdPanel(int i) => $"{_id}-panel-{i}";

    private async Task Elegir(int i)
    {
        Activa = i;
        await ActivaChanged.InvokeAsync(i);
    }

    // Flechas con vuelta al principio y al final; Inicio y Fin van a la primera y la última.
    private Task Tecla(KeyboardEventArgs e, int i) => e.Key switch
    {
        "ArrowRight" => Mover((i + 1) % _pestanas.Count),
        "ArrowLeft" => Mover((i - 1 + _pestanas.Count) % _pestanas.Count),
        "Home" => Mover(0),
        "End" => Mover(_pestanas.Count - 1),
        _ => Task.CompletedTask
    };

    private Task Mover(int i)
    {
        _enfocar = i;
        return Elegir(i);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_enfocar is int i)
        {
            _enfocar = null;
            if (_botones.TryGetValue(i, out var boton))
                await boton.FocusAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingValue<Pestanas>>(0);
        __builder.AddComponentParameter(1, "Value", this);
        __builder.AddComponentParameter(2, "IsFixed", true);
        __builder.AddComponentParameter(3, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "sz-pestanas");
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "role", "tablist");
            __builder2.AddAttribute(8, "class", "sz-pestanas__lista");
            __builder2.AddAttribute(9, "aria-label", Etiqueta);
            for (int i = 0; i < _pestanas.Count; i++)
            {
                var indice = i;
                __builder2.OpenElement(10, "button");
                __builder2.AddAttribute(11, "type", "button");
                __builder2.AddAttribute(12, "role", "tab");
                __builder2.AddAttribute(13, "class", "sz-pestanas__pestana");
                __builder2.AddAttribute(14, "id", IdPestana(indice));
                __builder2.AddAttribute(15, "aria-controls", IdPanel(indice));
                __builder2.AddAttribute(16, "aria-selected", (indice == Activa) ? "true" : "false");
                __builder2.AddAttribute(17, "tabindex", (indice == Activa) ? 0 : -1);
                __builder2.AddAttribute(18,
                                      "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Elegir(indice)));
                __builder2.AddAttribute(19,
                                      "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (e) => Tecla(e, indice)));
                __builder2.AddElementReferenceCapture(23, (r) => _botones[indice] = r);
                __builder2.AddContent(20,
                                      _pestanas[indice].Titulo);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(21, "\n        ");
            __builder2.AddContent(22, ChildContent);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
