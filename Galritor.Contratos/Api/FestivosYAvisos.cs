namespace Galritor.Contratos.Api;

/// <summary>Festivo con su fecha, nombre y región.</summary>
public sealed record Festivo(DateOnly Fecha, string Nombre, string Region);

/// <summary>Aviso con su nivel, texto, enlace y periodo de vigencia.</summary>
public sealed record AvisoGalritor(
    int Id,
    NivelAviso Nivel,
    string Titulo,
    string Texto,
    string Enlace,
    DateTime Desde,
    DateTime? Hasta);
