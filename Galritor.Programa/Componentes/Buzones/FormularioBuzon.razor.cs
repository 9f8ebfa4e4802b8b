using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Core.Buzones;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;

namespace Galritor.Programa.Componentes.Buzones;

/// <summary>Formulario de un remitente: su identidad, la autenticación (contraseña,
/// contraseña de aplicación de Google o inicio de sesión de Microsoft), los servidores
/// SMTP e IMAP y los límites de envío.</summary>
public partial class FormularioBuzon : ComponentBase
{
    /// <summary>La página de las contraseñas de aplicación en Gmail.</summary>
    public const string PaginaContrasenasGoogle = "https://myaccount.google.com/apppasswords";

    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private TimeProvider Reloj { get; set; } = null!;
    [Inject] private ServicioLicencia Licencia { get; set; } = null!;
    [Inject] private IEscritorio Escritorio { get; set; } = null!;
    [Inject] private ITokensMicrosoft Microsoft { get; set; } = null!;

    /// <summary>El remitente que se edita.</summary>
    [Parameter, EditorRequired] public Remitente Modelo { get; set; } = new();

    /// <summary>La contraseña SMTP en claro; con <c>@bind-Contrasena</c> vuelve al padre.</summary>
    [Parameter] public string? Contrasena { get; set; }

    [Parameter] public EventCallback<string?> ContrasenaChanged { get; set; }

    /// <summary>La contraseña IMAP cuando no es la misma que la SMTP.</summary>
    [Parameter] public string? ContrasenaImap { get; set; }

    [Parameter] public EventCallback<string?> ContrasenaImapChanged { get; set; }

    [Parameter] public EventCallback<bool> MismaContrasenaChanged { get; set; }

    /// <summary>Si ya hay una contraseña guardada, para que la ayuda lo diga.</summary>
    [Parameter] public bool TieneContrasena { get; set; }

    /// <summary>Si la dirección del remitente no se puede cambiar.</summary>
    [Parameter] public bool EmailFijo { get; set; }

    /// <summary>Si los datos de los servidores se dan por buenos.</summary>
    [Parameter] public bool ServidoresSeguros { get; set; }

    [Parameter] public bool MismaContrasena { get; set; } = true;

    /// <summary>Si se muestran el interruptor de activo y la elección de la contraseña IMAP.</summary>
    [Parameter] public bool ConInterruptor { get; set; } = true;

    /// <summary>El mensaje de cada parte; quien lo construye sabe a qué fila
    /// pertenece cada una y son diferentes en cada sitio.</summary>
    [Parameter] public string? ErrorNombre { get; set; }
    [Parameter] public string? ErrorNombreDe { get; set; }
    [Parameter] public string? ErrorEmail { get; set; }
    [Parameter] public string? ErrorServidor { get; set; }
    [Parameter] public string? ErrorContrasena { get; set; }

    /// <summary>Las secciones de servidores se abren si no se dan por buenos o hay un error en ellos.</summary>
    private bool ServidoresAbiertos => !ServidoresSeguros || ErrorServidor is not null;
    private bool ImapAbierto => !ServidoresSeguros;

    private string AyudaContrasena =>
        TieneContrasena ? T["Buzon.Contrasena.Guardada"] : T["Buzon.Contrasena.Ayuda"];

    /// <summary>Avisa al padre de las contraseñas y de si la IMAP es la misma que la SMTP.</summary>
    private async Task CambioContrasena()
    {
        await ContrasenaChanged.InvokeAsync(Contrasena);
        await ContrasenaImapChanged.InvokeAsync(ContrasenaImap);
        await MismaContrasenaChanged.InvokeAsync(MismaContrasena);
    }

    private void CambiarCalentamiento(ChangeEventArgs e) =>
        Modelo.CalentamientoInicio = e.Value is true
            ? DateOnly.FromDateTime(Reloj.GetLocalNow().DateTime)
            : null;

    private void UsarContrasena()
    {
        Modelo.Autenticacion = AutenticacionBuzon.Contrasena;
        Modelo.Usuario ??= Modelo.EmailDe;
    }

    private string? _errorMicrosoft;
    private bool _iniciando;

    private async Task IniciarSesionAsync()
    {
        _iniciando = true;
        _errorMicrosoft = null;
        try
        {
            Modelo.Usuario = await Microsoft.IniciarSesionAsync(Modelo.Usuario ?? Modelo.EmailDe, CancellationToken.None);
            Modelo.ImapUsuario = Modelo.Usuario;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errorMicrosoft = T["Buzon.Microsoft.Error", ex.Message];
        }
        finally
        {
            _iniciando = false;
        }
    }
}
