/*
 * Blazor component that draws up to two cards from a connection test: one for the outgoing check
 * when Smtp is set, one for the inbox when Imap is set. Each card shows a checklist on success and
 * a warning on failure, with texts taken from localized keys built from the failure value and
 * filled with Servidor and Puerto.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Core.Buzones;
using Galritor.Core.Envios;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Buzones;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Buzones;

/// <summary>
/// Las tarjetas de lo que cuenta una prueba de conexión: el resultado del envío de comprobación y el
/// del buzón; cada una solo se pinta si llegó.
/// </summary>
public class ResultadoPrueba : ComponentBase
{
    [Parameter] public PruebaConexion? Smtp { get; set; }
    /// <summary>
    /// Read only on the outgoing failure path, to add a Microsoft 365 hint to authentication
    /// failures.
    /// </summary>
    [Parameter] public AutenticacionBuzon Autenticacion { get; set; }
    [Parameter] public PruebaImap? Imap { get; set; }
    /// <summary>
    /// Servidor and Puerto fill only the outgoing templates; the inbox card passes its own values.
    /// </summary>
    [Parameter] public int Puerto { get; set; }
    [Parameter] public string Servidor { get; set; } = "";

    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Smtp is not null)
        {
            __builder.OpenComponent<Tarjeta>(0);
            __builder.AddComponentParameter(1, "Titulo", T["Buzon.Prueba.Salida"].Value);
            __builder.AddComponentParameter(2, "Icono", "send");
            __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
            {
                // On success the card lists three items and returns before the failure markup;
                // connection and sign-in always show a check, and only the encryption item varies.
                if (Smtp.Correcta)
                {
                    __builder2.OpenElement(4, "ul");
                    __builder2.AddAttribute(5, "class", "esc-lista-comprobada");

                    __builder2.OpenElement(6, "li");
                    __builder2.OpenComponent<Icono>(7);
                    __builder2.AddComponentParameter(8, "Nombre", "circle-check");
                    __builder2.AddComponentParameter(9, "Clase", "esc-si");
                    __builder2.CloseComponent();
                    __builder2.AddContent(10, T["Buzon.Prueba.Conecta", Servidor, Puerto]);
                    __builder2.CloseElement();

                    __builder2.AddMarkupContent(11, "\r\n                ");
                    __builder2.OpenElement(12, "li");
                    // A connection that worked without encryption still counts as correct but gets
                    // a warning icon and text instead of a check.
                    if (Smtp.Cifrada)
                    {
                        __builder2.OpenComponent<Icono>(13);
                        __builder2.AddComponentParameter(14, "Nombre", "circle-check");
                        __builder2.AddComponentParameter(15, "Clase", "esc-si");
                        __builder2.CloseComponent();
                        __builder2.AddContent(16, T["Buzon.Prueba.Cifrada"]);
                    }
                    else
                    {
                        __builder2.OpenComponent<Icono>(17);
                        __builder2.AddComponentParameter(18, "Nombre", "triangle-alert");
                        __builder2.AddComponentParameter(19, "Clase", "esc-cuidado");
                        __builder2.CloseComponent();
                        __builder2.AddContent(20, T["Buzon.Prueba.SinCifrar"]);
                    }
                    __builder2.CloseElement();

                    __builder2.AddMarkupContent(21, "\r\n                ");
                    __builder2.OpenElement(22, "li");
                    __builder2.OpenComponent<Icono>(23);
                    __builder2.AddComponentParameter(24, "Nombre", "circle-check");
                    __builder2.AddComponentParameter(25, "Clase", "esc-si");
                    __builder2.CloseComponent();
                    __builder2.AddContent(26, T["Buzon.Prueba.Autentica"]);
                    __builder2.CloseElement();

                    __builder2.CloseElement();
                    return;
                }

                __builder2.OpenComponent<Aviso>(27);
                __builder2.AddComponentParameter(28, "Tono", Tono.Peligro);
                // Both keys come from the Fallo value, e.g. FalloConexion.Autenticacion gives
                // "Buzon.Fallo.Autenticacion.Titulo" for the title and "Buzon.Fallo.Autenticacion"
                // for the body, the latter formatted with Servidor and Puerto.
                __builder2.AddComponentParameter(29, "Titulo", T["Buzon.Fallo." + Smtp.Fallo + ".Titulo"].Value);
                __builder2.AddAttribute(30, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenElement(31, "p");
                    __builder3.AddContent(32, T["Buzon.Fallo." + Smtp.Fallo, Servidor, Puerto]);
                    __builder3.CloseElement();

                    // The extra paragraph needs both conditions: an authentication failure alone,
                    // or Microsoft 365 with another failure, shows only the general text.
                    if (Smtp.Fallo == FalloConexion.Autenticacion && Autenticacion == AutenticacionBuzon.Microsoft365)
                    {
                        __builder3.OpenElement(33, "p");
                        __builder3.AddContent(34, T["Buzon.Fallo.Autenticacion.Microsoft"]);
                        __builder3.CloseElement();
                    }

                    // The raw error detail is added only when the test produced one.
                    if (Smtp.Error is not null)
                    {
                        __builder3.OpenElement(35, "p");
                        __builder3.AddAttribute(36, "class", "sz-nota");
                        __builder3.AddContent(37, T["Buzon.Fallo.Detalle", Smtp.Error]);
                        __builder3.CloseElement();
                    }
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        // Independent of the first card: either, both or neither may render, and a null Imap just
        // leaves the inbox card out.
        if (Imap is not null)
        {
            __builder.OpenComponent<Tarjeta>(38);
            __builder.AddComponentParameter(39, "Titulo", T["Buzon.Prueba.Imap"].Value);
            __builder.AddComponentParameter(40, "Icono", "inbox");
            __builder.AddAttribute(41, "ChildContent", (RenderFragment)((__builder2) =>
            {
                if (Imap.Correcta)
                {
                    __builder2.OpenElement(42, "ul");
                    __builder2.AddAttribute(43, "class", "esc-lista-comprobada");
                    __builder2.OpenElement(44, "li");
                    __builder2.OpenComponent<Icono>(45);
                    __builder2.AddComponentParameter(46, "Nombre", "circle-check");
                    __builder2.AddComponentParameter(47, "Clase", "esc-si");
                    __builder2.CloseComponent();
                    // The single success line gets its wording from Plurales.Plural, given the
                    // message count Imap.Mensajes.
                    __builder2.AddContent(48, Plurales.Plural(T, "Buzon.Prueba.ImapBien", Imap.Mensajes));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    return;
                }

                __builder2.OpenComponent<Aviso>(49);
                // An inbox failure uses the milder Cuidado tone, against Peligro for an outgoing
                // failure.
                __builder2.AddComponentParameter(50, "Tono", Tono.Cuidado);
                __builder2.AddComponentParameter(51, "Titulo", T["Buzon.Prueba.ImapMal"].Value);
                __builder2.AddAttribute(52, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenElement(53, "p");
                    // Reuses the same "Buzon.Fallo.*" templates as the outgoing card, passing
                    // "IMAP" and an empty string where those take the server and the port.
                    __builder3.AddContent(54, T["Buzon.Fallo." + Imap.Fallo, "IMAP", ""]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(55, "\r\n                ");
                    __builder3.OpenElement(56, "p");
                    __builder3.AddAttribute(57, "class", "sz-nota");
                    __builder3.AddContent(58, T["Buzon.Prueba.ImapSeGuarda"]);
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
