/*
 * Sends a test message from one sender mailbox to an address the user types, from a dialog. On
 * opening, the address is prefilled from the stored "EmailPruebas" setting. On send, the address
 * is checked, saved trimmed, and passed with a short localized message to the send engine. Success
 * notifies and closes the dialog; failure keeps it open with an error.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.UI.Componentes;
using Galritor.Core;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;

namespace Galritor.Programa.Componentes.Buzones;

// Envía una versión de prueba al destino indicado a través del buzón elegido. El destino se recuerda bajo "EmailPruebas"
public partial class DialogoPruebaBuzon
{
  [Parameter] public bool                  Visible                      { get; set; }
  [Parameter] public Remitente?            Remitente                    { get; set; }
  [Parameter] public EventCallback         OnCerrar                     { get; set; }

  [Inject] private IStringLocalizer<TextosPrograma>     T             { get; set; } = null!;
  [Inject] private ServicioNotificaciones               Notificaciones { get; set; } = null!;
  [Inject] private Preferencias                         Preferencias  { get; set; } = null!;
  [Inject] private IDbContextFactory<ContextoLocal>     Fabrica       { get; set; } = null!;
  [Inject] private MotorEnvio                           Motor         { get; set; } = null!;

  private string  _destino  = "";
  private string? _error;
  private bool    _enviando;

  protected override async Task OnParametersSetAsync()
  {
    // Loads only while visible and nothing is typed yet, so re-renders don't overwrite input; an
    // empty stored value means it loads again on the next update.
    if (!Visible || _destino.Length > 0)
      return;
    await using ContextoLocal bd = await Fabrica.CreateDbContextAsync();
    _destino = await new Galritor.Core.Ajustes(bd).TextoAsync("EmailPruebas");
  }

  private async Task EnviarAsync()
  {
    // The _enviando flag blocks a second send while one is running; the finally below clears it
    // even if saving or sending throws.
    if (Remitente is null || _enviando)
      return;
    _error = ValidadorEmail.EsValida(_destino) ? null : T["Ajustes.Error.Email"].Value;
    if (_error is not null)
      return;
    _enviando = true;
    try
    {
      await using (ContextoLocal bd = await Fabrica.CreateDbContextAsync())
        await new Galritor.Core.Ajustes(bd).GuardarAsync("EmailPruebas", _destino.Trim());
      VersionMensaje version = new()
      {
        Idioma = Preferencias.Idioma,
        Asunto = T["Buzon.PruebaCorreo.Asunto", Remitente.NombreDe].Value,
        CuerpoHtml = "<p>" + WebUtility.HtmlEncode(T["Buzon.PruebaCorreo.Cuerpo", Remitente.EmailDe].Value) + "</p>",
      };
      (bool enviada, string? mensaje, _) = await Motor.EnviarPruebaAsync(version, T["Buzon.PruebaCorreo.Campana"].Value,
                                                                         Remitente, _destino.Trim());
      if (enviada)
      {
        Notificaciones.Mostrar(T["Buzon.PruebaCorreo.Enviada", _destino.Trim()]);
        await OnCerrar.InvokeAsync();
      }
      else
        _error = T["Buzon.PruebaCorreo.NoSalio", mensaje ?? ""].Value;
    }
    finally { _enviando = false; }
  }
}
