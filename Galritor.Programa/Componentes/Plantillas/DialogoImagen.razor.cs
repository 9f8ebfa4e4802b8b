/*
 * Renders a modal image picker directly into the render tree, and only while Visible is true. Each
 * new opening resets the selection, alt text and link, and loads the site's image page from
 * ServicioImagenes when the licence is registered. An upload reads the file into memory under a
 * byte cap, sends it to the service, reloads the page and selects the new image. Deleting an image
 * needs a second confirming click. The confirm button sends the URL, the trimmed alt text, the
 * optional link and the size through OnElegida. Service errors become localized text in _error and
 * appear above the gallery.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Contratos.Api;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Plantillas;

/// <summary>
/// El diálogo de la imagen: las del propio sitio para elegir, una más para subirla, y el texto alternativo y el
/// enlace. Se abre y se cierra con <see cref="Visible"/>, y avisa con la dirección, el alternativo, el enlace y el
/// tamaño de la imagen elegida.
/// </summary>
public class DialogoImagen : ComponentBase
{
    /// <summary>
    /// Drives both rendering and the reset. Only a change from closed to open reinitializes the
    /// state, in OnParametersSetAsync.
    /// </summary>
    [Parameter]
    public bool Visible { get; set; }

    /// <summary>El texto alternativo con el que se abre.</summary>
    [Parameter]
    public string? AltInicial { get; set; }

    /// <summary>El enlace con el que se abre.</summary>
    [Parameter]
    public string? EnlaceInicial { get; set; }

    /// <summary>
    /// Raised only from PonerAsync, and only when an image is selected and the alt text is not
    /// blank.
    /// </summary>
    [Parameter]
    public EventCallback<ImagenElegida> OnElegida { get; set; }

    /// <summary>
    /// Raised by a backdrop click, the Cancel button and Escape. The component does not hide
    /// itself, so the parent must set Visible back to false.
    /// </summary>
    [Parameter]
    public EventCallback OnCancelar { get; set; }

    [Inject]
    private IStringLocalizer<Comun> C { get; set; } = default!;

    [Inject]
    private IStringLocalizer<TextosPrograma> T { get; set; } = default!;

    [Inject]
    private ServicioLicencia Licencia { get; set; } = default!;

    [Inject]
    private ServicioImagenes Imagenes { get; set; } = default!;

    /// <summary>
    /// Each instance gets its own id from the first 8 hex characters of a new Guid. This lets
    /// aria-labelledby point at the right title when several dialogs exist.
    /// </summary>
    private readonly string _idTitulo = "imagen-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Captured during rendering and used only in OnAfterRenderAsync, once the element exists in
    /// the browser.
    /// </summary>
    private ElementReference _caja;
    /// <summary>
    /// _abierto marks that the current opening has been initialized, so later parameter updates do
    /// not wipe the user's edits. _enfocar asks for focus once per opening. _subiendo blocks a
    /// second upload. _confirmarBorrar shows the delete confirmation.
    /// </summary>
    private bool _abierto, _enfocar, _subiendo, _confirmarBorrar;
    /// <summary>
    /// Null while the first load is pending or after it failed. Together with _error it decides
    /// whether the loading note or the error is shown.
    /// </summary>
    private PaginaImagenes? _pagina;
    private ImagenSubida? _elegida;
    private string _alt = "";
    private string? _enlace;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed dialog renders nothing, but its fields keep their values until the next opening
        // resets them.
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sz-velo");
        // Clicking the backdrop cancels. The inner dialog stops click propagation, so clicks
        // inside it never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sz-dialogo esc-dialogo-imagen");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", _idTitulo);
        // A tabindex of -1 lets the dialog receive focus from code, so its onkeydown handler can
        // catch Escape.
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Tecla));
        builder.AddElementReferenceCapture(11, referencia => _caja = referencia);

        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "class", "sz-dialogo__titulo");
        builder.AddAttribute(14, "id", _idTitulo);
        builder.AddContent(15, T["Imagen.Titulo"].Value);
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sz-dialogo__cuerpo");

        // Without a registered licence the body shows only this warning. No image can be selected,
        // so the confirm button stays disabled.
        if (!Licencia.Registrada)
        {
            builder.OpenComponent<Aviso>(19);
            builder.AddComponentParameter(20, "Tono", Tono.Cuidado);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(contenido =>
                contenido.AddContent(22, T["Imagen.Error.SinRegistro"].Value)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(23, "label");
            builder.AddAttribute(24, "class", "esc-subir-imagen" + (_subiendo ? " ocupada" : ""));

            builder.OpenComponent<InputFile>(25);
            builder.AddComponentParameter(26, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, SubirAsync));
            builder.AddComponentParameter(27, "accept", "image/*");
            // Disabling the input while an upload runs keeps SubirAsync from starting a second,
            // overlapping upload.
            builder.AddComponentParameter(28, "disabled", _subiendo);
            builder.CloseComponent();

            builder.OpenComponent<Icono>(30);
            builder.AddComponentParameter(31, "Nombre", "upload");
            builder.CloseComponent();

            builder.OpenElement(33, "span");
            builder.OpenElement(34, "b");
            builder.AddContent(35, _subiendo ? T["Imagen.Subiendo"].Value : T["Imagen.Subir"].Value);
            builder.CloseElement();
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "sz-nota");
            builder.AddContent(39, T["Imagen.Subir.Ayuda"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            if (_error is not null)
            {
                // The child content captures this local copy, so the message is the one current
                // when this tree was built.
                string error = _error;
                builder.OpenComponent<Aviso>(40);
                builder.AddComponentParameter(41, "Tono", Tono.Peligro);
                builder.AddAttribute(42, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(43, error)));
                builder.CloseComponent();
            }

            if (_pagina is { } pagina)
            {
                // An empty gallery hides the fieldset, but the usage note below is still shown.
                if (pagina.Imagenes.Count > 0)
                {
                    builder.OpenElement(44, "fieldset");
                    builder.AddAttribute(45, "class", "esc-imagenes");
                    builder.OpenElement(46, "legend");
                    builder.AddContent(47, T["Imagen.Tuyas"].Value);
                    builder.CloseElement();

                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "esc-imagenes__rejilla");
                    foreach (ImagenSubida imagen in pagina.Imagenes)
                    {
                        // The selection is matched by Id, not by reference. After CargarAsync
                        // replaces the page with new objects, the chosen image is still
                        // highlighted.
                        bool esLaElegida = _elegida?.Id == imagen.Id;
                        builder.OpenElement(51, "button");
                        builder.AddAttribute(52, "type", "button");
                        builder.AddAttribute(53, "class", "esc-imagenes__imagen" + (esLaElegida ? " elegida" : ""));
                        builder.AddAttribute(54, "aria-pressed", esLaElegida ? "true" : "false");
                        builder.AddAttribute(55, "title", imagen.Nombre);
                        // Each foreach iteration has its own loop variable, so every button
                        // selects its own image.
                        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Elegir(imagen)));
                        builder.OpenElement(57, "img");
                        builder.AddAttribute(58, "src", imagen.Url);
                        builder.AddAttribute(59, "alt", imagen.Nombre);
                        builder.AddAttribute(60, "loading", "lazy");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.OpenElement(61, "p");
                builder.AddAttribute(62, "class", "sz-nota");
                // Used space and quota both pass through Megas, so each appears as a megabyte
                // figure with at most one decimal.
                builder.AddContent(63, T["Imagen.Ocupado", Megas(pagina.Usados), Megas(pagina.Cupo)].Value);
                builder.CloseElement();
            }
            else if (_error is null)
            {
                builder.OpenElement(64, "p");
                builder.AddAttribute(65, "class", "sz-nota");
                builder.AddContent(66, C["Aviso.Cargando"].Value);
                builder.CloseElement();
            }

            // The alt and link fields, the image details and the delete button exist only while an
            // image is selected.
            if (_elegida is { } elegida)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "esc-rejilla-2");

                builder.OpenComponent<Campo>(69);
                builder.AddComponentParameter(70, "Id", "imagen-alt");
                builder.AddComponentParameter(71, "Etiqueta", T["Bloque.Imagen.Alt"].Value);
                builder.AddComponentParameter(72, "Ayuda", T["Bloque.Imagen.Alt.Ayuda"].Value);
                // A blank or whitespace alt text shows this error and also disables the confirm
                // button below, by the same test.
                builder.AddComponentParameter(73, "Error", string.IsNullOrWhiteSpace(_alt) ? T["Bloque.Imagen.SinAlt"].Value : null);
                builder.AddAttribute(74, "ChildContent", (RenderFragment)(campo =>
                {
                    campo.OpenElement(75, "input");
                    campo.AddAttribute(76, "class", "sz-entrada");
                    campo.AddAttribute(77, "id", "imagen-alt");
                    campo.AddAttribute(78, "value", _alt);
                    // oninput updates _alt on every keystroke, so the error and the confirm
                    // button's state follow the typing. The link uses onchange because nothing
                    // depends on it until confirmation.
                    campo.AddAttribute(79, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ev =>
                    {
                        _alt = ev.Value?.ToString() ?? "";
                    }));
                    campo.AddAttribute(80, "maxlength", "200");
                    campo.CloseElement();
                }));
                builder.CloseComponent();

                builder.OpenComponent<Campo>(82);
                builder.AddComponentParameter(83, "Id", "imagen-enlace");
                builder.AddComponentParameter(84, "Etiqueta", T["Imagen.Enlace"].Value);
                builder.AddComponentParameter(85, "Ayuda", T["Imagen.Enlace.Ayuda"].Value);
                builder.AddAttribute(86, "ChildContent", (RenderFragment)(campo =>
                {
                    campo.OpenElement(87, "input");
                    campo.AddAttribute(88, "class", "sz-entrada");
                    campo.AddAttribute(89, "id", "imagen-enlace");
                    campo.AddAttribute(90, "type", "url");
                    campo.AddAttribute(91, "value", _enlace);
                    campo.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ev =>
                    {
                        _enlace = ev.Value?.ToString();
                    }));
                    campo.AddAttribute(93, "placeholder", "https://");
                    campo.AddAttribute(94, "maxlength", "500");
                    campo.CloseElement();
                }));
                builder.CloseComponent();

                builder.CloseElement();

                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "sz-fila esc-dialogo-imagen__datos");
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "sz-nota");
                builder.AddContent(100, T["Imagen.Datos", elegida.Nombre, elegida.Ancho, elegida.Alto, Kilos(elegida.Bytes)].Value);
                builder.CloseElement();

                builder.OpenComponent<Boton>(102);
                builder.AddComponentParameter(103, "Pequeno", true);
                builder.AddComponentParameter(104, "Variante", VarianteBoton.Fantasma);
                builder.AddComponentParameter(105, "Icono", "x");
                builder.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // The first click only shows the confirmation. BorrarAsync does the deletion.
                    _confirmarBorrar = true;
                }));
                builder.AddAttribute(107, "ChildContent", (RenderFragment)(boton => boton.AddContent(108, T["Imagen.Borrar"].Value)));
                builder.CloseComponent();
                builder.CloseElement();

                if (_confirmarBorrar)
                {
                    builder.OpenComponent<Aviso>(109);
                    builder.AddComponentParameter(110, "Tono", Tono.Peligro);
                    builder.AddComponentParameter(111, "Titulo", T["Imagen.Borrar.Titulo"].Value);
                    builder.AddAttribute(112, "ChildContent", (RenderFragment)(aviso =>
                    {
                        aviso.AddContent(113, T["Imagen.Borrar.Texto"].Value);

                        aviso.OpenElement(115, "div");
                        aviso.AddAttribute(116, "class", "sz-fila esc-aviso__acciones");

                        aviso.OpenComponent<Boton>(117);
                        aviso.AddComponentParameter(118, "Pequeno", true);
                        aviso.AddComponentParameter(119, "Variante", VarianteBoton.Peligro);
                        aviso.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BorrarAsync));
                        aviso.AddAttribute(121, "ChildContent", (RenderFragment)(boton => boton.AddContent(122, T["Imagen.Borrar.Confirmar"].Value)));
                        aviso.CloseComponent();

                        aviso.OpenComponent<Boton>(124);
                        aviso.AddComponentParameter(125, "Pequeno", true);
                        aviso.AddComponentParameter(126, "Variante", VarianteBoton.Fantasma);
                        aviso.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            _confirmarBorrar = false;
                        }));
                        aviso.AddAttribute(128, "ChildContent", (RenderFragment)(boton => boton.AddContent(129, C["Accion.Cancelar"].Value)));
                        aviso.CloseComponent();

                        aviso.CloseElement();
                    }));
                    builder.CloseComponent();
                }
            }
        }

        builder.CloseElement();

        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "sz-dialogo__pie");

        builder.OpenComponent<Boton>(133);
        builder.AddComponentParameter(134, "Variante", VarianteBoton.Fantasma);
        builder.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
        builder.AddAttribute(136, "ChildContent", (RenderFragment)(boton => boton.AddContent(137, C["Accion.Cancelar"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<Boton>(139);
        builder.AddComponentParameter(140, "Variante", VarianteBoton.Primario);
        builder.AddComponentParameter(141, "Icono", "image");
        // This is the same rule PonerAsync checks, so the button and the handler agree on when an
        // image can be placed.
        builder.AddComponentParameter(142, "Deshabilitado", _elegida is null || string.IsNullOrWhiteSpace(_alt));
        builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PonerAsync));
        builder.AddAttribute(144, "ChildContent", (RenderFragment)(boton => boton.AddContent(145, T["Imagen.Poner"].Value)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Closing clears the flag so that the next opening reinitializes everything.
        if (!Visible)
        {
            _abierto = false;
            return;
        }
        // While the dialog stays open, new parameter values from a parent re-render are ignored,
        // which keeps the current selection and typed text.
        if (_abierto)
        {
            return;
        }

        // Focus is only requested here. It happens after the next render, when the element
        // reference is valid.
        _abierto = _enfocar = true;
        _pagina = null;
        _elegida = null;
        _error = null;
        _confirmarBorrar = false;
        _alt = AltInicial ?? "";
        _enlace = EnlaceInicial;

        // When not registered the list is never requested. _pagina stays null, which the
        // warning-only body never reads.
        if (Licencia.Registrada)
        {
            await CargarAsync();
        }
    }

    /// <summary>
    /// Focus runs at most once per opening, because _enfocar is cleared before the attempt. A
    /// failed attempt is therefore not retried.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool primeraVez)
    {
        if (_enfocar && Visible)
        {
            _enfocar = false;
            try
            {
                await _caja.FocusAsync();
            }
            catch (InvalidOperationException)
            {
                // El navegador aún no la ha pintado.
            }
        }
    }

    /// <summary>
    /// Only ErrorImagenException is caught, and other exceptions propagate. On failure _pagina
    /// keeps its previous value, so after a delete the old gallery stays visible together with the
    /// error.
    /// </summary>
    private async Task CargarAsync()
    {
        try
        {
            _pagina = await Imagenes.ListarAsync();
        }
        catch (ErrorImagenException ex)
        {
            _error = Texto(ex);
        }
    }

    /// <summary>
    /// Clears any old error and marks the upload busy. The finally block clears the busy flag even
    /// when something other than ErrorImagenException escapes.
    /// </summary>
    private async Task SubirAsync(InputFileChangeEventArgs e)
    {
        _error = null;
        _subiendo = true;

        try
        {
            byte[] datos;
            try
            {
                // OpenReadStream caps the read at LimitesImagenes.BytesOriginalMaximos, and a
                // larger file raises IOException while it is being read.
                await using Stream flujo = e.File.OpenReadStream(LimitesImagenes.BytesOriginalMaximos);
                using MemoryStream copia = new();
                await flujo.CopyToAsync(copia);
                datos = copia.ToArray();
            }
            catch (IOException)
            {
                // The size overflow becomes the same exception type the service throws, so it
                // reaches the user through Texto with the key "Grande" and its datum.
                throw new ErrorImagenException("Grande", 15);
            }

            // After the upload, the gallery is reloaded so it and the usage note include the new
            // image, and then the new image is selected. If only the reload fails, the new image
            // is still selected and the error shows.
            ImagenSubida subida = await Imagenes.SubirAsync(datos, e.File.Name);

            await CargarAsync();
            Elegir(subida);

            // The alt text is filled only when the user has not typed one. For example,
            // "foto-de_playa.jpg" becomes "foto de playa".
            if (string.IsNullOrWhiteSpace(_alt))
            {
                _alt = AltDe(e.File.Name);
            }
        }
        catch (ErrorImagenException ex)
        {
            _error = Texto(ex);
        }
        finally
        {
            _subiendo = false;
        }
    }

    /// <summary>
    /// Choosing another image hides any pending delete confirmation, so it cannot apply to a
    /// different image.
    /// </summary>
    private void Elegir(ImagenSubida i)
    {
        _elegida = i;
        _confirmarBorrar = false;
    }

    private async Task BorrarAsync()
    {
        // The delete button only exists with a selection, so this guard handles an event that
        // arrives after the selection was cleared.
        if (_elegida is null)
        {
            return;
        }

        try
        {
            // The selection is cleared only after the service call succeeds. If it throws, the
            // image stays selected and the confirmation stays open, next to the error.
            await Imagenes.BorrarAsync(_elegida.Id);
            _elegida = null;
            _confirmarBorrar = false;
            await CargarAsync();
        }
        catch (ErrorImagenException ex)
        {
            _error = Texto(ex);
        }
    }

    /// <summary>
    /// The guard repeats the disabled-button rule. A blank link becomes null; otherwise both the
    /// link and the alt text are trimmed.
    /// </summary>
    private Task PonerAsync()
    {
        ImagenSubida? i = _elegida;
        if (i is null || string.IsNullOrWhiteSpace(_alt))
        {
            return Task.CompletedTask;
        }

        return OnElegida.InvokeAsync(
            new ImagenElegida(i.Url, _alt.Trim(), string.IsNullOrWhiteSpace(_enlace) ? null : _enlace.Trim(), i.Ancho, i.Alto)
        );
    }

    private Task Cancelar() => OnCancelar.InvokeAsync();

    /// <summary>
    /// Only the Escape key cancels; every other key is ignored.
    /// </summary>
    private Task Tecla(KeyboardEventArgs e) => e.Key == "Escape" ? Cancelar() : Task.CompletedTask;

    /// <summary>
    /// El texto del error, con el dato del error cuando lo lleva.
    /// </summary>
    private string Texto(ErrorImagenException ex) => ex.Dato is { } dato ? this.T["Imagen.Error." + ex.Clave, dato] : this.T["Imagen.Error." + ex.Clave];

    /// <summary>El texto alternativo se rellena a partir del nombre de la foto, con las palabras separadas por espacios.</summary>
    private static string AltDe(string nombre) =>
        string.Join(' ', Path.GetFileNameWithoutExtension(nombre).Split(['-', '_', '.'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Converts bytes to megabytes with "0.#" in the current culture. For example, 5,767,168 bytes
    /// gives "5.5" and 1,048,576 gives "1", which then fill the "Imagen.Megas" pattern.
    /// </summary>
    private string Megas(long bytes) => this.T["Imagen.Megas", (bytes / (1024.0 * 1024.0)).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)];

    /// <summary>
    /// Uses integer division with a minimum of 1, so 500 bytes shows as 1 and 2,560 shows as 2. The
    /// value is formatted with group separators.
    /// </summary>
    private string Kilos(int bytes) => this.T["Imagen.Kilos", Math.Max(1, bytes / 1024).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)];
}
