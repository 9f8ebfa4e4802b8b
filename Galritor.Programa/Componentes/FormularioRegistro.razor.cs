using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Galritor.Core.Correo;
using Galritor.Core.Sincronizacion;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.Contratos.Licencias;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes;

/// <summary>
/// El alta de la cuenta: lo que hace falta para que llegue el código de licencia.
///
/// No es un pago. Es un correo que se escribe y se comprueba, porque un correo mal escrito
/// no le llega a nadie y el código que habría allí lo pierde para siempre.
/// </summary>
public partial class FormularioRegistro : ComponentBase
{
  /// <summary>
  /// Lo que se pinta en la fila de abajo, junto a «Registrarme».
  /// </summary>
  [Parameter] public RenderFragment? Acciones { get; set; }

  /// <summary>
  /// Lo que se hace cuando el servidor confirma el alta: quitar el formulario y avisar
  /// de que toca mirar el correo.
  /// </summary>
  [Parameter] public EventCallback OnRegistrado { get; set; }

  [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
  
  [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
  
  [Inject] private Preferencias Preferencias { get; set; } = null!;

  [Inject] private IEscritorio Escritorio { get; set; } = null!;

  [Inject] private OpcionesPrograma Opciones { get; set; } = null!;

  [Inject] private ServicioSincronizacion Sincronizacion { get; set; } = null!;

  [Inject] private ServicioLicencia Licencia { get; set; } = null!;

  private string _email = "";
  private string _nombre = "";
  private string _empresa = "";
  private string _nif = "";
  private string _codigo = "";
  private string _pais = "";

  private bool _acepta;
  private bool _comunicaciones;
  private bool _registrando;
  private bool _enOtroPc;

  private string? _errorEmail;
  private string? _errorAcepta;
  private string? _errorCodigo;
  private string? _error;

  protected override void OnInitialized()
  {
    _pais    = Paises.DeWindows() ?? "";
    _email   = Licencia.Email ?? "";
  }

  /// <summary>
  /// Deja el correo y el código en blanco, para escribir las señas de otra cuenta.
  /// </summary>
  private void OtroEmail()
  {
    _enOtroPc         = false;
    _codigo           = "";
    _email            = "";
    _errorCodigo      = null;
  }

  private async Task RegistrarAsync()
  {
    _error = _errorCodigo = null;

    ResultadoValidacion correo = ValidadorEmail.Validar(_email);
    _errorEmail  = !correo.Valido       ? (correo.Sugerencia is { } e ? T["Registro.Error.Errata", e].Value : T["Registro.Error.Email"].Value) : null;
    _errorAcepta = !_acepta             ? T["Registro.Error.Acepta"].Value   : null;

    if (_errorEmail is not null || _errorAcepta is not null)
      return;

    // El código de la «otra cuenta» se comprueba aquí antes de mandarlo al servidor.
    if (_enOtroPc  && CodigoLicencia.Normalizar(_codigo) is null)
    { _errorCodigo = T["Registro.Error.Codigo"]; return; }

    _registrando = true;
    try
    {
      await Licencia.RegistrarAsync(new DatosRegistro(
        Email          : _email.Trim(),
        Nombre         : _nombre,
        Empresa        : _empresa,
        Pais           : _pais,
        Nif            : _nif,
        Comunicaciones : _comunicaciones,
        CodigoTraspaso : _enOtroPc ? _codigo : null
      ));
      // La sincronización se lanza aparte, sin esperarla.
      _ = Task.Run(() => Sincronizacion.SincronizarAsync());

      await OnRegistrado.InvokeAsync();
    }
    catch (ErrorApiException error) when (error.Codigo == "cuenta-en-otro-pc")
    { _enOtroPc = true; }
    catch (ErrorApiException error) when (error.Codigo == "codigo" && _enOtroPc)
    { _errorCodigo = T["Registro.Error.CodigoNoEs"]; }
    catch (Exception error) when (ErroresApi.EsDeLaApi(error))
    { _error = ErroresApi.Texto(T, error); }
    finally
    { _registrando = false; }
  }
}
