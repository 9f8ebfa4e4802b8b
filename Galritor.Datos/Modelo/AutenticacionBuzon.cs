namespace Galritor.Datos.Modelo;

// Cómo se autentica el envío de correo.
public enum AutenticacionBuzon : byte
{
    /// <summary>
    /// Byte values are explicit; renumbering changes what any stored number means.
    /// </summary>
    Contrasena = 0,          // usuario y contraseña (SMTP clásico)
    ContrasenaAplicacion = 1, // contraseña de aplicación (Gmail, etc.)
    Microsoft365 = 2         // OAuth2 con Microsoft Graph (futuro)
}
