using System.Security.Cryptography;

namespace Galritor.Programa.Servicios;

/// <summary>
/// La contraseña no es la que se puso al exportar. Se avisa aparte para poder
/// decirlo de una forma distinta a un archivo estropeado.
/// </summary>
public sealed class ContrasenaExportacionException()
    : CryptographicException("contrasena-exportacion");
