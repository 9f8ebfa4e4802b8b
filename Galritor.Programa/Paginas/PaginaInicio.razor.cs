using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Galritor.Core.Envios;
using Galritor.Core.Seguridad;
using Galritor.Programa;
using Galritor.Programa.Marco;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;
using System.Globalization;
using static Galritor.Textos.Plurales;

namespace Galritor.Programa.Paginas;

public partial class PaginaInicio : IDisposable
{
   // ─── Estado ────────────────────────────────────────────────────────────

   /// <summary>Líneas de actividad que se muestran como mucho.</summary>
   private const int MaximoActividad = 60;

   [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
   [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
   [Inject] private Preferencias Preferencias { get; set; } = null!;
   [Inject] private OpcionesPrograma Opciones { get; set; } = null!;
   [Inject] private IPlanActual Plan { get; set; } = null!;
   [Inject] private TimeProvider Reloj { get; set; } = null!;
   [Inject] private IJSRuntime JS { get; set; } = null!;
   [Inject] private IEscritorio Escritorio { get; set; } = null!;
   [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
   [Inject] private ServicioEnvio Envio { get; set; } = null!;
   [Inject] private ServicioInicio Inicio { get; set; } = null!;

   private ResumenInicio? _resumen;
   private List<PuntoRevision> _faltan = [];
   private bool _ocupado,
                _confirmarVaciar;
   private string? _incorrecta;

   private System.Threading.PeriodicTimer? _temporizador;
   private System.Threading.CancellationTokenSource? _fin;
   private DateTime _ultimaLectura;
   private int _lecturaPendiente;

   /// <summary>
   ///    La cabecera solo promete <i>empezar</i> cuando <b>puede</b>: con una
   ///    cola vacía o sin remitente no hay nada que empezar, y prometerlo antes
   ///    de comprobarlo es exactamente lo que esta pantalla evita en los demás
   ///    sitios.
   /// </summary>
   private bool PuedeEnviar => _resumen is not null &&
                               RevisionEnvio.PuedeEnviar(_resumen.Revision);

   // ─── Ciclo de vida ─────────────────────────────────────────────────────

   protected override async Task OnInitializedAsync()
   {
      // El motor habla en directo: el contador, el estado y la cola del
      // asistente van por él. El aviso entra aquí —corre en el hilo del
      // motor—, así que el redibujado va con InvokeAsync (aunque sea síncrono:
      // sin él saltaría la excepción de hilo).
      Envio.Cambio += AlCambiar;
      _fin = new System.Threading.CancellationTokenSource();
      _temporizador = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(1), Reloj);
      _ = LatirAsync(_fin.Token);

      await Envio.CargarActividadAsync();

      await LeerAsync();
   }

   private async Task LeerAsync()
   {
      _resumen = await Inicio.LeerAsync();
      _faltan = [.. _resumen.Revision.Where(p => !p.Cumplido)
                                     .OrderByDescending(p => p.Imprescindible)];
      _ultimaLectura = Reloj.GetUtcNow().UtcDateTime;
   }

   private async Task LatirAsync(System.Threading.CancellationToken ct)
   {
      try
      {
         while (await _temporizador!.WaitForNextTickAsync(ct))
         {
            // El aviso del motor no lee: anota «ha cambiado» y aquí se lee,
            // como mucho una vez cada tres segundos. Mientras tanto, o
            // mientras se envía, solo se redibuja.
            if (Reloj.GetUtcNow().UtcDateTime - _ultimaLectura >= TimeSpan.FromSeconds(3) &&
                Interlocked.Exchange(ref _lecturaPendiente, 0) is 1)
               await InvokeAsync(LeerAsync);
            else if (_lecturaPendiente is 0 && Envio.Enviando == false)
               continue;

            await InvokeAsync(StateHasChanged);
         }
      }
      catch (OperationCanceledException) { }
   }

   /// <summary>Salta en el hilo del motor: anota la lectura pendiente y pide redibujar.</summary>
   private void AlCambiar()
   {
      Interlocked.Exchange(ref _lecturaPendiente, 1);
      _ = InvokeAsync(StateHasChanged);
   }

   // ─── Comandos ──────────────────────────────────────────────────────────

   /// <summary>
   ///    Una <i>comprobación</i> al pulsar, no el botón pelado: si la revisión
   ///    no pasa, el motor ni arranca y lo dice.
   /// </summary>
   private async Task EmpezarAsync()
   {
      await LeerAsync();

      if (PuedeEnviar == false)
      {
         Notificaciones.Mostrar(T["Estado.FaltaAlgo"], Tono.Cuidado);
         return;
      }

      await Envio.EmpezarAsync();
   }

   private Task DetenerAsync() => Envio.DetenerAsync();

   private async Task PrepararAsync()
   {
      _ocupado = true;
      try
      {
         int preparados = await Inicio.PrepararColaAsync();

         Notificaciones.Mostrar(preparados is 0 ? T["Inicio.Cola.Nada"]
                                                : T.Plural("Inicio.Cola.Preparados",
                                                         preparados),
                                preparados is 0 ? Tono.Info : Tono.Bien);
         await LeerAsync();
      }
      finally { _ocupado = false; }
   }

   private async Task VaciarAsync()
   {
      _confirmarVaciar = false;
      int borrados = await Inicio.VaciarColaAsync();
      Notificaciones.Mostrar(T.Plural("Inicio.Cola.Vaciados", borrados));
      await LeerAsync();
   }

   private async Task MarcarIncorrectaAsync()
   {
      if (_incorrecta is not { } email)
         return;

      _incorrecta = null;

      await Inicio.MarcarIncorrectaAsync(email, T["Inicio.Incorrecta.Motivo"]);
      Notificaciones.Mostrar(T["Inicio.Incorrecta.Hecho", email]);

      await LeerAsync();
   }

   private async Task CopiarAsync(string email)
   {
      try
      {
         await JS.InvokeAsync<bool>("galritor.copiar", email);
      }
      catch (JSException) { }

      Notificaciones.Mostrar(T["Inicio.Actividad.Copiado", email]);
   }

   private async Task CerrarAvisoAsync(int id)
   {
      await Inicio.CerrarAvisoAsync(id);
      await LeerAsync();
   }

   private async Task ResolverFrenoAsync(long id)
   {
      await Inicio.ResolverFrenoAsync(id);
      await LeerAsync();
   }

   private async Task ReanudarProveedorAsync(string dominio)
   {
      await Inicio.ReanudarProveedorAsync(dominio);
      Notificaciones.Mostrar(T["Ajustes.Pausados.Reanudado", dominio]);
      await LeerAsync();
   }

   // ─── Lo que mira ───────────────────────────────────────────────────────

   /// <summary>
   ///    El texto de un punto de la revisión: en plural, con su cantidad,
   ///    cuando la clave tiene formas de plural.
   /// </summary>
   private string TextoPunto(PuntoRevision p, string parte)
   {
      string clave = $"Revision.{p.Requisito}.{parte}";

      return T[clave + "_uno"].ResourceNotFound is false
         ? T.Plural(clave, p.Cantidad)
         : T[clave];
   }

   private static string? EnlaceFreno(Galritor.Datos.Modelo.AvisoFreno f)
   {
      return f.IdCampana is { } c ? $"campanas/{c}"
           : f.IdRemitente is { } r ? $"quien-envia/{r}"
           : null;
   }

   private static Tono TonoDe(SaludBuzon s) => s switch
   {
      SaludBuzon.Bien => Tono.Bien,
      SaludBuzon.Apagado => Tono.Peligro,
      _ => Tono.Cuidado
   };

   private static string IconoDe(string nivel) => nivel switch
   {
      "ERROR" => "octagon-x",
      "AVISO" => "triangle-alert",
      _ => "circle-check"
   };

   /// <summary>
   ///    La hora de verdad cuando es de hoy, y la fecha cuando es de otro día:
   ///    «00:12» no dice nada si esto fue ayer.
   /// </summary>
   private string HoraActividad(DateTime fecha)
   {
      var local = fecha.ToLocalTime();

      return local.Date == Reloj.GetLocalNow().Date
             ? local.ToString("T", CultureInfo.CurrentCulture)
             : local.ToString("g", CultureInfo.CurrentCulture);
   }

   private string Cuando(DateTime fecha)
   {
      var local = fecha.ToLocalTime();
      return local.Date == Reloj.GetLocalNow().Date
         ? local.ToString("t", CultureInfo.CurrentCulture)
         : local.ToString("g", CultureInfo.CurrentCulture);
   }

   private static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

   public void Dispose()
   {
      Envio.Cambio -= AlCambiar;
      _fin?.Cancel();
      _temporizador?.Dispose();
      _fin?.Dispose();
   }
}
