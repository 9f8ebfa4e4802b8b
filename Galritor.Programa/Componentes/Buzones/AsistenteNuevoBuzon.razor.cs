using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.UI.Componentes;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Core.Contactos;
using Galritor.Core.Buzones;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;

namespace Galritor.Programa.Componentes.Buzones;

/// <summary>Alta de un buzón desde cero: email → deducción → contraseña → prueba.</summary>
/// <remarks>No pregunta por el tipo de relación ni por el calentamiento. Si algo falla,
/// el formulario está debajo; lo deducido se propone, no se impone.</remarks>
public partial class AsistenteNuevoBuzon
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private TimeProvider Reloj { get; set; } = default!;
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;
    [Inject] private ITokensMicrosoft Microsoft { get; set; } = default!;
    [Inject] private IProtectorSecretos Secretos { get; set; } = default!;
    [Inject] private IAccesoImap Imap { get; set; } = default!;
    [Inject] private MotorEnvio Motor { get; set; } = default!;
    [Inject] private ServicioBuzones Buzones { get; set; } = default!;
    [Inject] private AsistenteBuzon Asistente { get; set; } = default!;

    private int _paso;
    /// <summary>IMAP con la misma contraseña que el SMTP.</summary>
    private bool _misma = true;
    private bool _ocupado;
    private string _email = "";
    private string? _contrasena, _contrasenaImap;
    private string? _errorEmail, _errorNombre, _errorNombreDe, _errorServidor, _errorContrasena, _errorGuardar;
    private SugerenciaBuzon? _sugerencia;
    private Remitente _modelo = new();
    private PruebaConexion? _pruebaSmtp;
    private PruebaImap? _pruebaImap;

    /// <summary>Lo que la página pone a la derecha de «Continuar».</summary>
    [Parameter] public RenderFragment? Acciones { get; set; }

    /// <summary>Se avisa a la página cuando el buzón queda guardado. No sale de aquí.</summary>
    [Parameter] public EventCallback<int> OnGuardado { get; set; }

    /// <summary>Email → búsqueda en el directorio → precarga de los campos del buzón</summary>
    private async Task DeducirAsync()
    {
        _errorEmail = Galritor.Core.Correo.ValidadorEmail.Validar(_email) is { Valido: false } e
            ? (e.Sugerencia is { } s ? T["Registro.Error.Errata", s].Value : T["Registro.Error.Email"].Value) : null;
        if (_errorEmail is not null) return;

        _ocupado = true;
        try
        {
            _sugerencia = await Asistente.DeducirAsync(_email);
            await using var db = await Fabrica.CreateDbContextAsync();
            var ficha = await db.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync();
            var hoy = DateOnly.FromDateTime(Reloj.GetLocalNow().DateTime);
            _modelo = new Remitente
            {
                Nombre = _email.Trim(),
                NombreDe = ficha?.FirmaNombre ?? ficha?.NombreComercial ?? ficha?.RazonSocial ?? "",
                EmailDe = _email.Trim(),
                Servidor = _sugerencia.Smtp.Host,
                Puerto = _sugerencia.Smtp.Puerto,
                Seguridad = _sugerencia.Smtp.Seguridad,
                Usuario = _sugerencia.Autenticacion == AutenticacionBuzon.Microsoft365 ? null : _sugerencia.Usuario,
                Autenticacion = _sugerencia.Autenticacion,
                Proveedor = _sugerencia.Proveedor?.Id,
                ImapServidor = _sugerencia.Imap?.Host,
                ImapPuerto = _sugerencia.Imap?.Puerto ?? 993,
                ImapSeguridad = _sugerencia.Imap?.Seguridad ?? Galritor.Datos.Modelo.SeguridadConexion.StartTls,
                ImapUsuario = _sugerencia.Imap is null ? null : _sugerencia.Usuario,
                LimiteDiario = _sugerencia.CupoDiario,
                LimiteHorario = _sugerencia.CupoHora,
                CalentamientoInicio = hoy,
                Activo = true,
            };
            _paso = 1;
        }
        finally { _ocupado = false; }
    }

    private bool Validar()
    {
        _errorNombre = string.IsNullOrWhiteSpace(_modelo.Nombre) ? T["Buzon.Error.Nombre"].Value : null;
        _errorNombreDe = string.IsNullOrWhiteSpace(_modelo.NombreDe) ? T["Buzon.Error.NombreDe"].Value : null;
        _errorServidor = string.IsNullOrWhiteSpace(_modelo.Servidor) ? T["Buzon.Error.Servidor"].Value : null;
        _errorContrasena = _modelo.Autenticacion == AutenticacionBuzon.Microsoft365
            ? (string.IsNullOrEmpty(_modelo.Usuario) ? T["Buzon.Error.SinSesion"].Value : null)
            : (string.IsNullOrEmpty(_contrasena) ? T["Buzon.Error.Contrasena"].Value : null);
        return _errorNombre is null && _errorNombreDe is null && _errorServidor is null && _errorContrasena is null;
    }

    private async Task ProbarAsync()
    {
        if (!Validar()) return;
        _ocupado = true;
        try
        {
            // Prueba sin guardar: el motor necesita cifrados una copia aparte del modelo.
            var prueba = Copia();
            _pruebaSmtp = await Motor.ProbarConexionAsync(prueba);
            _pruebaImap = string.IsNullOrWhiteSpace(prueba.ImapServidor) ? null
                : await Imap.ProbarAsync(ConexionImap.De(prueba,
                    await CredencialesBuzon.ImapAsync(prueba, Secretos, Microsoft, CancellationToken.None)));
            _paso = 2;
        }
        catch (SesionMicrosoftCaducadaException ex)
        {
            // La sesión de Microsoft ha caducado: no se llega a probar el servidor. Se dice
            // como fallo de autenticación y se pasa a los resultados para conectar de nuevo.
            _pruebaSmtp = new(false, false, false, ex.Message, FalloConexion.Autenticacion);
            _paso = 2;
        }
        finally { _ocupado = false; }
    }

    /// <summary>Una copia del modelo para probar sin tocar el que se está editando.</summary>
    private Remitente Copia()
    {
        var r = new Remitente();
        foreach (var p in r.GetType().GetProperties().Where(p => p.CanWrite))
            p.SetValue(r, p.GetValue(_modelo));
        r.ContrasenaCifrada = string.IsNullOrEmpty(_contrasena) ? null : Secretos.Proteger(_contrasena);
        r.ImapContrasenaCifrada = ContrasenaImap() is { Length: > 0 } i ? Secretos.Proteger(i) : null;
        return r;
    }

    /// <summary>La del IMAP: la del SMTP o la elegida aparte; ninguna con la cuenta de Microsoft.</summary>
    private string? ContrasenaImap()
        => _modelo.Autenticacion != AutenticacionBuzon.Microsoft365 ? (_misma ? _contrasena : _contrasenaImap) : null;

    private async Task GuardarAsync()
    {
        _errorGuardar = null;
        _ocupado = true;
        try
        {
            var id = await Buzones.GuardarAsync(_modelo, _contrasena ?? "", ContrasenaImap() ?? "");
            await OnGuardado.InvokeAsync(id);
        }
        catch (NombreBuzonRepetidoException) { _errorGuardar = T["Buzon.Error.NombreRepetido"]; }
        catch (LimiteDelPlanException ex) { _errorGuardar = TextosCore.Interfaz("Plan.Limite." + ex.Que, ex.Limite); }
        finally { _ocupado = false; }
    }
}
