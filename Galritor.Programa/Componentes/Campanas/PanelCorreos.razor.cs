/*
 * Shows a campaign's emails as an ordered list with one row each: subject, language chips, spam
 * score badge, send metrics, days of wait before the next email, a ready switch, and edit, move,
 * copy and delete buttons. With no emails it shows an empty state with a create button instead.
 * Copy, move, the ready switch and delete call ServicioCampanas and then raise OnCambio so the
 * owner can reload Ficha, while creating an email navigates to its editor. Two confirmation
 * dialogs share state with the handlers: _avisoActivar and _avisos hold an activation that raised
 * warnings, and _eliminarConEnvios and _enviados hold a deletion the service refused because the
 * email was already sent. Each dialog is visible while its field is non-null; cancelling clears
 * the field, and so does a confirm that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Campanas;
using Galritor.Core.Plantillas;
using Galritor.Core.Seguridad;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Campanas
{
    public class PanelCorreos : ComponentBase
    {
        /// <summary>
        /// Read directly on every render and never modified here, so the list changes only when the
        /// owner supplies a new value after OnCambio.
        /// </summary>
        [Parameter, EditorRequired] public FichaCampana Ficha { get; set; } = null!;
        /// <summary>
        /// Raised after each change made through the service, except creation, so the owner can
        /// reload the data this panel shows.
        /// </summary>
        [Parameter] public EventCallback OnCambio { get; set; }

        [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
        [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
        [Inject] private IPlanActual Plan { get; set; } = null!;
        [Inject] private NavigationManager Navegacion { get; set; } = null!;
        [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
        [Inject] private ServicioCampanas Campanas { get; set; } = null!;

        /// <summary>
        /// Una línea por cada aviso que hay que confirmar antes de dar un correo por listo.
        /// </summary>
        private List<string> _avisos = new List<string>();
        /// <summary>
        /// Email whose activation is waiting for the user to accept the warnings in _avisos; while
        /// it is non-null the first dialog is visible.
        /// </summary>
        private ResumenCorreo? _avisoActivar;
        /// <summary>
        /// Email whose deletion the service refused because it already has sends; while it is
        /// non-null the second dialog is visible.
        /// </summary>
        private ResumenCorreo? _eliminarConEnvios;
        /// <summary>
        /// Number of sends taken from the refusal exception, used only to word the second dialog's
        /// text.
        /// </summary>
        private int _enviados;

        /// <summary>
        /// Group separators, no decimals, current culture; under en-US, 12345 becomes "12,345".
        /// </summary>
        private static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// The rate is a fraction, and P0 multiplies it by 100 and rounds: 0.256 shows as "26%"
        /// under en-US, and a missing rate shows a dash.
        /// </summary>
        private static string Pct(double? t) => t is { } v ? v.ToString("P0", CultureInfo.CurrentCulture) : "—";

        /// <summary>
        /// El tono con el que se pinta la nota de spam: por debajo de dos, en buen estado; de dos a cinco,
        /// aviso; cinco o más, peligro.
        /// </summary>
        public static Tono TonoSpam(decimal p) => p switch
        {
            < 2m => Tono.Bien,
            < GestorCampanas.PuntuacionSpamAlta => Tono.Cuidado,
            _ => Tono.Peligro,
        };

        /// <summary>
        /// Sequence numbers are fixed per call site, including inside the loop, so the renderer can
        /// match each row's elements across renders; moving a call means keeping its number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sz-pila");

            // With no emails only the empty state and its create button are shown; the list, the
            // add button and the plan-limit note are left out.
            if (Ficha.Mensajes.Count == 0)
            {
                builder.OpenComponent<EstadoVacio>(2);
                builder.AddComponentParameter(3, "Icono", "mail");
                builder.AddComponentParameter(4, "Titulo", T["Correos.Vacio.Titulo"].Value);
                builder.AddComponentParameter(5, "Texto", T["Correos.Vacio.Texto"].Value);
                // The buttons go in as a RenderFragment built with a separate builder, so its
                // sequence numbers are local to that fragment.
                builder.AddAttribute(6, "Acciones", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(7);
                    acciones.AddComponentParameter(8, "Icono", "plus");
                    acciones.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevoAsync));
                    acciones.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(11, T["Correos.Nuevo"].Value)));
                    acciones.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(12, "ol");
                builder.AddAttribute(13, "class", "esc-correos");

                // Pairs each email with its zero-based index, which drives the visible position,
                // the wait line and which move buttons are disabled.
                foreach (var (correo, i) in Ficha.Mensajes.Select((m, i) => (m, i)))
                {
                    // The same route is used by the subject link and the edit button.
                    string enlace = $"campanas/{Ficha.Campana.Id}/correos/{correo.Id}";

                    builder.OpenElement(14, "li");
                    // Emails not marked ready get the draft modifier class.
                    builder.AddAttribute(15, "class", "esc-correo" + (correo.Activo ? "" : " esc-correo--borrador"));

                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "esc-correo__orden");
                    builder.AddAttribute(18, "aria-hidden", "true");
                    // Position shown from 1, so the first email reads 1.
                    builder.AddContent(19, i + 1);
                    builder.CloseElement();
                    builder.AddMarkupContent(20, "\n");

                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "esc-correo__cuerpo");

                    builder.OpenElement(23, "a");
                    builder.AddAttribute(24, "class", "esc-correo__asunto");
                    builder.AddAttribute(25, "href", enlace);
                    // A blank or whitespace subject shows a placeholder text; otherwise the
                    // subject goes through TextoConCampos rather than being added as plain text.
                    if (string.IsNullOrWhiteSpace(correo.Asunto))
                    {
                        builder.AddContent(26, T["Correos.SinAsunto"].Value);
                    }
                    else
                    {
                        builder.OpenComponent<TextoConCampos>(27);
                        builder.AddComponentParameter(28, "Texto", correo.Asunto);
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(29, "\n");

                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "esc-correo__datos");
                    foreach (string idioma in correo.Idiomas)
                    {
                        builder.OpenElement(32, "span");
                        builder.AddAttribute(33, "class", "esc-chip");
                        // Language codes are shown in upper case whatever case they are stored in.
                        builder.AddContent(34, idioma.ToUpperInvariant());
                        builder.CloseElement();
                    }

                    // The badge appears only when the email has a spam score; its tone comes from
                    // TonoSpam.
                    if (correo.Spam is decimal spam)
                    {
                        builder.OpenComponent<Pastilla>(35);
                        builder.AddComponentParameter(36, "Tono", TonoSpam(spam));
                        builder.AddAttribute(37, "ChildContent", (RenderFragment)(b =>
                            b.AddContent(38, T["Correos.Spam", spam.ToString("0.#", CultureInfo.CurrentCulture)].Value)));
                        builder.CloseComponent();
                    }

                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "sz-nota");
                    builder.AddContent(41, T["Correos.Enviados", N(correo.Metricas.Enviados)].Value);
                    builder.AddMarkupContent(42, " · ");
                    builder.AddContent(43, T["Correos.Abiertos", Pct(correo.Metricas.TasaApertura)].Value);
                    builder.AddMarkupContent(44, " · ");
                    builder.AddContent(45, T["Correos.Clics", Pct(correo.Metricas.TasaClic)].Value);
                    // The queue part, with its separator, is added only when at least one send is
                    // queued.
                    builder.AddContent(46, correo.EnCola > 0 ? " · " + T["Correos.EnCola", N(correo.EnCola)].Value : "");
                    builder.CloseElement();
                    builder.CloseElement();

                    // The wait applies between an email and the next one, so the last row has
                    // none: with three emails, rows 0 and 1 show a wait and row 2 does not. Zero
                    // days shows the no-wait text, and any other value a pluralized day count.
                    if (i < Ficha.Mensajes.Count - 1)
                    {
                        builder.OpenElement(47, "span");
                        builder.AddAttribute(48, "class", "esc-correo__espera");
                        builder.AddContent(49, correo.DiasDeEspera == 0
                            ? T["Correos.SinEspera"].Value
                            : Plurales.Plural(T, "Correos.Espera", correo.DiasDeEspera));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(50, "\n");

                    builder.OpenComponent<Interruptor>(51);
                    builder.AddComponentParameter(52, "Id", $"correo-activo-{correo.Id}");
                    builder.AddComponentParameter(53, "Titulo", T["Correos.Listo"].Value);
                    builder.AddComponentParameter(54, "Valor", correo.Activo);
                    // The foreach variable is new on each pass, so every switch's callback acts on
                    // its own email.
                    builder.AddComponentParameter(55, "ValorChanged", EventCallback.Factory.Create<bool>(this, v => CambiarActivo(correo, v)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(56, "\n");

                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "esc-acciones-fila");

                    builder.OpenComponent<Boton>(59);
                    builder.AddComponentParameter(60, "Pequeno", true);
                    builder.AddComponentParameter(61, "Variante", VarianteBoton.Normal);
                    builder.AddComponentParameter(62, "Icono", "pencil");
                    builder.AddComponentParameter(63, "Href", enlace);
                    builder.AddAttribute(64, "ChildContent", (RenderFragment)(b => b.AddContent(65, T["Correos.Editar"].Value)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(66, "\n");

                    builder.OpenComponent<Boton>(67);
                    builder.AddComponentParameter(68, "Pequeno", true);
                    builder.AddComponentParameter(69, "Variante", VarianteBoton.Fantasma);
                    builder.AddComponentParameter(70, "Icono", "chevron-down");
                    builder.AddComponentParameter(71, "SoloIcono", true);
                    builder.AddComponentParameter(72, "EtiquetaAccesible", T["Correos.Bajar", i + 1].Value);
                    // Moving down is disabled on the last row; the handler passes +1 as the
                    // direction.
                    builder.AddComponentParameter(73, "Deshabilitado", i == Ficha.Mensajes.Count - 1);
                    builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoverAsync(correo, 1)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(75, "\n");

                    builder.OpenComponent<Boton>(76);
                    builder.AddComponentParameter(77, "Pequeno", true);
                    builder.AddComponentParameter(78, "Variante", VarianteBoton.Fantasma);
                    builder.AddComponentParameter(79, "Icono", "chevron-up");
                    builder.AddComponentParameter(80, "SoloIcono", true);
                    builder.AddComponentParameter(81, "EtiquetaAccesible", T["Correos.Subir", i + 1].Value);
                    // Moving up is disabled on the first row; the handler passes -1 as the
                    // direction.
                    builder.AddComponentParameter(82, "Deshabilitado", i == 0);
                    builder.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoverAsync(correo, -1)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(84, "\n");

                    builder.OpenComponent<Boton>(85);
                    builder.AddComponentParameter(86, "Pequeno", true);
                    builder.AddComponentParameter(87, "Variante", VarianteBoton.Fantasma);
                    builder.AddComponentParameter(88, "Icono", "copy");
                    builder.AddComponentParameter(89, "SoloIcono", true);
                    builder.AddComponentParameter(90, "EtiquetaAccesible", T["Correos.Copiar", i + 1].Value);
                    builder.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopiarAsync(correo)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(92, "\n");

                    builder.OpenComponent<Boton>(93);
                    builder.AddComponentParameter(94, "Pequeno", true);
                    builder.AddComponentParameter(95, "Variante", VarianteBoton.Fantasma);
                    builder.AddComponentParameter(96, "Icono", "trash-2");
                    builder.AddComponentParameter(97, "SoloIcono", true);
                    builder.AddComponentParameter(98, "EtiquetaAccesible", T["Correos.Eliminar", i + 1].Value);
                    // The first attempt never forces deletion; if the service refuses because of
                    // sends, the catch in EliminarAsync opens the second dialog.
                    builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EliminarAsync(correo, false)));
                    builder.CloseComponent();

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(100, "\n");

                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "sz-fila");

                builder.OpenComponent<Boton>(103);
                builder.AddComponentParameter(104, "Icono", "plus");
                builder.AddComponentParameter(105, "Variante", VarianteBoton.Normal);
                builder.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevoAsync));
                builder.AddAttribute(107, "ChildContent", (RenderFragment)(b => b.AddContent(108, T["Correos.Nuevo"].Value)));
                builder.CloseComponent();

                // The note appears only when the plan has a limit and more emails are ready than
                // it allows. Drafts do not count: with a limit of 3 and 4 ready emails the note
                // shows, but 3 ready and 5 drafts do not.
                if (Plan.Limites.CorreosPorSecuencia is int limite && Ficha.Mensajes.Count(m => m.Activo) > limite)
                {
                    builder.OpenElement(109, "span");
                    builder.AddAttribute(110, "class", "sz-nota");
                    builder.AddContent(111, Plurales.Plural(T, "Correos.Limite", limite));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(112, "\n\n");

            builder.OpenComponent<DialogoConfirmacion>(113);
            // Visible only while an activation is pending; the warnings listed are those
            // CambiarActivo gathered for that email.
            builder.AddComponentParameter(114, "Visible", _avisoActivar is not null);
            builder.AddComponentParameter(115, "Titulo", T["Correos.Activar.Titulo"].Value);
            builder.AddComponentParameter(116, "TextoConfirmar", T["Correos.Activar.IgualBoton"].Value);
            builder.AddComponentParameter(117, "OnConfirmar", EventCallback.Factory.Create(this, ActivarIgualAsync));
            // Cancelling only forgets the pending email; nothing is sent to the service.
            builder.AddComponentParameter(118, "OnCancelar", EventCallback.Factory.Create(this, () => { _avisoActivar = null; }));
            builder.AddAttribute(119, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(120, "ul");
                b.AddAttribute(121, "class", "esc-lista-comprobada");
                // _avisos is replaced on each activation attempt, so the dialog lists only the
                // current email's warnings.
                foreach (string aviso in _avisos)
                {
                    b.OpenElement(122, "li");
                    b.OpenComponent<Icono>(123);
                    b.AddComponentParameter(124, "Nombre", "triangle-alert");
                    b.AddComponentParameter(125, "Clase", "esc-cuidado");
                    b.CloseComponent();
                    b.AddContent(126, aviso);
                    b.CloseElement();
                }
                b.CloseElement();
            }));
            builder.AddAttribute(127, "NoPasa", (RenderFragment)(b => b.AddContent(128, T["Correos.Activar.NoPasa"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(129, "\n\n");

            builder.OpenComponent<DialogoConfirmacion>(130);
            builder.AddComponentParameter(131, "Visible", _eliminarConEnvios is not null);
            builder.AddComponentParameter(132, "Titulo", T["Correos.EliminarConEnvios.Titulo"].Value);
            builder.AddComponentParameter(133, "TextoConfirmar", T["Correos.EliminarConEnvios.Boton"].Value);
            builder.AddComponentParameter(134, "Peligroso", true);
            // The null-forgiving operator relies on this dialog showing only while
            // _eliminarConEnvios is set; confirming repeats the deletion with forcing on.
            builder.AddComponentParameter(135, "OnConfirmar", EventCallback.Factory.Create(this, () => EliminarAsync(_eliminarConEnvios!, true)));
            builder.AddComponentParameter(136, "OnCancelar", EventCallback.Factory.Create(this, () => { _eliminarConEnvios = null; }));
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(138, "p");
                // Pluralized with the send count saved from the exception.
                b.AddContent(139, Plurales.Plural(T, "Correos.EliminarConEnvios", _enviados));
                b.CloseElement();
            }));
            builder.AddAttribute(140, "NoPasa", (RenderFragment)(b => b.AddContent(141, T["Correos.EliminarConEnvios.NoPasa"].Value)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Creates an empty email and opens its editor instead of raising OnCambio; the list
        /// reloads when the user comes back.
        /// </summary>
        private async Task NuevoAsync()
        {
            int id = await Campanas.NuevoMensajeAsync(Ficha.Campana.Id);

            Navegacion.NavigateTo($"campanas/{Ficha.Campana.Id}/correos/{id}");
        }

        private async Task CopiarAsync(ResumenCorreo m)
        {
            await Campanas.CopiarMensajeAsync(m.Id);

            // The notice is shown once the copy call has returned, before the owner reloads.
            Notificaciones.Mostrar(T["Correos.Copiado"], Tono.Bien);

            await OnCambio.InvokeAsync();
        }

        private async Task MoverAsync(ResumenCorreo m, int sentido)
        {
            // The direction is passed through as given: +1 for down and -1 for up.
            await Campanas.MoverMensajeAsync(m.Id, sentido);

            await OnCambio.InvokeAsync();
        }

        /// <summary>
        /// Switching off saves at once. Switching on first gathers warnings and saves only if there
        /// are none; otherwise it leaves the change pending for the confirmation dialog.
        /// </summary>
        private async Task CambiarActivo(ResumenCorreo m, bool activo)
        {
            if (!activo)
            {
                await Campanas.ActivarMensajeAsync(m.Id, false);

                await OnCambio.InvokeAsync();

                return;
            }

            // Antes de dar el correo por listo se señalan las cosas que no se pasan por alto.
            List<VersionMensaje> versiones = Ficha.Campana.Mensajes.First(x => x.Id == m.Id).Versiones;

            _avisos = new List<string>();

            // Any language version with a blank subject is enough for this warning.
            if (versiones.Any(v => string.IsNullOrWhiteSpace(v.Asunto)))
            {
                _avisos.Add(T["Correos.Activar.SinAsunto"]);
            }

            // Spam is nullable, so an email with no score compares as false and gets no warning.
            if (m.Spam >= GestorCampanas.PuntuacionSpamAlta)
            {
                _avisos.Add(T["Correos.Activar.Spam"]);
            }

            // Checks both the subject and the HTML body of every version with PorRellenar.Hay.
            if (versiones.Any(v => PorRellenar.Hay(v.Asunto) || PorRellenar.Hay(v.CuerpoHtml)))
            {
                _avisos.Add(T["Correos.Activar.Corchetes"]);
            }

            // No warnings means the email is activated straight away; otherwise storing it makes
            // the dialog visible on the render that follows this callback.
            if (_avisos.Count == 0)
            {
                await Campanas.ActivarMensajeAsync(m.Id, true);

                await OnCambio.InvokeAsync();
            }
            else
            {
                _avisoActivar = m;
            }
        }

        private async Task ActivarIgualAsync()
        {
            // Returns without doing anything if the confirm fires while no activation is pending.
            if (_avisoActivar is null)
            {
                return;
            }

            await Campanas.ActivarMensajeAsync(_avisoActivar.Id, true);

            // Cleared only after the service call returns, so if that call throws, the field stays
            // set and the dialog stays open.
            _avisoActivar = null;

            await OnCambio.InvokeAsync();
        }

        /// <summary>
        /// Works in two steps: first without forcing, and if the service throws
        /// MensajeConEnviosException the email and its send count are saved so the dialog can ask;
        /// the confirmed call then passes true.
        /// </summary>
        private async Task EliminarAsync(ResumenCorreo m, bool aunqueHayaEnviado)
        {
            try
            {
                await Campanas.EliminarMensajeAsync(m.Id, aunqueHayaEnviado);

                // Clears a deletion that was pending from the dialog; after an unforced first call
                // it is already null.
                _eliminarConEnvios = null;

                Notificaciones.Mostrar(T["Correos.Eliminado"], Tono.Bien);

                await OnCambio.InvokeAsync();
            }
            catch (MensajeConEnviosException ex)
            {
                // El correo ya ha salido a alguien: se pide confirmación antes de borrarlo con sus envíos.
                _enviados = ex.Enviados;

                // Setting this field makes the danger dialog visible on the next render, with the
                // count saved above.
                _eliminarConEnvios = m;
            }
        }
    }
}
