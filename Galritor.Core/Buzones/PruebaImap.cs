using System.Collections.Generic;
using Galritor.Core.Envios;

namespace Galritor.Core.Buzones;

/// <summary>Resultado de la prueba de acceso IMAP (sin tocar nada del buzón).</summary>
/// <param name="Carpetas">Carpetas disponibles, para que el asistente pueda sugerir dónde buscar la respuesta.</param>
/// <param name="Error">Mensaje accionable cuando no se pudo entrar; <c>null</c> si fue bien.</param>
/// <param name="Fallo">
/// Naturaleza del fallo de acceso: credenciales frente a protocolo/TLS frente a red,
/// para que la interfaz indique lo que toca. <see cref="FalloConexion.Ninguno"/> si fue bien.
/// </param>
public sealed record PruebaImap(
    bool Correcta,
    int Mensajes,
    IReadOnlyList<string> Carpetas,
    string? Error,
    FalloConexion Fallo = FalloConexion.Ninguno);
