namespace Galritor.Core.Buzones;

/// <summary>Un servicio que conoce los servidores de correo de un dominio.</summary>
public interface IAutoconfiguracionCorreo
{
    /// <summary>Los servidores del dominio, o <c>null</c> si no los conoce.</summary>
    Task<(ServidorCorreo Smtp, ServidorCorreo? Imap, string Nombre, bool SoloParteLocal)?> BuscarAsync(string dominio, CancellationToken ct);
}

/// <summary>De dónde sale la configuración sugerida de un buzón.</summary>
public enum OrigenSugerencia
{
    Direccion,
    Mx,
    Autoconfiguracion,
    Suposicion,
}
