/*
 * Blazor page at /ayuda, written as a hand-built render tree rather than markup, that shows four
 * cards: Academy article links, a diagnostic report form, support contact and version details.
 * BuildRenderTree lays out the cards, and each card's body comes from a ContenidoX method passed
 * in as a RenderFragment. The small static helpers wrap their output in regions so that each can
 * number its frames from zero. The comment, busy flag, sent id and error fields are shared by the
 * diagnostic card's render code and its two async handlers, so a click changes them and the next
 * render reflects the change.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Programa.Componentes.Ayuda;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas;

/// <summary>Artículos de la Academy, envío de diagnóstico, contacto con soporte y datos de la versión.</summary>
[Route("/ayuda")]
public class PaginaAyuda : ComponentBase
{
    [Inject] IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] Preferencias Preferencias { get; set; } = null!;
    [Inject] OpcionesPrograma Opciones { get; set; } = null!;
    [Inject] IEscritorio Escritorio { get; set; } = null!;
    [Inject] ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] ServicioLicencia Licencia { get; set; } = null!;
    [Inject] ServicioDiagnostico Diagnostico { get; set; } = null!;

    /// <summary>
    /// Holds the last textarea value the browser committed. It is cleared after a successful send.
    /// </summary>
    private string _comentario = "";
    /// <summary>
    /// True while either handler is running. It disables both diagnostic buttons so a second send
    /// or save cannot start in parallel.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Identifier returned by a successful send. When it is non-null, a success notice is rendered.
    /// </summary>
    private long? _enviado;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "esc-pagina");

        builder.OpenComponent<CabeceraPagina>(2);
        builder.AddComponentParameter(3, "Titulo", C["Seccion.Ayuda"].Value);
        builder.AddComponentParameter(4, "Subtitulo", T["Ayuda.Subtitulo"].Value);
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "esc-inicio");

        // The Academy card sits alone in the first column. The other three cards stack inside the
        // esc-inicio__columna div opened next.
        Tarjeta(builder, 7, T["Ayuda.Academy.Titulo"].Value, T["Ayuda.Academy.Texto"].Value, "layout-template", ContenidoAcademy);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "esc-inicio__columna");
        Tarjeta(builder, 10, T["Ayuda.Diagnostico.Titulo"].Value, T["Ayuda.Diagnostico.Texto"].Value, "flask-conical", ContenidoDiagnostico);
        Tarjeta(builder, 11, T["Ayuda.Contacto.Titulo"].Value, null, "mail", ContenidoContacto);
        Tarjeta(builder, 12, T["Ayuda.Acerca.Titulo"].Value, null, "info", ContenidoAcerca);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void ContenidoAcademy(RenderTreeBuilder b)
    {
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", "esc-ayuda__articulos");
        // Every item reuses sequence numbers 2 to 10, so the diff matches items by position. Each
        // lambda captures its own articulo, because a foreach variable is fresh on each iteration.
        foreach (string articulo in ArticulosAcademy.Todos)
        {
            b.OpenElement(2, "li");
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "class", "esc-ayuda__articulo");
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Escritorio.AbrirEnlace(Opciones.Academy(Preferencias.Idioma, articulo))));
            b.OpenElement(7, "span");
            b.AddContent(8, T["Ayuda.Articulo." + articulo].Value);
            b.CloseElement();
            b.OpenComponent<Icono>(9);
            b.AddComponentParameter(10, "Nombre", "external-link");
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void ContenidoDiagnostico(RenderTreeBuilder b)
    {
        // The line count is formatted with N0 in the current culture, so 1000 renders as "1,000"
        // under en-US before it is inserted into the localized sentence.
        Incluye(b, 0, "circle-check", T["Ayuda.Diagnostico.Incluye", ServicioDiagnostico.LineasRegistro.ToString("N0", CultureInfo.CurrentCulture)].Value);
        Incluye(b, 1, "shield-check", T["Ayuda.Diagnostico.NoIncluye"].Value);

        b.OpenComponent<Campo>(2);
        b.AddComponentParameter(3, "Id", "ayuda-comentario");
        b.AddComponentParameter(4, "Etiqueta", T["Ayuda.Diagnostico.Comentario"].Value);
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(0, "textarea");
            c.AddAttribute(1, "class", "sz-entrada");
            c.AddAttribute(2, "id", "ayuda-comentario");
            c.AddAttribute(3, "rows", "3");
            c.AddAttribute(4, "maxlength", "2000");
            c.AddAttribute(5, "placeholder", T["Ayuda.Diagnostico.Ejemplo"].Value);
            // The binding is one-way: the value is written from _comentario, and only onchange
            // writes back. onchange fires when the textarea loses focus, not on each keystroke.
            c.AddAttribute(6, "value", _comentario);
            // A null event value is stored as an empty string, so _comentario is never null.
            c.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _comentario = e.Value?.ToString() ?? string.Empty));
            c.CloseElement();
        }));
        b.CloseComponent();

        if (!Licencia.Registrada)
            Aviso(b, 6, Tono.Cuidado, T["Ayuda.Diagnostico.SinRegistro"].Value);
        if (_enviado is long id)
            Aviso(b, 7, Tono.Bien, T["Ayuda.Diagnostico.Enviado", id].Value);
        // The error notice repeats the support address so the user has a fallback when the API
        // call fails.
        if (_error is not null)
            Aviso(b, 8, Tono.Peligro, T["Ayuda.Diagnostico.Error", _error, Opciones.CorreoSoporte].Value);

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "sz-fila");
        // The send button is disabled while busy or while the licence is unregistered. The save
        // button depends only on the busy flag.
        Boton(b, 11, "send", VarianteBoton.Primario, _ocupado || !Licencia.Registrada,
            EventCallback.Factory.Create<MouseEventArgs>(this, EnviarAsync), T["Ayuda.Diagnostico.Enviar"].Value);
        Boton(b, 12, "file-down", VarianteBoton.Normal, _ocupado,
            EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsync), T["Ayuda.Diagnostico.Guardar"].Value);
        b.CloseElement();
    }

    private void ContenidoContacto(RenderTreeBuilder b)
    {
        b.OpenElement(0, "p");
        b.AddContent(1, T["Ayuda.Contacto.Texto", Opciones.CorreoSoporte].Value);
        b.CloseElement();

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "sz-fila");
        // Passing null for deshabilitado makes Boton omit the Deshabilitado parameter, so the
        // component's own default applies.
        Boton(b, 4, "mail", VarianteBoton.Normal, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Escritorio.AbrirEnlace("mailto:" + Opciones.CorreoSoporte)), T["Ayuda.Contacto.Escribir"].Value);
        Boton(b, 5, "globe", VarianteBoton.Fantasma, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Escritorio.AbrirEnlace(Opciones.Web(Preferencias.Idioma, ""))), T["Ayuda.Contacto.Web"].Value);
        b.CloseElement();
    }

    private void ContenidoAcerca(RenderTreeBuilder b)
    {
        b.OpenElement(0, "dl");
        b.AddAttribute(1, "class", "esc-ayuda__acerca");

        string version = Escritorio.Version;
        Dato(b, 2, T["Ayuda.Acerca.Version"].Value, v => v.AddContent(0, version));

        string? windows = Escritorio.Windows;
        // The Windows row is left out entirely when Escritorio.Windows is null.
        if (windows is not null)
            Dato(b, 3, T["Ayuda.Acerca.Windows"].Value, v => v.AddContent(0, windows));

        if (Licencia.Instalacion is Guid instalacion)
        {
            Dato(b, 4, T["Ayuda.Acerca.Instalacion"].Value, v =>
            {
                v.OpenElement(0, "code");
                // A Guid's default ToString is the hyphenated form, so the first 8 characters are
                // exactly its first hex group.
                v.AddContent(1, instalacion.ToString().Substring(0, 8));
                v.CloseElement();
            });
        }
        b.CloseElement();

        // PanelActualizaciones gets no parameters. It is rendered between the details list and the
        // ownership note.
        b.OpenComponent<PanelActualizaciones>(5);
        b.CloseComponent();

        b.OpenElement(6, "p");
        b.AddAttribute(7, "class", "sz-nota");
        b.AddContent(8, T["Ayuda.Acerca.Titular", "Empresa Ejemplo, S.A."].Value);
        b.CloseElement();
    }

    private static void Tarjeta(RenderTreeBuilder b, int secuencia, string titulo, string? subtitulo, string icono, RenderFragment contenido)
    {
        // The region gives the helper its own sequence space, so it can start at 0 while callers
        // pass distinct outer numbers such as 7, 10, 11 and 12.
        b.OpenRegion(secuencia);
        b.OpenComponent<Galritor.UI.Componentes.Tarjeta>(0);
        b.AddComponentParameter(1, "Titulo", titulo);
        // The subtitle parameter is only passed when it is present. The contact and about cards
        // pass null and get none.
        if (subtitulo is not null)
            b.AddComponentParameter(2, "Subtitulo", subtitulo);
        b.AddComponentParameter(3, "Icono", icono);
        b.AddComponentParameter(4, "ChildContent", contenido);
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void Incluye(RenderTreeBuilder b, int secuencia, string icono, string texto)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "esc-ayuda__incluye");
        b.OpenComponent<Icono>(2);
        b.AddComponentParameter(3, "Nombre", icono);
        b.CloseComponent();
        b.AddContent(4, " ");
        b.OpenElement(5, "span");
        b.AddContent(6, texto);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private static void Aviso(RenderTreeBuilder b, int secuencia, Tono tono, string texto)
    {
        b.OpenRegion(secuencia);
        b.OpenComponent<Galritor.UI.Componentes.Aviso>(0);
        b.AddComponentParameter(1, "Tono", tono);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, texto)));
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void Boton(RenderTreeBuilder b, int secuencia, string icono, VarianteBoton variante, bool? deshabilitado, EventCallback<MouseEventArgs> alPulsar, string texto)
    {
        b.OpenRegion(secuencia);
        b.OpenComponent<Galritor.UI.Componentes.Boton>(0);
        b.AddComponentParameter(1, "Icono", icono);
        b.AddComponentParameter(2, "Variante", variante);
        if (deshabilitado.HasValue)
            b.AddComponentParameter(3, "Deshabilitado", deshabilitado.Value);
        b.AddComponentParameter(4, "OnClick", alPulsar);
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, texto)));
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void Dato(RenderTreeBuilder b, int secuencia, string etiqueta, RenderFragment valor)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.OpenElement(1, "dt");
        b.AddContent(2, etiqueta);
        b.CloseElement();
        b.OpenElement(3, "dd");
        b.AddContent(4, valor);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>Envía el diagnóstico y un comentario voluntario a la API.</summary>
    private async Task EnviarAsync()
    {
        // The previous result and error are cleared first, so only the outcome of this attempt is
        // displayed. Blazor re-renders at the first await, which shows the disabled buttons.
        _ocupado = true;
        _enviado = null;
        _error = null;
        try
        {
            // The comment is cleared only after the await succeeds. If the send fails, the user's
            // text stays in the box for a retry.
            _enviado = await Diagnostico.EnviarAsync(_comentario);
            _comentario = "";
        }
        catch (Exception ex) when (ErroresApi.EsDeLaApi(ex))
        {
            _error = ErroresApi.Texto(T, ex);
        }
        finally
        {
            _ocupado = false;
        }
    }

    /// <summary>Guarda un informe para adjuntarlo a un correo en lugar de enviarlo.</summary>
    private async Task GuardarAsync()
    {
        // Unlike EnviarAsync, this handler leaves _enviado and _error as they are, so an earlier
        // send notice remains visible.
        _ocupado = true;
        try
        {
            string? ruta = await Diagnostico.GuardarAsync();
            // A null path produces no notification. The toast shows only the file name, not the
            // full directory.
            if (ruta is not null) Notificaciones.Mostrar(T["Ayuda.Diagnostico.Guardado", Path.GetFileName(ruta), Opciones.CorreoSoporte]);
        }
        finally
        {
            // The busy flag is reset even when GuardarAsync throws, so the buttons are enabled
            // again on the next render.
            _ocupado = false;
        }
    }
}
