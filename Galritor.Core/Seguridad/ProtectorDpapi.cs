using System.Runtime.Versioning;
using Galritor.Contratos;

namespace Galritor.Core.Seguridad;

/// <summary>Implementación DPAPI de <see cref="IProtectorSecretos"/> (solo Windows): delega en <see cref="Cifrado"/> — cifrado
/// ligado a la cuenta del usuario y a esta máquina.</summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectorDpapi : IProtectorSecretos
{
    /// <inheritdoc/>
    public string Proteger(string textoPlano) => Cifrado.Cifrar(textoPlano);

    /// <inheritdoc/>
    public string Desproteger(string almacenado) => Cifrado.Descifrar(almacenado);
}
