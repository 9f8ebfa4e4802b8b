using Microsoft.Identity.Client;

namespace Galritor.Core.Buzones;

/// <summary>Los tokens de acceso de las cuentas de Microsoft 365 para SMTP e IMAP (XOAUTH2).</summary>
public interface ITokensMicrosoft
{
    /// <summary>Si hay con qué iniciar sesión en Microsoft: sin identificador de la aplicación no lo hay.</summary>
    bool Disponible { get; }

    /// <summary>Un token de acceso vigente de la cuenta; <see cref="SesionMicrosoftCaducadaException"/> si no hay sesión.</summary>
    Task<string> TokenAsync(string cuenta, CancellationToken ct);

    /// <summary>Inicia sesión en el navegador y devuelve la cuenta con la que se entró.</summary>
    Task<string> IniciarSesionAsync(string cuenta, CancellationToken ct);
}

/// <summary>
/// El inicio de sesión de Microsoft con MSAL, con el identificador de la aplicación del programa. Sin él no está disponible
/// y los buzones de contraseña siguen igual. Las sesiones viven mientras el programa está abierto.
/// </summary>
public sealed class TokensMicrosoft(string idAplicacion = "") : ITokensMicrosoft
{
    private static readonly string[] Permisos =
        ["https://outlook.office.com/SMTP.Send", "https://outlook.office.com/IMAP.AccessAsUser.All", "offline_access"];

    private readonly IPublicClientApplication? _app = string.IsNullOrWhiteSpace(idAplicacion) ? null
        : PublicClientApplicationBuilder.Create(idAplicacion)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
            .WithRedirectUri("http://localhost").Build();

    public bool Disponible => _app is not null;

    public async Task<string> TokenAsync(string cuenta, CancellationToken ct)
    {
        var usuario = _app is null ? null : (await _app.GetAccountsAsync())
            .FirstOrDefault(a => string.Equals(a.Username, cuenta, StringComparison.OrdinalIgnoreCase));
        if (usuario is null) throw new SesionMicrosoftCaducadaException(cuenta);
        try { return (await _app!.AcquireTokenSilent(Permisos, usuario).ExecuteAsync(ct)).AccessToken; }
        catch (MsalUiRequiredException) { throw new SesionMicrosoftCaducadaException(cuenta); }
    }

    public async Task<string> IniciarSesionAsync(string cuenta, CancellationToken ct)
    {
        if (_app is null) throw new SesionMicrosoftCaducadaException(cuenta);
        var r = await _app.AcquireTokenInteractive(Permisos).WithLoginHint(cuenta).ExecuteAsync(ct);
        return r.Account.Username;
    }
}
