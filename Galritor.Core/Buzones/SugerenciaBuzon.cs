using Galritor.Datos.Modelo;

namespace Galritor.Core.Buzones;

/// <summary>Configuración deducida para un buzón a partir de su dirección.</summary>
public sealed record SugerenciaBuzon(
    string Email,
    ProveedorCorreo? Proveedor,
    string NombreProveedor,
    ServidorCorreo Smtp,
    ServidorCorreo? Imap,
    string Usuario,
    int CupoDiario,
    int CupoHora,
    AutenticacionBuzon Autenticacion,
    OrigenSugerencia Origen);
