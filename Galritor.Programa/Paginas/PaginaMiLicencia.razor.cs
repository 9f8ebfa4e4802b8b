/*
 * Renders the license page as a Blazor component built by hand with a RenderTreeBuilder. It reads
 * its figures from the local database and sends every license action through the injected
 * ServicioLicencia. An unregistered or withdrawn install sees only the registration card. A
 * registered one sees status notices, the license type with its actions, the stored license data,
 * the accumulated send totals and, on the free plan, a free-versus-Pro table. LeerAsync loads the
 * totals, contact count, install date and stored code at start, and again after registering,
 * activating or moving the license. Private flags decide which form, notice or dialog shows. A
 * background loop started by PasarAPro polls until the license turns Pro, is cancelled or times
 * out.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Galritor.Contratos;
using Galritor.Contratos.Licencias;
using Galritor.Core;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;
using Galritor.Programa.Componentes;
using Galritor.Programa;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;

using Galritor.Textos;
using Escritorio = Galritor.Programa.Servicios.IEscritorio;

namespace Galritor.Programa.Paginas;

/// <summary>
/// Mi licencia: registro de la instalacion, tipo y estado de la licencia, paso a
/// Pro, activacion con codigo, traspaso entre PCs, totales de envio acumulados y
/// comparacion entre el plan gratis y el Pro.
/// </summary>
[Route("/mi-licencia")]
public class PaginaMiLicencia : ComponentBase, IDisposable
{
   /// <summary>Un numero redondo, con separador de miles.</summary>
   private static string Numero(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
   /// <summary>
   /// Shared strings, such as section names and common actions, are looked up here. Page-specific
   /// keys go through T.
   /// </summary>
   [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
   [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
   /// <summary>
   /// Each action reports its outcome through this service as a toned message.
   /// </summary>
   [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
   [Inject] private IJSRuntime JS { get; set; } = default!;
   /// <summary>
   /// The injected clock is passed to ConsultasResultados and drives the PeriodicTimer in
   /// EsperarPagoAsync, so polling follows this provider rather than the system clock directly.
   /// </summary>
   [Inject] private TimeProvider Reloj { get; set; } = default!;
   [Inject] private Preferencias Preferencias { get; set; } = default!;
   /// <summary>
   /// All license state shown on the page, such as Registrada, EsPro, Bloqueada and EnOtroPc, is
   /// read from this service at render time. Its Cambio event triggers a repaint.
   /// </summary>
   [Inject] private ServicioLicencia Licencia { get; set; } = default!;
   [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
   [Inject] private Escritorio Escritorio { get; set; } = default!;
   [Inject] private IPlanActual Plan { get; set; } = default!;
   /// <summary>
   /// LeerAsync creates a fresh context from this factory on every call and disposes it before
   /// returning, so the page holds no context between renders.
   /// </summary>
   [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;

   /// <summary>Metricas de todos los envios.</summary>
   private Metricas _total = Metricas.Cero;

   /// <summary>
   /// Holds the code stored for this install, filled by LeerAsync. It is empty when the install is
   /// not registered, and the data card then shows a dash instead of the code.
   /// </summary>
   private string _codigoGuardado = "";
   /// <summary>
   /// Holds the text typed in the activation field. ActivarAsync clears it only after a successful
   /// activation, so a rejected code stays in the box for correction.
   /// </summary>
   private string _codigo = "";
   /// <summary>
   /// Holds the count of every row in the Contactos table, loaded by LeerAsync.
   /// </summary>
   private int _contactos;
   /// <summary>
   /// Holds the install date in UTC, or null when the setting is missing or cannot be parsed. It is
   /// rendered as local long date or a dash.
   /// </summary>
   private DateTime? _alta;
   /// <summary>
   /// These flags control the UI. _verCodigo reveals the stored code and _conCodigo shows the
   /// activation form. _ocupado disables its submit button during a call. _liberar and _traspasar
   /// open their confirmation dialogs.
   /// </summary>
   private bool _verCodigo, _conCodigo, _ocupado, _liberar, _traspasar;
   /// <summary>
   /// Holds the validation or API error shown under the code field. ActivarAsync resets it to null
   /// at the start of every attempt.
   /// </summary>
   private string? _errorCodigo;

   /// <summary>
   /// Each name becomes the key suffix of a comparison row, so "Rebotes" reads the text
   /// "Licencia.Comparar.Rebotes". Adding an entry needs a matching resource key.
   /// </summary>
   private static readonly string[] FuncionesPro =
      ["Rebotes", "Respuestas", "Informe", "Prevision", "Avanzados", "PruebaReal", "ListasNegras"];

   /// <summary>En que estado esta el programa, para contarselo.</summary>
   private EstadoLicencia Estado => Licencia.EsPro ? Licencia.UltimoEstado?.Estado ?? EstadoLicencia.Activa : EstadoLicencia.Activa;

   /// <summary>
   /// Maps the status to a badge tone. Activa gives Bien, EnGracia gives Cuidado, and every other
   /// status falls to Peligro. Because Estado is Activa on the free plan, a free install always
   /// shows Bien.
   /// </summary>
   private Tono TonoEstado => Estado switch
   {
      EstadoLicencia.Activa => Tono.Bien,
      EstadoLicencia.EnGracia => Tono.Cuidado,
      _ => Tono.Peligro
   };

   /// <summary>
   /// The integer passed to each builder call is a fixed sequence number tied to that call site,
   /// which Blazor's diffing uses to match frames between renders. Numbers inside the comparison
   /// loop repeat on every row by design. Renumbering must keep them unique per call site and
   /// increasing in source order.
   /// </summary>
   protected override void BuildRenderTree(RenderTreeBuilder b)
   {
      // This div opens the page wrapper. It is closed after both branches, so the header and
      // whichever branch renders share one container.
      b.OpenElement(0, "div");
      b.AddAttribute(1, "class", "esc-pagina");
      b.OpenComponent<CabeceraPagina>(2);
      b.AddComponentParameter(3, "Titulo", C["Seccion.MiLicencia"].Value);
      b.AddComponentParameter(4, "Subtitulo", T["Licencia.Subtitulo"].Value);
      b.AddComponentParameter(5, "AyudaUrl", Opciones.Academy(Preferencias.Idioma, "licencia"));
      b.CloseComponent();

      // A withdrawn license is treated like an unregistered one. Both show only the registration
      // card and skip every license detail below.
      if (!Licencia.Registrada || Licencia.Retirada)
      {
         if (Licencia.Retirada)
         {
            b.OpenComponent<Aviso>(6);
            b.AddComponentParameter(7, "Tono", Tono.Cuidado);
            b.AddComponentParameter(8, "Titulo", T["Licencia.Retirada.Titulo"].Value);
            b.AddAttribute(9, "ChildContent", (RenderFragment)(b2 =>
            {
               b2.OpenElement(10, "p");
               // The email is passed as the format argument of the withdrawn text. A null email
               // becomes an empty string so formatting still runs.
               b2.AddContent(11, T["Licencia.Retirada.Texto", Licencia.Email ?? ""].Value);
               b2.CloseElement();
            }));
            b.CloseComponent();
         }
         b.OpenComponent<Tarjeta>(12);
         b.AddComponentParameter(13, "Titulo", T["Licencia.Registrar.Titulo"].Value);
         b.AddComponentParameter(14, "Subtitulo", T["Licencia.Registrar.Subtitulo"].Value);
         b.AddComponentParameter(15, "Icono", "key-round");
         b.AddAttribute(16, "ChildContent", (RenderFragment)(b2 =>
         {
            b2.OpenComponent<FormularioRegistro>(17);
            // When the form reports a registration, AlRegistrarseAsync reloads the page data.
            // Because the callback targets this component, Blazor re-renders it afterwards and the
            // registered branch replaces this card.
            b2.AddComponentParameter(18, "OnRegistrado", EventCallback.Factory.Create(this, AlRegistrarseAsync));
            b2.CloseComponent();
         }));
         b.CloseComponent();
      }
      else
      {
         // This notice appears when the license is in use on another PC. Its button only sets
         // _mover, which opens the confirmation dialog rendered at the bottom. The move itself
         // happens in MoverAsync.
         if (Licencia.EnOtroPc)
         {
            b.OpenComponent<Aviso>(19);
            b.AddComponentParameter(20, "Tono", Tono.Cuidado);
            b.AddComponentParameter(21, "Titulo", T["Licencia.EnOtroPc.Titulo"].Value);
            b.AddAttribute(22, "ChildContent", (RenderFragment)(b2 =>
            {
               b2.OpenElement(23, "p");
               b2.AddContent(24, T["Licencia.EnOtroPc.Texto"].Value);
               b2.CloseElement();
               b2.AddMarkupContent(25, "\n");
               b2.OpenElement(26, "div");
               b2.AddAttribute(27, "class", "sz-fila esc-aviso__acciones");
               b2.OpenComponent<Boton>(28);
               b2.AddComponentParameter(29, "Pequeno", true);
               b2.AddComponentParameter(30, "Icono", "monitor");
               b2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mover = true));
               b2.AddAttribute(32, "ChildContent", (RenderFragment)(b3 => b3.AddContent(33, T["Licencia.EnOtroPc.Traer"].Value)));
               b2.CloseComponent();
               b2.CloseElement();
            }));
            b.CloseComponent();
         }
         if (Licencia.Bloqueada)
         {
            b.OpenComponent<Aviso>(34);
            b.AddComponentParameter(35, "Tono", Tono.Peligro);
            b.AddComponentParameter(36, "Titulo", T["Licencia.Bloqueada.Titulo"].Value);
            b.AddAttribute(37, "ChildContent", (RenderFragment)(b2 => b2.AddContent(38, T["Licencia.Bloqueada.Texto"].Value)));
            b.CloseComponent();
         }
         // This notice shows only for a Pro license that is offline and has a known day count. The
         // pattern fails when DiasSinConexionRestantes is null. Plurales picks the singular or
         // plural form of the text from dias.
         if (Licencia.SinConexion && Licencia.EsPro && Licencia.DiasSinConexionRestantes is int dias)
         {
            b.OpenComponent<Aviso>(39);
            b.AddComponentParameter(40, "Tono", Tono.Info);
            b.AddComponentParameter(41, "Titulo", T["Licencia.SinConexion.Titulo"].Value);
            b.AddAttribute(42, "ChildContent", (RenderFragment)(b2 =>
               b2.AddContent(43, Plurales.Plural(T, "Licencia.SinConexion.Texto", dias))));
            b.CloseComponent();
         }

         b.OpenElement(44, "div");
         b.AddAttribute(45, "class", "esc-licencia");

         // Tipo de licencia y acciones
         b.OpenElement(46, "section");
         // The extra modifier class marks the section as Pro. Free installs keep only the base
         // class.
         b.AddAttribute(47, "class", Licencia.EsPro ? "esc-licencia__tipo esc-licencia__tipo--pro" : "esc-licencia__tipo");
         b.AddAttribute(48, "aria-labelledby", "licencia-tipo");
         b.OpenElement(49, "span");
         b.AddAttribute(50, "class", "sz-antetitulo");
         b.AddContent(51, T["Licencia.TuLicencia"].Value);
         b.CloseElement();
         b.AddMarkupContent(52, "\n");
         b.OpenElement(53, "h2");
         b.AddAttribute(54, "id", "licencia-tipo");
         b.AddAttribute(55, "class", "esc-licencia__nombre");
         // The Pro product name is a literal, while the free plan name comes from resources.
         b.AddContent(56, Licencia.EsPro ? "Galritor Pro" : T["Licencia.Gratis"].Value);
         b.CloseElement();
         b.AddMarkupContent(57, "\n");
         b.OpenComponent<Pastilla>(58);
         b.AddComponentParameter(59, "Tono", TonoEstado);
         // The resource key is built from the enum name, so EstadoLicencia.EnGracia reads
         // "Licencia.Estado.EnGracia". The note below reads the same key plus ".Texto". Every
         // status value needs both keys.
         b.AddAttribute(60, "ChildContent", (RenderFragment)(b2 => b2.AddContent(61, T["Licencia.Estado." + Estado.ToString()].Value)));
         b.CloseComponent();
         b.AddMarkupContent(62, "\n");
         b.OpenElement(63, "p");
         b.AddAttribute(64, "class", "sz-nota");
         b.AddContent(65, T["Licencia.Estado." + Estado.ToString() + ".Texto"].Value);
         b.CloseElement();

         // This notice shows while EsperarPagoAsync is polling after PasarAPro opened the payment
         // page. Its two buttons check immediately or stop waiting.
         if (_esperandoPago)
         {
            b.OpenComponent<Aviso>(66);
            b.AddComponentParameter(67, "Tono", Tono.Info);
            b.AddComponentParameter(68, "Titulo", T["Licencia.Esperando.Titulo"].Value);
            b.AddAttribute(69, "ChildContent", (RenderFragment)(b2 =>
            {
               b2.OpenElement(70, "p");
               b2.AddContent(71, T["Licencia.Esperando.Texto"].Value);
               b2.CloseElement();
               b2.AddMarkupContent(72, "\n");
               b2.OpenElement(73, "div");
               b2.AddAttribute(74, "class", "sz-fila esc-aviso__acciones");
               b2.OpenComponent<Boton>(75);
               b2.AddComponentParameter(76, "Variante", VarianteBoton.Normal);
               b2.AddComponentParameter(77, "Pequeno", true);
               b2.AddComponentParameter(78, "Icono", "rotate-ccw");
               b2.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ComprobarAsync));
               b2.AddAttribute(80, "ChildContent", (RenderFragment)(b3 => b3.AddContent(81, T["Licencia.Esperando.Comprobar"].Value)));
               b2.CloseComponent();
               b2.AddMarkupContent(82, "\n");
               b2.OpenComponent<Boton>(83);
               b2.AddComponentParameter(84, "Variante", VarianteBoton.Fantasma);
               b2.AddComponentParameter(85, "Pequeno", true);
               b2.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DejarDeEsperar));
               b2.AddAttribute(87, "ChildContent", (RenderFragment)(b3 => b3.AddContent(88, C["Accion.Cancelar"].Value)));
               b2.CloseComponent();
               b2.CloseElement();
            }));
            b.CloseComponent();
         }

         b.OpenElement(89, "div");
         b.AddAttribute(90, "class", "sz-fila");
         // A Pro license gets account management and transfer. Transfer only opens the
         // confirmation dialog through _liberar. A free license gets the upgrade and have-a-code
         // buttons instead.
         if (Licencia.EsPro)
         {
            b.OpenComponent<Boton>(91);
            b.AddComponentParameter(92, "Variante", VarianteBoton.Normal);
            b.AddComponentParameter(93, "Icono", "external-link");
            b.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirMiCuenta));
            b.AddAttribute(95, "ChildContent", (RenderFragment)(b2 => b2.AddContent(96, T["Licencia.Gestionar"].Value)));
            b.CloseComponent();
            b.AddMarkupContent(97, "\n");
            b.OpenComponent<Boton>(98);
            b.AddComponentParameter(99, "Variante", VarianteBoton.Fantasma);
            b.AddComponentParameter(100, "Icono", "monitor");
            b.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _liberar = true));
            b.AddAttribute(102, "ChildContent", (RenderFragment)(b2 => b2.AddContent(103, T["Licencia.Traspasar"].Value)));
            b.CloseComponent();
         }
         else
         {
            b.OpenComponent<Boton>(104);
            b.AddComponentParameter(105, "Variante", VarianteBoton.Accion);
            b.AddComponentParameter(106, "Icono", "external-link");
            b.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasarAPro));
            b.AddAttribute(108, "ChildContent", (RenderFragment)(b2 => b2.AddContent(109, C["Accion.PasarAPro"].Value)));
            b.CloseComponent();
            b.AddMarkupContent(110, "\n");
            b.OpenComponent<Boton>(111);
            b.AddComponentParameter(112, "Variante", VarianteBoton.Normal);
            b.AddComponentParameter(113, "Icono", "key-round");
            // This button toggles the activation form, so a second click hides it again without
            // clearing the typed code.
            b.AddComponentParameter(114, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _conCodigo = !_conCodigo));
            b.AddAttribute(115, "ChildContent", (RenderFragment)(b2 => b2.AddContent(116, C["Accion.TengoUnCodigo"].Value)));
            b.CloseComponent();
         }
         b.CloseElement();

         // The form is hidden once the license is Pro, even if _conCodigo is still true, so a
         // successful activation to Pro removes it on the next render.
         if (_conCodigo && !Licencia.EsPro)
         {
            b.OpenElement(117, "form");
            b.AddAttribute(118, "class", "esc-fila-formulario");
            // Submitting by button or by Enter calls ActivarAsync. The next line prevents the
            // browser's own form submission, which would otherwise reload the page.
            b.AddAttribute(119, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ActivarAsync));
            b.AddEventPreventDefaultAttribute(120, "onsubmit", true);
            b.OpenComponent<Campo>(121);
            b.AddComponentParameter(122, "Id", "licencia-codigo");
            b.AddComponentParameter(123, "Etiqueta", T["Licencia.Codigo.Introducir"].Value);
            b.AddComponentParameter(124, "Error", _errorCodigo);
            b.AddComponentParameter(125, "Clase", "esc-crece");
            b.AddAttribute(126, "ChildContent", (RenderFragment)(b2 =>
            {
               b2.OpenElement(127, "input");
               b2.AddAttribute(128, "class", "sz-entrada esc-codigo");
               b2.AddAttribute(129, "id", "licencia-codigo");
               b2.AddAttribute(130, "placeholder", T["Codigo.Formato"].Value);
               b2.AddAttribute(131, "maxlength", "30");
               b2.AddAttribute(132, "autocomplete", "off");
               // These lines are a hand-written two-way binding. The value is formatted from
               // _codigo, the change event writes the new text back into _codigo, and
               // SetUpdatesAttributeName tells the renderer that this event updates "value" so
               // both stay in step.
               b2.AddAttribute(133, "value", BindConverter.FormatValue(_codigo));
               b2.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, valor => _codigo = valor, _codigo));
               b2.SetUpdatesAttributeName("value");
               b2.CloseElement();
            }));
            b.CloseComponent();
            b.AddMarkupContent(135, "\n");
            b.OpenComponent<Boton>(136);
            b.AddComponentParameter(137, "TipoHtml", "submit");
            b.AddComponentParameter(138, "Icono", "circle-check");
            // The submit button stays disabled while ActivarAsync awaits the service, so a second
            // submit cannot start a parallel activation.
            b.AddComponentParameter(139, "Deshabilitado", _ocupado);
            b.AddAttribute(140, "ChildContent", (RenderFragment)(b2 => b2.AddContent(141, T["Licencia.Codigo.Activar"].Value)));
            b.CloseComponent();
            b.CloseElement();
         }
         b.CloseElement();
         b.AddMarkupContent(142, "\n\n");

         // Datos de la licencia
         b.OpenComponent<Tarjeta>(143);
         b.AddComponentParameter(144, "Titulo", T["Licencia.Datos.Titulo"].Value);
         b.AddComponentParameter(145, "Icono", "info");
         b.AddAttribute(146, "ChildContent", (RenderFragment)(b2 =>
         {
            b2.OpenElement(147, "dl");
            b2.AddAttribute(148, "class", "esc-datos");
            b2.OpenElement(149, "dt");
            b2.AddContent(150, T["Licencia.Datos.Cuenta"].Value);
            b2.CloseElement();
            b2.OpenElement(151, "dd");
            b2.AddContent(152, Licencia.Email);
            b2.CloseElement();
            b2.AddMarkupContent(153, "\n");
            b2.OpenElement(154, "dt");
            b2.AddContent(155, T["Licencia.Datos.Codigo"].Value);
            b2.CloseElement();
            b2.AddMarkupContent(156, "\n");
            b2.OpenElement(157, "dd");
            b2.AddAttribute(158, "class", "esc-codigo-linea");
            // The stored code is empty when LeerAsync found no registration, and a dash is shown
            // in its place.
            if (_codigoGuardado.Length == 0)
            {
               b2.AddMarkupContent(159, "<span class=\"sz-nota\">—</span>");
            }
            else
            {
               b2.OpenElement(160, "code");
               // Unless revealed, the code passes through Oculto. A 14-character code shows its
               // first four and last four characters with six bullets between them.
               b2.AddContent(161, _verCodigo ? _codigoGuardado : Oculto(_codigoGuardado));
               b2.CloseElement();
               b2.AddMarkupContent(162, "\n");
               b2.OpenComponent<Boton>(163);
               b2.AddComponentParameter(164, "Variante", VarianteBoton.Fantasma);
               b2.AddComponentParameter(165, "Pequeno", true);
               b2.AddComponentParameter(166, "Icono", "eye");
               b2.AddComponentParameter(167, "SoloIcono", true);
               b2.AddComponentParameter(168, "EtiquetaAccesible", (_verCodigo ? T["Licencia.Codigo.Ocultar"] : T["Licencia.Codigo.Ver"]).Value);
               b2.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _verCodigo = !_verCodigo));
               b2.CloseComponent();
               b2.AddMarkupContent(170, "\n");
               b2.OpenComponent<Boton>(171);
               b2.AddComponentParameter(172, "Variante", VarianteBoton.Fantasma);
               b2.AddComponentParameter(173, "Pequeno", true);
               b2.AddComponentParameter(174, "Icono", "copy");
               b2.AddComponentParameter(175, "SoloIcono", true);
               b2.AddComponentParameter(176, "EtiquetaAccesible", C["Accion.Copiar"].Value);
               b2.AddComponentParameter(177, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopiarCodigoAsync));
               b2.CloseComponent();
            }
            b2.CloseElement();
            b2.AddMarkupContent(178, "\n");
            b2.OpenElement(179, "dt");
            b2.AddContent(180, T["Licencia.Datos.Alta"].Value);
            b2.CloseElement();
            b2.OpenElement(181, "dd");
            // _alta is stored in UTC and converted to local time only for display, in the current
            // culture's long date pattern.
            b2.AddContent(182, _alta?.ToLocalTime().ToString("D", CultureInfo.CurrentCulture) ?? "—");
            b2.CloseElement();
            // The next charge date is shown only for Pro licenses whose last known status carries
            // one. Otherwise the row is left out entirely.
            if (Licencia.EsPro && Licencia.UltimoEstado?.ProximoCobro is DateTime cobro)
            {
               b2.OpenElement(183, "dt");
               b2.AddContent(184, T["Licencia.Datos.ProximoCobro"].Value);
               b2.CloseElement();
               b2.OpenElement(185, "dd");
               b2.AddContent(186, cobro.ToLocalTime().ToString("D", CultureInfo.CurrentCulture));
               b2.CloseElement();
            }
            b2.OpenElement(187, "dt");
            b2.AddContent(188, T["Licencia.Datos.Pc"].Value);
            b2.CloseElement();
            b2.OpenElement(189, "dd");
            // The Windows description fills the "this PC" text. When the desktop service reports
            // none, the plain word "Windows" is used.
            b2.AddContent(190, T["Licencia.Datos.EstePc", Escritorio.Windows ?? "Windows"].Value);
            b2.CloseElement();
            b2.AddMarkupContent(191, "\n");
            b2.OpenElement(192, "dt");
            b2.AddContent(193, T["Licencia.Datos.Comprobada"].Value);
            b2.CloseElement();
            b2.AddMarkupContent(194, "\n");
            b2.OpenElement(195, "dd");
            // The last check time is shown as a local short date and time, or a dash when there
            // has been no check.
            b2.AddContent(196, Licencia.UltimaComprobacion?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—");
            b2.CloseElement();
            b2.CloseElement();
         }));
         b.CloseComponent();
         b.CloseElement();

         // Acumulado
         b.OpenElement(197, "h2");
         b.AddAttribute(198, "class", "esc-titulo-seccion");
         b.AddContent(199, T["Licencia.Acumulado.Titulo"].Value);
         b.CloseElement();
         b.AddMarkupContent(200, "\n");
         b.OpenElement(201, "div");
         b.AddAttribute(202, "class", "sz-marcadores sz-secuencia esc-cinco-cifras");
         b.OpenComponent<Marcador>(203);
         b.AddComponentParameter(204, "Etiqueta", T["Licencia.Acumulado.Enviados"].Value);
         // Every figure below comes from _total, loaded by LeerAsync with an empty filter, so it
         // covers all sends rather than one campaign.
         b.AddComponentParameter(205, "Valor", Numero(_total.Enviados));
         b.AddComponentParameter(206, "Icono", "send");
         b.CloseComponent();
         b.AddMarkupContent(207, "\n");
         b.OpenComponent<Marcador>(208);
         b.AddComponentParameter(209, "Etiqueta", T["Licencia.Acumulado.Apertura"].Value);
         b.AddComponentParameter(210, "Valor", Tasa(_total.TasaApertura));
         // The hint shows the plain ratio of opened to sent, next to the TasaApertura figure
         // computed by Metricas. For 200 opened out of 1,000 sent, 0.2 goes to Tasa. With nothing
         // sent the ratio is null and Tasa shows a dash.
         double? conProxies = _total.Enviados != 0 ? (double)_total.Abiertos / _total.Enviados : null;
         b.AddComponentParameter(211, "Pista", T["Licencia.Acumulado.ConProxies", Tasa(conProxies)].Value);
         b.AddComponentParameter(212, "Icono", "eye");
         b.CloseComponent();
         b.AddMarkupContent(213, "\n");
         b.OpenComponent<Marcador>(214);
         b.AddComponentParameter(215, "Etiqueta", T["Licencia.Acumulado.Clics"].Value);
         b.AddComponentParameter(216, "Valor", Numero(_total.ConClic));
         b.AddComponentParameter(217, "Icono", "mouse-pointer-click");
         b.AddComponentParameter(218, "Tono", TonoMarcador.Destacado);
         b.CloseComponent();
         b.AddMarkupContent(219, "\n");
         b.OpenComponent<Marcador>(220);
         b.AddComponentParameter(221, "Etiqueta", T["Licencia.Acumulado.Bajas"].Value);
         b.AddComponentParameter(222, "Valor", Numero(_total.Bajas));
         b.AddComponentParameter(223, "Icono", "user-minus");
         b.CloseComponent();
         b.AddMarkupContent(224, "\n");
         b.OpenComponent<Marcador>(225);
         b.AddComponentParameter(226, "Etiqueta", T["Licencia.Acumulado.Contactos"].Value);
         b.AddComponentParameter(227, "Valor", Numero(_contactos));
         b.AddComponentParameter(228, "Icono", "users");
         b.CloseComponent();
         b.CloseElement();

         // Comparacion gratis / Pro
         if (!Licencia.EsPro)
         {
            b.OpenComponent<Tarjeta>(229);
            b.AddComponentParameter(230, "Titulo", T["Licencia.Comparar.Titulo"].Value);
            b.AddComponentParameter(231, "Icono", "sparkles");
            b.AddAttribute(232, "ChildContent", (RenderFragment)(b2 =>
            {
               b2.OpenElement(233, "div");
               b2.AddAttribute(234, "class", "sz-tabla-caja");
               b2.OpenElement(235, "table");
               b2.AddAttribute(236, "class", "sz-tabla esc-comparar");
               b2.OpenElement(237, "thead");
               b2.OpenElement(238, "tr");
               b2.OpenElement(239, "th");
               b2.OpenElement(240, "span");
               b2.AddAttribute(241, "class", "sz-oculto-visual");
               b2.AddContent(242, T["Licencia.Comparar.Que"].Value);
               b2.CloseElement();
               b2.CloseElement();
               b2.OpenElement(243, "th");
               b2.AddContent(244, T["Licencia.Gratis"].Value);
               b2.CloseElement();
               // The Pro column header is fixed markup and is not localized.
               b2.AddMarkupContent(245, "<th>PRO</th>");
               b2.CloseElement();
               b2.CloseElement();
               b2.AddMarkupContent(246, "\n");
               b2.OpenElement(247, "tbody");

               b2.OpenElement(248, "tr");
               b2.OpenElement(249, "td");
               b2.AddContent(250, T["Licencia.Comparar.Buzones"].Value);
               b2.CloseElement();
               b2.OpenElement(251, "td");
               b2.AddAttribute(252, "class", "num");
               b2.AddContent(253, (object)LimitesPlan.Gratis.Buzones);
               b2.CloseElement();
               b2.OpenElement(254, "td");
               b2.AddAttribute(255, "class", "num");
               b2.AddContent(256, T["Licencia.Comparar.SinLimite"].Value);
               b2.CloseElement();
               b2.CloseElement();
               b2.AddMarkupContent(257, "\n");

               b2.OpenElement(258, "tr");
               b2.OpenElement(259, "td");
               b2.AddContent(260, T["Licencia.Comparar.Contactos"].Value);
               b2.CloseElement();
               b2.OpenElement(261, "td");
               b2.AddAttribute(262, "class", "num");
               // A null contacts limit is read as zero by GetValueOrDefault and shown as "0".
               b2.AddContent(263, Numero(LimitesPlan.Gratis.Contactos.GetValueOrDefault()));
               b2.CloseElement();
               b2.OpenElement(264, "td");
               b2.AddAttribute(265, "class", "num");
               b2.AddContent(266, T["Licencia.Comparar.SinLimite"].Value);
               b2.CloseElement();
               b2.CloseElement();
               b2.AddMarkupContent(267, "\n");

               b2.OpenElement(268, "tr");
               b2.OpenElement(269, "td");
               b2.AddContent(270, T["Licencia.Comparar.Campanas"].Value);
               b2.CloseElement();
               b2.OpenElement(271, "td");
               b2.AddAttribute(272, "class", "num");
               b2.AddContent(273, (object)LimitesPlan.Gratis.CampanasActivas);
               b2.CloseElement();
               b2.OpenElement(274, "td");
               b2.AddAttribute(275, "class", "num");
               b2.AddContent(276, T["Licencia.Comparar.SinLimite"].Value);
               b2.CloseElement();
               b2.CloseElement();
               b2.AddMarkupContent(277, "\n");

               b2.OpenElement(278, "tr");
               b2.OpenElement(279, "td");
               b2.AddContent(280, T["Licencia.Comparar.Correos"].Value);
               b2.CloseElement();
               b2.OpenElement(281, "td");
               b2.AddAttribute(282, "class", "num");
               b2.AddContent(283, (object)LimitesPlan.Gratis.CorreosPorSecuencia);
               b2.CloseElement();
               b2.OpenElement(284, "td");
               b2.AddAttribute(285, "class", "num");
               b2.AddContent(286, T["Licencia.Comparar.SinLimite"].Value);
               b2.CloseElement();
               b2.CloseElement();

               // Each Pro-only feature gets a row with a dash in the free column and a check icon
               // in the Pro column. Visually hidden text carries "included" for screen readers,
               // since the icon alone says nothing to them.
               foreach (string funcion in FuncionesPro)
               {
                  b2.OpenElement(287, "tr");
                  b2.OpenElement(288, "td");
                  b2.AddContent(289, T["Licencia.Comparar." + funcion].Value);
                  b2.CloseElement();
                  b2.AddMarkupContent(290, "<td class=\"num\">—</td>");
                  b2.OpenElement(291, "td");
                  b2.AddAttribute(292, "class", "num");
                  b2.OpenComponent<Icono>(293);
                  b2.AddComponentParameter(294, "Nombre", "circle-check");
                  b2.AddComponentParameter(295, "Clase", "esc-si");
                  b2.CloseComponent();
                  b2.OpenElement(296, "span");
                  b2.AddAttribute(297, "class", "sz-oculto-visual");
                  b2.AddContent(298, T["Licencia.Comparar.Incluido"].Value);
                  b2.CloseElement();
                  b2.CloseElement();
                  b2.CloseElement();
               }

               b2.OpenElement(299, "tr");
               b2.OpenElement(300, "td");
               b2.AddContent(301, T["Licencia.Comparar.Pie"].Value);
               b2.CloseElement();
               b2.OpenElement(302, "td");
               b2.AddAttribute(303, "class", "num");
               b2.AddContent(304, T["Licencia.Comparar.Si"].Value);
               b2.CloseElement();
               b2.OpenElement(305, "td");
               b2.AddAttribute(306, "class", "num");
               b2.AddContent(307, T["Licencia.Comparar.Opcional"].Value);
               b2.CloseElement();
               b2.CloseElement();

               b2.CloseElement();
               b2.CloseElement();
               b2.CloseElement();
               b2.AddMarkupContent(308, "\n");
               b2.OpenElement(309, "p");
               b2.AddAttribute(310, "class", "sz-nota");
               b2.AddContent(311, T["Licencia.Comparar.Freno"].Value);
               b2.CloseElement();
            }));
            b.CloseComponent();
         }
      }
      b.CloseElement();
      b.AddMarkupContent(312, "\n\n");

      // Dialogos
      b.OpenComponent<DialogoConfirmacion>(313);
      b.AddComponentParameter(314, "Visible", _liberar);
      b.AddComponentParameter(315, "Titulo", T["Licencia.Traspasar.Titulo"].Value);
      b.AddComponentParameter(316, "TextoConfirmar", T["Licencia.Traspasar.Confirmar"].Value);
      b.AddComponentParameter(317, "OnConfirmar", EventCallback.Factory.Create(this, LiberarAsync));
      b.AddComponentParameter(318, "OnCancelar", EventCallback.Factory.Create(this, () => _liberar = false));
      b.AddAttribute(319, "ChildContent", (RenderFragment)(b2 =>
      {
         b2.OpenElement(320, "p");
         b2.AddContent(321, T["Licencia.Traspasar.Texto"].Value);
         b2.CloseElement();
      }));
      b.AddAttribute(322, "NoPasa", (RenderFragment)(b2 => b2.AddContent(323, T["Licencia.Traspasar.NoPasa"].Value)));
      b.CloseComponent();
      b.AddMarkupContent(324, "\n\n");

      // This dialog is opened by ActivarAsync when the service answers "licencia-en-otro-pc".
      // Confirming repeats the activation with traspasar set to true.
      b.OpenComponent<DialogoConfirmacion>(325);
      b.AddComponentParameter(326, "Visible", _traspasar);
      b.AddComponentParameter(327, "Titulo", T["Licencia.TraerConCodigo.Titulo"].Value);
      b.AddComponentParameter(328, "TextoConfirmar", T["Licencia.TraerConCodigo.Confirmar"].Value);
      b.AddComponentParameter(329, "OnConfirmar", EventCallback.Factory.Create(this, () => ActivarAsync(traspasar: true)));
      b.AddComponentParameter(330, "OnCancelar", EventCallback.Factory.Create(this, () => _traspasar = false));
      b.AddAttribute(331, "ChildContent", (RenderFragment)(b2 =>
      {
         b2.OpenElement(332, "p");
         b2.AddContent(333, T["Licencia.TraerConCodigo.Texto"].Value);
         b2.CloseElement();
      }));
      b.AddAttribute(334, "NoPasa", (RenderFragment)(b2 => b2.AddContent(335, T["Licencia.TraerConCodigo.NoPasa"].Value)));
      b.CloseComponent();
      b.AddMarkupContent(336, "\n\n");

      // This dialog is opened from the "in use on another PC" notice. Confirming calls MoverAsync.
      b.OpenComponent<DialogoConfirmacion>(337);
      b.AddComponentParameter(338, "Visible", _mover);
      b.AddComponentParameter(339, "Titulo", T["Licencia.EnOtroPc.Traer"].Value);
      b.AddComponentParameter(340, "TextoConfirmar", T["Licencia.EnOtroPc.Confirmar"].Value);
      b.AddComponentParameter(341, "OnConfirmar", EventCallback.Factory.Create(this, MoverAsync));
      b.AddComponentParameter(342, "OnCancelar", EventCallback.Factory.Create(this, () => _mover = false));
      b.AddAttribute(343, "ChildContent", (RenderFragment)(b2 =>
      {
         b2.OpenElement(344, "p");
         b2.AddContent(345, T["Licencia.EnOtroPc.Explicacion"].Value);
         b2.CloseElement();
      }));
      b.AddAttribute(346, "NoPasa", (RenderFragment)(b2 => b2.AddContent(347, T["Licencia.EnOtroPc.NoPasa"].Value)));
      b.CloseComponent();
   }

   /// <summary>
   /// The page subscribes before loading, so a license change raised while LeerAsync runs still
   /// repaints the page. Dispose removes the same handler.
   /// </summary>
   protected override async Task OnInitializedAsync()
   {
      Licencia.Cambio += Repintar;
      await LeerAsync();
   }

   /// <summary>
   /// Reloads every figure the page shows from a fresh database context. It is called at start and
   /// after registering, activating or moving the license, so the page reflects the new state.
   /// </summary>
   private async Task LeerAsync()
   {
      await using ContextoLocal bd = await Fabrica.CreateDbContextAsync();
      ConsultasResultados consultas = new(bd, Reloj, Plan);
      // A default FiltroResultados is passed, so the totals span all sends. ConsultasResultados
      // also receives the clock and the current plan.
      _total = await consultas.TotalAsync(new FiltroResultados());

      _contactos = await bd.Contactos.CountAsync();
      string? fecha = await new Ajustes(bd).TextoAsync("Instalacion.Fecha");
      // The stored install date is parsed with the invariant culture and normalized to UTC. A
      // missing or unparseable value makes TryParse fail, and the page then shows a dash.
      _alta = DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime alta) ? alta : null;

      // The stored code is read only for a registered install. Otherwise the field is set to
      // empty, which the data card treats as "no code".
      _codigoGuardado = Licencia.Registrada ? await Licencia.CodigoAsync() : "";
   }

   /// <summary>
   /// Masks all but the first four and last four characters with bullets. Codes of eight characters
   /// or fewer are returned unmasked, because nothing would remain between the two ends.
   /// </summary>
   private static string Oculto(string codigo) =>
      codigo.Length is <= 8 ? codigo
         : codigo[..4] + new string('•', codigo.Length - 8) + codigo[^4..];

   /// <summary>
   /// A null rate becomes a dash. Any other value is formatted by Formato.Porcentaje with one
   /// decimal in the current culture.
   /// </summary>
   private static string Tasa(double? t) => t is double v ? Formato.Porcentaje(v, CultureInfo.CurrentCulture, 1) : "—";

   /// <summary>
   /// Data is reloaded before the notice so the stored code and dates are in place when Blazor
   /// re-renders after this callback.
   /// </summary>
   private async Task AlRegistrarseAsync()
   {
      await LeerAsync();
      Notificaciones.Mostrar(T["Licencia.Registrada"], Tono.Bien);
   }

   private async Task CopiarCodigoAsync()
   {
      // A JSException from the copy script is caught here, and the "copied" notice on the next
      // line runs after the call in either case.
      try { await JS.InvokeAsync<bool>("galritor.copiar", _codigoGuardado); }
      catch (JSException) { }
      Notificaciones.Mostrar(C["Accion.Copiado"], Tono.Bien);
   }

   private void AbrirMiCuenta()
   {
      Escritorio.AbrirEnlace(Opciones.MiCuenta(Preferencias.Idioma));
   }

   /// <summary>
   /// Holds the token source for the current payment wait. PasarAPro cancels any earlier one before
   /// replacing it, and DejarDeEsperar and Dispose cancel it too.
   /// </summary>
   private System.Threading.CancellationTokenSource? _espera;

   /// <summary>
   /// Abre la pagina de pago del plan Pro en el navegador y comprueba cada diez
   /// segundos, durante media hora como mucho, si la licencia ya es Pro.
   /// </summary>
   private void PasarAPro()
   {
      // The purchase link carries the language and this install's identifier.
      Escritorio.AbrirEnlace(Opciones.Comprar(Preferencias.Idioma, Licencia.Instalacion));
      _esperandoPago = true;
      _espera?.Cancel();
      // The token source cancels itself after thirty minutes, which ends the polling loop. At one
      // check every ten seconds, that allows at most 180 checks.
      _espera = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(30));
      // The loop runs in the background without being awaited, so the click returns at once and
      // the waiting notice renders right away.
      _ = EsperarPagoAsync(_espera.Token);
   }

   /// <summary>
   /// Runs outside any UI event and finishes with one UI update, however the loop ended.
   /// </summary>
   private async Task EsperarPagoAsync(System.Threading.CancellationToken ct)
   {
      try
      {
         using PeriodicTimer temporizador = new(TimeSpan.FromSeconds(10), Reloj);
         // EsPro is tested before every wait, so the loop stops as soon as a check or another
         // source makes the license Pro. Cancelling the token makes WaitForNextTickAsync throw
         // OperationCanceledException, which the catch below absorbs.
         while (!Licencia.EsPro && await temporizador.WaitForNextTickAsync(ct))
            await Licencia.ComprobarAsync(ct);
      }
      catch (OperationCanceledException) { }
      // After the awaits this code may not be on the renderer's context, so the state change is
      // marshalled through InvokeAsync. An explicit StateHasChanged is needed because no event
      // handler triggers a re-render here.
      await InvokeAsync(() =>
      {
         _esperandoPago = false;
         if (Licencia.EsPro)
            Notificaciones.Mostrar(T["Licencia.YaEsPro"], Tono.Bien);
         StateHasChanged();
      });
   }

   /// <summary>
   /// This flag is true from PasarAPro until the loop ends or the user cancels, and it shows the
   /// "waiting for payment" notice.
   /// </summary>
   private bool _esperandoPago;

   /// <summary>
   /// The flag is cleared at once so the notice disappears on the re-render after the click. The
   /// cancelled loop then ends and clears it again.
   /// </summary>
   private void DejarDeEsperar()
   {
      _espera?.Cancel();
      _esperandoPago = false;
   }

   /// <summary>
   /// Comprueba la licencia en el momento, sin esperar al siguiente tic; si ya es
   /// Pro, deja de esperar el pago.
   /// </summary>
   private async Task ComprobarAsync()
   {
      // If the license is still not Pro, the background loop keeps polling on its own schedule.
      await Licencia.ComprobarAsync();
      if (Licencia.EsPro) DejarDeEsperar();
   }

   /// <summary>
   /// This parameterless overload serves the form's submit handler. The transfer dialog calls the
   /// other overload directly.
   /// </summary>
   private async Task ActivarAsync() => await ActivarAsync(traspasar: false);

   private async Task ActivarAsync(bool traspasar)
   {
      // Closing the transfer dialog and clearing the old error first means a confirmed transfer or
      // a new attempt starts from a clean state.
      _traspasar = false;
      _errorCodigo = null;
      // A code that Normalizar rejects is reported without calling the service. The text passed on
      // to the service is _codigo as typed.
      if (CodigoLicencia.Normalizar(_codigo) is null)
      {
         _errorCodigo = T["Registro.Error.Codigo"];
         return;
      }
      _ocupado = true;
      try
      {
         await Licencia.ActivarAsync(_codigo, traspasar);
         _conCodigo = false;
         _codigo = "";
         await LeerAsync();
         // The message depends on the state after activation: "already Pro" when the license is
         // now Pro, otherwise a plain activation notice.
         Notificaciones.Mostrar(Licencia.EsPro ? T["Licencia.YaEsPro"] : T["Licencia.Activada"], Tono.Bien);
      }
      catch (ErrorApiException erro) when (erro.Codigo == "licencia-en-otro-pc")
      {
         _traspasar = true;
      }
      catch (Exception e) when (Galritor.Programa.Servicios.ErroresApi.EsDeLaApi(e))
      {
         // Only errors that ErroresApi identifies as coming from the API are shown under the
         // field. Any other exception is not caught here.
         _errorCodigo = Galritor.Programa.Servicios.ErroresApi.Texto(T, e);
      }
      finally { _ocupado = false; }
   }

   private async Task LiberarAsync()
   {
      // The dialog is closed before the call, so it stays closed whether the release succeeds or
      // fails.
      _liberar = false;
      try
      {
         await Licencia.LiberarAsync();
         Notificaciones.Mostrar(T["Licencia.Liberada"], Tono.Bien);
      }
      catch (Exception e) when (Galritor.Programa.Servicios.ErroresApi.EsDeLaApi(e))
      {
         // An API failure is shown as a danger notice rather than in a field, since this action
         // has no form.
         Notificaciones.Mostrar(Galritor.Programa.Servicios.ErroresApi.Texto(T, e), Tono.Peligro);
      }
   }

   private bool _mover;

   /// <summary>
   /// Trae a este PC la licencia que esta en uso en otro.
   /// </summary>
   private async Task MoverAsync()
   {
      // The dialog flag is cleared first, so the dialog is hidden on the next render whatever the
      // outcome.
      _mover = false;
      try
      {
         await Licencia.MoverAEstePcAsync();
         // The data is reloaded after the move so the card shows this PC's figures.
         await LeerAsync();
         Notificaciones.Mostrar(T["Licencia.EnOtroPc.Hecho"], Tono.Bien);
      }
      catch (Exception e) when (Galritor.Programa.Servicios.ErroresApi.EsDeLaApi(e))
      {
         Notificaciones.Mostrar(Galritor.Programa.Servicios.ErroresApi.Texto(T, e), Tono.Peligro);
      }
   }

   /// <summary>
   /// Handler for the service's Cambio event, which may be raised outside the renderer's context.
   /// InvokeAsync marshals the re-render, and the returned task is discarded.
   /// </summary>
   private void Repintar() => _ = InvokeAsync(StateHasChanged);

   /// <summary>
   /// The handler is unhooked so the service no longer calls into this page. The wait token is
   /// cancelled so any running payment loop stops, and then it is disposed.
   /// </summary>
   public void Dispose()
   {
      Licencia.Cambio -= Repintar;
      _espera?.Cancel();
      _espera?.Dispose();
   }
}
