/*
 * Code-behind for the page of one sender mailbox, addressed by id with an optional tab segment in
 * the route. When parameters are set, it loads a mailbox summary through the mailbox service.
 * Edits go to a property-by-property copy of its sender record, so the loaded summary stays
 * untouched until a save succeeds. Save, activate, resume, Microsoft sign-in and switch-off each
 * call the service and then reread, so the view matches storage. Plan-limit and duplicate-name
 * failures become localized messages in error fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Core.Buzones;
using Galritor.Core.Contactos;
using Galritor.Core.Envios;
using Galritor.Core.Rebotes;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Buzones;
using Galritor.Programa.Marco;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;
using System.Linq;
using System.Reflection;

namespace Galritor.Programa.Paginas.Buzones;

/// <summary>
/// La ficha de un buzón: enviados hoy, calentamiento, campañas, devueltos.
/// Y la forma de entrar en él — la contraseña del servidor o el ingreso con Microsoft.
/// </summary>
[Route("/quien-envia/{Id:int}")]
[Route("/quien-envia/{Id:int}/{Pestana}")]
public partial class PaginaBuzon : ComponentBase
{
    private ResumenBuzon? _buzon;
    private string? _contrasena;
    private string? _contrasenaImap;
    private bool _probando, _eliminar, _prueba;
    private int _campanas;
    private PruebaConexion? _pruebaSmtp;
    private string? _errorNombre, _errorNombreDe, _errorServidor, _errorGuardar, _errorActivar;
    private Remitente _edicion = new();
    private bool _misma = true;

    /// <summary>El buzón.</summary>
    [Parameter] public int Id { get; set; }

    /// <summary>La pestaña en la barra del navegador.</summary>
    [Parameter] public string? Pestana { get; set; }

    private static readonly string[] Nombres = { "comprobaciones", "datos", "devueltos" };

    /// <summary>
    /// An unknown tab name gives IndexOf -1, which Max turns into 0. A null Pestana counts as the
    /// first name, so both "x" and no segment select tab 0.
    /// </summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? Nombres[0]));

    /// <summary>
    /// The tab changes by navigating, so the route parameter stays the single source of the
    /// selected tab. i must be 0, 1 or 2.
    /// </summary>
    private void Cambiar(int i) => Navegacion.NavigateTo($"quien-envia/{Id}/{Nombres[i]}");

    protected override async Task OnParametersSetAsync()
    {
        // Changing only the tab segment keeps the same Id, so the mailbox is not reread and
        // unsaved edits in _edicion survive.
        if (_buzon?.Remitente.Id == Id) return;
        await LeerAsync();
    }

    private async Task LeerAsync()
    {
        _buzon = await Buzones.LeerAsync(Id);
        if (_buzon is null)
        {
            // A missing mailbox sends the user back to the mailbox list instead of rendering an
            // empty page.
            Navegacion.NavigateTo(Secciones.QuienEnvia.Ruta);
            return;
        }

        _edicion = Copia(_buzon.Remitente);
        // The form starts with one shared password when no IMAP ciphertext is stored or it equals
        // the server ciphertext.
        _misma = _edicion.ImapContrasenaCifrada is null || _edicion.ImapContrasenaCifrada == _edicion.ContrasenaCifrada;
    }

    private static Remitente Copia(Remitente origen)
    {
        var copia = new Remitente();
        // This is a shallow copy of every writable public property, so reference-typed values stay
        // shared with origin.
        foreach (var p in typeof(Remitente).GetProperties().Where(p => p.CanWrite))
            p.SetValue(copia, p.GetValue(origen));
        return copia;
    }

    private bool Validar()
    {
        // All three errors are reassigned on each call, so fixed fields clear their old message.
        // The method passes only when all three are non-blank.
        _errorNombre   = string.IsNullOrWhiteSpace(_edicion.Nombre)   ? T["Buzon.Error.Nombre"].Value : null;
        _errorNombreDe = string.IsNullOrWhiteSpace(_edicion.NombreDe) ? T["Buzon.Error.NombreDe"].Value : null;
        _errorServidor = string.IsNullOrWhiteSpace(_edicion.Servidor) ? T["Buzon.Error.Servidor"].Value : null;
        return _errorNombre is null && _errorNombreDe is null && _errorServidor is null;
    }

    /// <summary>
    /// Microsoft 365 sign-in needs no IMAP password. Otherwise the IMAP password is the server one
    /// when shared, else the separately typed one.
    /// </summary>
    private string? ContrasenaImap() => _edicion.Autenticacion == AutenticacionBuzon.Microsoft365 ? null
        : _misma ? _contrasena : _contrasenaImap;

    private async Task GuardarAsync()
    {
        _errorGuardar = null;
        if (!Validar()) return;

        try
        {
            // Empty typed passwords are sent as null rather than as empty strings.
            await Buzones.GuardarAsync(_edicion,
                string.IsNullOrEmpty(_contrasena) ? null : _contrasena,
                string.IsNullOrEmpty(ContrasenaImap()) ? null : ContrasenaImap());

            // Typed passwords are cleared only after a successful save, so a failed save keeps
            // what the user entered.
            _contrasena = _contrasenaImap = null;
            await LeerAsync();
            Notificaciones.Mostrar(T["Buzon.Guardado"]);
        }
        catch (NombreBuzonRepetidoException)
        {
            _errorGuardar = T["Buzon.Error.NombreRepetido"];
        }
        catch (LimiteDelPlanException falta)
        {
            // The message key is built from the exception's Que, with its Limite as the format
            // argument.
            _errorGuardar = TextosCore.Interfaz("Plan.Limite." + falta.Que, falta.Limite);
        }
    }

    private async Task ProbarAsync()
    {
        if (!Validar()) return;

        _probando = true;
        try
        {
            // La contraseña recién escrita aún no está en la base de datos.
            var ensayo = Copia(_edicion);
            // The test copy holds the protected form of the typed password, because the record
            // carries only ciphertext. _edicion itself is left unchanged.
            if (!string.IsNullOrEmpty(_contrasena)) ensayo.ContrasenaCifrada = Secretos.Proteger(_contrasena);

            _pruebaSmtp = await Motor.ProbarConexionAsync(ensayo);
        }
        finally { _probando = false; }
    }

    [Inject] private IProtectorSecretos Secretos { get; set; } = default!;

    private async Task ActivarAsync(bool activo)
    {
        _errorActivar = null;
        try
        {
            await Buzones.ActivarAsync(Id, activo);
            // Only Activo is copied into _edicion, so other unsaved edits survive the reread.
            _buzon = await Buzones.LeerAsync(Id);
            _edicion.Activo = activo;
        }
        catch (LimiteDelPlanException falta)
        {
            _errorActivar = TextosCore.Interfaz("Plan.Limite." + falta.Que, falta.Limite);
        }
    }

    private async Task ReanudarAsync()
    {
        await Buzones.ReanudarAsync(Id);
        await LeerAsync();
        Notificaciones.Mostrar(T["Buzon.Reanudado"]);
    }

    private async Task VolverAEntrarAsync()
    {
        // Without Microsoft sign-in available or a loaded mailbox, the method does nothing.
        if (!Microsoft.Disponible || _buzon is null) return;

        try
        {
            // It signs in as Usuario, or as EmailDe when Usuario is null. Only a successful
            // sign-in goes on to resume.
            await Microsoft.IniciarSesionAsync(_buzon.Remitente.Usuario ?? _buzon.Remitente.EmailDe, CancellationToken.None);
            await ReanudarAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates. Any other failure shows its message as a danger
            // notification.
            Notificaciones.Mostrar(T["Buzon.Microsoft.Error", ex.Message], Tono.Peligro);
        }
    }

    private async Task PedirEliminarAsync()
    {
        // The count is kept so that EliminarAsync can choose between switching the mailbox off and
        // deleting it.
        _campanas = await Buzones.CampanasQueLoUsanAsync(Id);
        _eliminar = true;
    }

    private async Task EliminarAsync()
    {
        // The confirmation closes before any service call, whichever branch follows.
        _eliminar = false;

        // Si lo usan campañas, no se borra: se apaga, para que siga contando lo que envió.
        if (_campanas > 0)
        {
            await Buzones.ActivarAsync(Id, false);
            await LeerAsync();
            Notificaciones.Mostrar(T["Buzon.Apagado.Hecho"]);
            return;
        }

        await Buzones.EliminarAsync(Id);
        Notificaciones.Mostrar(T["Buzon.Eliminado"]);
        // After deletion this page's Id no longer exists, so it returns to the list.
        Navegacion.NavigateTo(Secciones.QuienEnvia.Ruta);
    }

    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private Preferencias Preferencias { get; set; } = default!;
    [Inject] private OpcionesPrograma Opciones { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;
    [Inject] private ITokensMicrosoft Microsoft { get; set; } = default!;
    [Inject] private ProcesadorRebotes Rebotes { get; set; } = default!;
    [Inject] private MotorEnvio Motor { get; set; } = default!;
    [Inject] private ServicioLicencia Licencia { get; set; } = default!;
    [Inject] private Servicios.ServicioBuzones Buzones { get; set; } = default!;
}
