/*
 * Renders a sample page at /componentes, built by hand in BuildRenderTree, that shows the
 * design-system components filled with fixed example data. Small helpers each open one component
 * or element and set only the parameters they are given. All of them close what they open except
 * AbrirElemento, which leaves its element open for the caller to close. Three fields hold the
 * page's only state: dialog visibility, the switch value and the active tab. Each is passed down
 * as a parameter and updated through an EventCallback created on this component, so every change
 * triggers a re-render. Theme buttons call into JavaScript, and the notification buttons use the
 * injected service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Textos;
using Galritor.UI.Componentes;
using Galritor.UI.Componentes.Graficos;

namespace Galritor.UI.Muestra;

/// <summary>
/// Vitrina de todos los componentes del sistema de diseño, con datos de ejemplo.
/// </summary>
[Route("/componentes")]
public class Galeria : ComponentBase
{
    /// <summary>
    /// The string is added as a value-less attribute to every element that AbrirElemento and
    /// Entrada open. It is also written by hand into the raw markup strings, so all elements this
    /// class emits carry the same attribute.
    /// </summary>
    const string Alcance = "b-dug2gq8zgt";

    [Inject] IStringLocalizer<Comun> T { get; set; } = default!;
    [Inject] ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Set by the danger button in the "Botones" card and sent to the dialog as Visible. Both
    /// dialog callbacks clear it.
    /// </summary>
    bool _dialogo;
    /// <summary>
    /// Starts true so the switch renders on. Its ValorChanged callback writes the new value back
    /// here, so the next render sends that value as Valor.
    /// </summary>
    bool _aperturas = true;
    /// <summary>
    /// Index of the active tab, starting at the first. Pestanas reports changes through
    /// ActivaChanged, which writes them here.
    /// </summary>
    int _pestana;

    /// <summary>
    /// Passes the theme string to a JavaScript function. The header buttons wrap this in an Action,
    /// so the returned ValueTask is not awaited.
    /// </summary>
    ValueTask Tema(string tema) => JS.InvokeVoidAsync("galritor.ponerTema", tema);

    /// <summary>
    /// The sequence numbers in this method are literals per call site. The helpers reuse their own
    /// small ranges, because every component or element they open starts a fresh sequence scope.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", Texto("Componentes · Galritor"));
        builder.CloseComponent();

        // This outer container stays open until the CloseElement just before the dialog. It
        // therefore wraps the header, the page heading, the markers, the grid and the table card.
        AbrirElemento(builder, "div", "galeria");

        AbrirElemento(builder, "header", "galeria__cabecera");
        builder.OpenComponent<Logo>(10);
        builder.CloseComponent();
        AbrirElemento(builder, "div", "sz-fila");
        // LocalizedString converts implicitly to the string parameter here, whereas the SoloIcono
        // button below needs .Value explicitly.
        PonerBoton(builder, T["Tema.Sistema"], VarianteBoton.Fantasma, "monitor", () => Tema(""), pequeno: true);
        PonerBoton(builder, T["Tema.Claro"], VarianteBoton.Fantasma, "sun", () => Tema("light"), pequeno: true);
        PonerBoton(builder, T["Tema.Oscuro"], VarianteBoton.Fantasma, "moon", () => Tema("dark"), pequeno: true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CabeceraPagina>(20);
        builder.AddComponentParameter(21, "Titulo", "Componentes de Galritor.UI");
        builder.AddComponentParameter(22, "Subtitulo", "Todas las piezas del sistema de diseño, con datos de ejemplo.");
        builder.AddComponentParameter(23, "AyudaUrl", "https://www.ayuda.example/es/academy");
        // The Acciones parameter is a RenderFragment, so the two buttons render inside
        // CabeceraPagina rather than at this level of the tree.
        builder.AddAttribute(24, "Acciones", (RenderFragment)(b =>
        {
            PonerBoton(b, "Preparar la cola", VarianteBoton.Normal, "list");
            PonerBoton(b, T["Accion.EmpezarAEnviar"], VarianteBoton.Accion, "play");
        }));
        builder.CloseComponent();

        AbrirElemento(builder, "div", "sz-marcadores sz-secuencia");
        PonerMarcador(builder, "En espera de salir", "312", "salen solos", "clock");
        // The sparkline values are independent literals. The last one happens to equal the "248"
        // shown as this marker's value, but nothing links the two.
        PonerMarcador(builder, "Enviados hoy", "248", "cupo de hoy: 280", "send", contenido: b =>
        {
            b.OpenComponent<Sparkline>(0);
            b.AddComponentParameter(1, "Valores", new double[] { 180, 220, 248, 210, 240, 236, 248 });
            b.CloseComponent();
        });
        PonerMarcador(builder, "Han pulsado un enlace", "31", "a quién llamar", "mouse-pointer-click", TonoMarcador.Destacado);
        PonerMarcador(builder, "Devueltos en 24 h", "3", "direcciones que no existen", "inbox", TonoMarcador.Peligro);
        builder.CloseElement();

        // The grid closes after the "Gráficos" card, so the "Tabla" card renders below it at full
        // width.
        AbrirElemento(builder, "div", "galeria__rejilla");

        PonerTarjeta(builder, "Botones", "mouse-pointer-click", b =>
        {
            AbrirElemento(b, "div", "sz-fila");
            PonerBoton(b, T["Accion.Guardar"]);
            PonerBoton(b, T["Accion.EmpezarAEnviar"], VarianteBoton.Accion, "play");
            PonerBoton(b, "Importar de un archivo", VarianteBoton.Normal, "upload");
            b.CloseElement();

            AbrirElemento(b, "div", "sz-fila");
            // The Action sets the field, and the EventCallback built in PonerBoton re-renders the
            // page, which opens the dialog.
            PonerBoton(b, "Dar de baja a 340 contactos", VarianteBoton.Peligro, alPulsar: () => _dialogo = true);
            PonerBoton(b, T["Accion.Cancelar"], VarianteBoton.Fantasma);
            PonerBoton(b, "Poner en marcha", VarianteBoton.Normal, deshabilitado: true);
            // This button is built inline rather than through PonerBoton, because it needs
            // SoloIcono and EtiquetaAccesible, which PonerBoton cannot pass.
            b.OpenComponent<Boton>(10);
            b.AddComponentParameter(11, "Variante", VarianteBoton.Normal);
            b.AddComponentParameter(12, "Icono", "search");
            b.AddComponentParameter(13, "SoloIcono", true);
            b.AddComponentParameter(14, "EtiquetaAccesible", T["Accion.Buscar"].Value);
            b.CloseComponent();
            b.CloseElement();
        });

        PonerTarjeta(builder, "Campos", "pencil", b =>
        {
            b.OpenComponent<Campo>(10);
            b.AddComponentParameter(11, "Id", "g-nombre");
            b.AddComponentParameter(12, "Etiqueta", "Nombre que se ve como remitente");
            b.AddComponentParameter(13, "Ayuda", "Es lo primero que lee quien recibe el correo.");
            // The id passed to Entrada must match the Campo Id. Entrada derives aria-describedby
            // from it through Campo.IdDescripcion, which ties the input to the field's help or
            // error text.
            b.AddAttribute(14, "ChildContent", Entrada("g-nombre", "Elena · Asesoría Norte"));
            b.CloseComponent();

            b.OpenComponent<Campo>(20);
            b.AddComponentParameter(21, "Id", "g-email");
            b.AddComponentParameter(22, "Etiqueta", "Correo del contacto");
            b.AddComponentParameter(23, "Error", "Parece una errata. ¿Querías decir carmen.vidal@gmail.com?");
            b.AddAttribute(24, "ChildContent", Entrada("g-email", "carmen.vidal@gmial.com", invalida: true));
            // AccionError receives a fragment holding a small button rendered alongside the error.
            // The button has no click handler.
            b.AddAttribute(25, "AccionError", (RenderFragment)(b2 => PonerBoton(b2, "Usar gmail.com", VarianteBoton.Normal, pequeno: true)));
            b.CloseComponent();

            b.OpenComponent<Interruptor>(30);
            b.AddComponentParameter(31, "Id", "g-aperturas");
            b.AddComponentParameter(32, "Titulo", "Saber quién abre los correos");
            b.AddComponentParameter(33, "Descripcion", "Se añade una imagen invisible. Algunos programas la bloquean.");
            b.AddComponentParameter(34, "Valor", _aperturas);
            // Create with this as the receiver makes the component re-render after the callback
            // runs.
            b.AddComponentParameter(35, "ValorChanged", EventCallback.Factory.Create<bool>(this, valor => _aperturas = valor));
            b.CloseComponent();

            // AddMarkupContent inserts raw HTML that does not pass through AbrirElemento, so the
            // shared attribute is written into each tag by hand.
            b.AddMarkupContent(40, $"<label class=\"sz-casilla\" {Alcance}><input type=\"checkbox\" checked {Alcance}> Evitar que el PC se suspenda mientras envía</label>");
        });

        PonerTarjeta(builder, "Avisos", "bell", b =>
        {
            PonerAviso(b, Tono.Bien, "Este correo tiene buena pinta", "El repaso le da 0,8 puntos: es poco probable que acabe en spam.");
            PonerAviso(b, Tono.Cuidado, "Este buzón envía sin cifrar", "Cambia al puerto 587 con STARTTLS y la contraseña dejará de viajar a la vista.");
            PonerAviso(b, Tono.Peligro, "Freno de seguridad: la campaña está en pausa", "El 4,1 % de los últimos 200 correos ha rebotado.");
            // An empty lambda is passed so that this notice receives an OnCerrar callback. The
            // notice gets a close handler, but closing it changes no state here.
            PonerAviso(b, Tono.Info, "Fuera de horario", "Los correos saldrán mañana a las 8:00.", alCerrar: () => { });
            PonerBoton(b, "Mostrar una notificación", VarianteBoton.Normal, pequeno: true,
                alPulsar: () => Notificaciones.Mostrar(T["Accion.Copiado"], Tono.Bien));
        });

        PonerTarjeta(builder, "Pantalla vacía", "inbox", b =>
        {
            b.OpenComponent<EstadoVacio>(10);
            b.AddComponentParameter(11, "Icono", "users");
            b.AddComponentParameter(12, "Titulo", "Todavía no tienes contactos");
            b.AddComponentParameter(13, "Texto", "Impórtalos desde un Excel o créalos uno a uno.");
            b.AddAttribute(14, "Acciones", (RenderFragment)(b2 =>
            {
                PonerBoton(b2, "Importar de un archivo", icono: "upload");
                PonerBoton(b2, "Nuevo contacto", VarianteBoton.Normal, "plus");
            }));
            b.CloseComponent();
        });

        PonerTarjeta(builder, "Pestañas y pasos", "list", b =>
        {
            b.OpenComponent<Pestanas>(10);
            b.AddComponentParameter(11, "Etiqueta", "Resultados");
            b.AddComponentParameter(12, "Activa", _pestana);
            b.AddComponentParameter(13, "ActivaChanged", EventCallback.Factory.Create<int>(this, valor => _pestana = valor));
            b.AddAttribute(14, "ChildContent", (RenderFragment)(b2 =>
            {
                PonerPestana(b2, "Por campaña", "Qué campaña funciona mejor.");
                PonerPestana(b2, "Por proveedor", "Dónde entras y dónde no.");
                PonerPestana(b2, "A quién llamar", "Los que más interés muestran.");
            }));
            b.CloseComponent();

            b.OpenComponent<Pasos>(20);
            // Five step labels are passed with Actual set to 2.
            b.AddComponentParameter(21, "Etiquetas", new[] { "Idioma", "Registro", "Tu empresa", "Primer buzón", "Contactos" });
            b.AddComponentParameter(22, "Actual", 2);
            b.CloseComponent();
        });

        PonerTarjeta(builder, "Gráficos", "chart-column", b =>
        {
            b.OpenComponent<GraficoBarras>(10);
            b.AddComponentParameter(11, "Categorias", new[] { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" });
            b.AddComponentParameter(12, "Series", new[]
            {
                new SerieGrafico("Enviados", new double[] { 180, 220, 248, 210, 240, 0, 0 }, 1),
                new SerieGrafico("Abiertos", new double[] { 62, 81, 96, 74, 90, 0, 0 }, 2),
            });
            b.AddComponentParameter(13, "TextoAlternativo", "Enviados y abiertos por día de la última semana");
            b.CloseComponent();

            b.OpenComponent<GraficoDonut>(20);
            b.AddComponentParameter(21, "Segmentos", new[]
            {
                new SegmentoDonut("Gmail", 420, 1),
                new SegmentoDonut("Outlook", 260, 2),
                new SegmentoDonut("Otros", 180, 3),
            });
            b.AddComponentParameter(22, "TextoAlternativo", "Envíos por proveedor de destino");
            // Centro is the literal 860, which is the sum of the three segments: 420 + 260 + 180 =
            // 860. It is not computed, so editing a segment value leaves it unchanged unless it is
            // edited too.
            b.AddComponentParameter(23, "Centro", "860");
            b.CloseComponent();
        });

        builder.CloseElement();

        PonerTarjeta(builder, "Tabla", "users", b =>
        {
            // This opens three nested elements, the box, the table and the tbody. They are closed
            // by the three CloseElement calls after the last row.
            AbrirElemento(b, "div", "sz-tabla-caja");
            AbrirElemento(b, "table", "sz-tabla");
            b.AddMarkupContent(10, $"<thead {Alcance}><tr {Alcance}><th {Alcance}>Contacto</th><th {Alcance}>Estado</th><th class=\"num\" {Alcance}>Envíos</th><th class=\"num\" {Alcance}>Clics</th></tr></thead>");
            AbrirElemento(b, "tbody", "sz-secuencia");
            PonerFila(b, "Elena Sanz", Tono.Bien, "Estado.Activo", 6, 3);
            PonerFila(b, "Marc Ferrer", Tono.Info, "Estado.HaRespondido", 3, 1);
            PonerFila(b, "Irene Castro", null, "Estado.DeBaja", 4, 0);
            PonerFila(b, "info@distribuciones-sur.example", Tono.Peligro, "Estado.NoExiste", 1, 0);
            PonerFila(b, "Tomás Vega", Tono.Cuidado, "Estado.Inactivo", 8, 0);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            AbrirElemento(b, "p", "sz-nota");
            // Plural is called with the counts 1, 340 and 3, so the note shows the wording the
            // localizer returns for each count.
            b.AddContent(20, Plurales.Plural(T, "Contactos", 1));
            b.AddContent(21, " · ");
            b.AddContent(22, Plurales.Plural(T, "Contactos", 340));
            b.AddContent(23, " · ");
            b.AddContent(24, Plurales.Plural(T, "Dias", 3));
            b.CloseElement();
        });

        builder.CloseElement();

        builder.OpenComponent<DialogoConfirmacion>(40);
        builder.AddComponentParameter(41, "Visible", _dialogo);
        builder.AddComponentParameter(42, "Titulo", "Dar de baja a 340 contactos");
        builder.AddComponentParameter(43, "TextoConfirmar", "Dar de baja a 340 contactos");
        builder.AddComponentParameter(44, "Peligroso", true);
        // Confirming hides the dialog first, then shows a success notification.
        builder.AddComponentParameter(45, "OnConfirmar", EventCallback.Factory.Create(this, () =>
        {
            _dialogo = false;
            Notificaciones.Mostrar("Hecho: 340 contactos dados de baja.", Tono.Bien);
        }));
        builder.AddComponentParameter(46, "OnCancelar", EventCallback.Factory.Create(this, () => _dialogo = false));
        builder.AddAttribute(47, "ChildContent", Texto("Dejarán de recibir todas las campañas y no se les volverá a escribir, ni aunque los importes otra vez."));
        builder.AddAttribute(48, "NoPasa", Texto("no se borra ningún contacto ni su historial."));
        builder.CloseComponent();

        // Rendered last, after the main container and the dialog.
        builder.OpenComponent<ZonaNotificaciones>(50);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain string as a RenderFragment so it can be passed as ChildContent or another
    /// fragment parameter.
    /// </summary>
    static RenderFragment Texto(string texto) => b => b.AddContent(0, texto);

    /// <summary>
    /// The class attribute is added only when clase is not null, so rows and cells can open without
    /// one. The caller must call CloseElement for every call.
    /// </summary>
    static void AbrirElemento(RenderTreeBuilder b, string etiqueta, string? clase = null)
    {
        b.OpenElement(0, etiqueta);
        if (clase is not null) b.AddAttribute(1, "class", clase);
        b.AddAttribute(2, Alcance);
    }

    /// <summary>
    /// Returns a fragment, not markup, so the input renders inside whichever Campo receives it. The
    /// value attribute is set once, and nothing binds changes back.
    /// </summary>
    static RenderFragment Entrada(string id, string valor, bool invalida = false) => b =>
    {
        b.OpenElement(0, "input");
        b.AddAttribute(1, "class", "sz-entrada");
        b.AddAttribute(2, "id", id);
        b.AddAttribute(3, "value", valor);
        // aria-invalid is written only for invalid inputs. Otherwise the attribute is left off
        // entirely rather than set to false.
        if (invalida) b.AddAttribute(4, "aria-invalid", "true");
        b.AddAttribute(5, "aria-describedby", Campo.IdDescripcion(id));
        b.AddAttribute(6, Alcance);
        b.CloseElement();
    };

    static void PonerTarjeta(RenderTreeBuilder b, string titulo, string icono, RenderFragment contenido)
    {
        b.OpenComponent<Tarjeta>(0);
        b.AddComponentParameter(1, "Titulo", titulo);
        b.AddComponentParameter(2, "Icono", icono);
        b.AddAttribute(3, "ChildContent", contenido);
        b.CloseComponent();
    }

    /// <summary>
    /// An instance method because the EventCallback needs this as its receiver. Each optional
    /// argument is sent only when it is set, so Boton keeps its own defaults otherwise.
    /// </summary>
    void PonerBoton(RenderTreeBuilder b, string texto, VarianteBoton? variante = null, string? icono = null,
        Action? alPulsar = null, bool pequeno = false, bool deshabilitado = false)
    {
        b.OpenComponent<Boton>(0);
        if (variante is { } v) b.AddComponentParameter(1, "Variante", v);
        if (pequeno) b.AddComponentParameter(2, "Pequeno", true);
        if (icono is not null) b.AddComponentParameter(3, "Icono", icono);
        if (deshabilitado) b.AddComponentParameter(4, "Deshabilitado", true);
        // The Action is wrapped in a MouseEventArgs callback, and the event arguments are ignored.
        if (alPulsar is not null) b.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, alPulsar));
        b.AddAttribute(6, "ChildContent", Texto(texto));
        b.CloseComponent();
    }

    /// <summary>
    /// Static because it creates no callbacks. With a null tono or contenido, Marcador receives
    /// neither parameter.
    /// </summary>
    static void PonerMarcador(RenderTreeBuilder b, string etiqueta, string valor, string pista, string icono,
        TonoMarcador? tono = null, RenderFragment? contenido = null)
    {
        b.OpenComponent<Marcador>(0);
        b.AddComponentParameter(1, "Etiqueta", etiqueta);
        b.AddComponentParameter(2, "Valor", valor);
        b.AddComponentParameter(3, "Pista", pista);
        b.AddComponentParameter(4, "Icono", icono);
        if (tono is { } t) b.AddComponentParameter(5, "Tono", t);
        if (contenido is not null) b.AddAttribute(6, "ChildContent", contenido);
        b.CloseComponent();
    }

    /// <summary>
    /// With a null alCerrar, OnCerrar is not passed at all, so Aviso receives no close callback.
    /// </summary>
    void PonerAviso(RenderTreeBuilder b, Tono tono, string titulo, string texto, Action? alCerrar = null)
    {
        b.OpenComponent<Aviso>(0);
        b.AddComponentParameter(1, "Tono", tono);
        b.AddComponentParameter(2, "Titulo", titulo);
        if (alCerrar is not null) b.AddComponentParameter(3, "OnCerrar", EventCallback.Factory.Create(this, alCerrar));
        b.AddAttribute(4, "ChildContent", Texto(texto));
        b.CloseComponent();
    }

    /// <summary>
    /// The note renders as a paragraph inside the tab. It opens with AbrirElemento so that it also
    /// carries the shared attribute.
    /// </summary>
    static void PonerPestana(RenderTreeBuilder b, string titulo, string nota)
    {
        b.OpenComponent<Pestana>(0);
        b.AddComponentParameter(1, "Titulo", titulo);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
        {
            AbrirElemento(b2, "p", "sz-nota");
            b2.AddContent(3, nota);
            b2.CloseElement();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Writes one row of four cells. The estado argument is a localization key, looked up through
    /// T, and the two counts render as numbers in cells classed num.
    /// </summary>
    void PonerFila(RenderTreeBuilder b, string contacto, Tono? tono, string estado, int envios, int clics)
    {
        AbrirElemento(b, "tr");

        AbrirElemento(b, "td");
        b.AddContent(3, contacto);
        b.CloseElement();

        AbrirElemento(b, "td");
        b.OpenComponent<Pastilla>(4);
        // A null tono sends no Tono parameter, so that status pill uses Pastilla's default tone.
        if (tono is { } t) b.AddComponentParameter(5, "Tono", t);
        b.AddAttribute(6, "ChildContent", Texto(T[estado]));
        b.CloseComponent();
        b.CloseElement();

        AbrirElemento(b, "td", "num");
        b.AddContent(7, envios);
        b.CloseElement();

        AbrirElemento(b, "td", "num");
        b.AddContent(8, clics);
        b.CloseElement();

        b.CloseElement();
    }
}
