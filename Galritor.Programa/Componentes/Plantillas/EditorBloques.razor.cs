using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Core.Plantillas;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes.Plantillas;

// El editor del diseño del correo. Una lista de bloques que se añaden, se ordenan y se
// quitan, y que el que la usa decide guardar. Guardar de verdad, que es lento y puede fallar,
// es problema de la página, que es la dueña de la plantilla no guardada.
public partial class EditorBloques : ComponentBase
{
    // La fila cuyo bloque elige una imagen en el diálogo. Se recuerda la fila y la elección
    // se pone en el bloque al confirmar.
    private int? _imagenDe;

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;

    [Parameter, EditorRequired]
    public ContenidoCorreo Contenido { get; set; } = new();

    [Parameter]
    public IReadOnlyList<string> CamposPropios { get; set; } = [];

    // Trozo común a los identificadores de las entradas, para que dos editores no choquen.
    [Parameter]
    public string Prefijo { get; set; } = "editor";

    [Parameter]
    public EventCallback<ContenidoCorreo> ContenidoChanged { get; set; }

    private Bloque? BloqueImagen =>
        _imagenDe is { } i && i < Contenido.Bloques.Count ? Contenido.Bloques[i] : null;

    private Task PonerImagenAsync(ImagenElegida imagen)
    {
        if (_imagenDe is not { } i || BloqueImagen is not { } b)
        {
            return Task.CompletedTask;
        }

        _imagenDe = null;
        return Cambiar(i, b with { Url = imagen.Url, Alt = imagen.Alt, Enlace = imagen.Enlace });
    }

    public static string IconoDe(TipoBloque t) => t switch
    {
        TipoBloque.Titulo or TipoBloque.Subtitulo => "heading",
        TipoBloque.Texto => "type",
        TipoBloque.Boton => "square",
        TipoBloque.Imagen => "image",
        TipoBloque.Separador => "minus",
        TipoBloque.Destacado => "quote",
        _ => "signature",
    };

    private static string? Valor(ChangeEventArgs e) => e.Value?.ToString();

    private static int Filas(string? texto) =>
        Math.Clamp((texto ?? "").Split('\n').Length + 1, 3, 18);

    private string? ErrorUrl(Bloque b) =>
        string.IsNullOrWhiteSpace(b.Url)
            ? T["Bloque.SinUrl"].Value
            : DisenosCorreo.Url(b.Url) is null ? T["Bloque.UrlNoValida"].Value : null;

    private Task Publicar(List<Bloque> bloques)
        => ContenidoChanged.InvokeAsync(Contenido with { Bloques = bloques });

    private Task Cambiar(int i, Bloque nuevo)
    {
        var lista = Contenido.Bloques.ToList();
        lista[i] = nuevo;
        return Publicar(lista);
    }

    private Task Mover(int i, int sentido)
    {
        var otro = i + sentido;
        if (otro < 0 || otro >= Contenido.Bloques.Count)
        {
            return Task.CompletedTask;
        }

        var lista = Contenido.Bloques.ToList();
        (lista[i], lista[otro]) = (lista[otro], lista[i]);
        return Publicar(lista);
    }

    private Task Quitar(int i)
    {
        var lista = Contenido.Bloques.ToList();
        lista.RemoveAt(i);
        return Publicar(lista);
    }

    private Task Anadir(TipoBloque t)
    {
        var lista = Contenido.Bloques.ToList();
        var texto = t == TipoBloque.Boton ? T["Bloque.Boton.Ejemplo"].Value : null;
        lista.Add(new Bloque(t, texto, null, null, null));
        return Publicar(lista);
    }
}
