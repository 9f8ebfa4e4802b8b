using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Servicios;

/// <summary>
/// Una línea de la página de contactos, como la quiere la rejilla.
/// </summary>
public sealed record FilaContacto(
    int Id,
    string Email,
    string? Nombre,
    string? Apellidos,
    string? Empresa,
    EstadoContacto Estado,
    DateTime Alta,
    DateTime? UltimaActividad,
    int Envios,
    IReadOnlyList<int> Etiquetas)
{
    /// <summary>
    /// Nombre más apellidos sin huecos sobrantes.
    /// </summary>
    public string NombreCompleto =>
        string.Join(' ', new[] { Nombre, Apellidos }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>
/// Aforo previo de una acción sobre la página de contactos.
/// </summary>
public sealed record PrevisionAccion(int Total, int YaEstan, int NoActivos)
{
    /// <summary>
    /// Lo que de verdad se tocaría.
    /// </summary>
    public int Afectados => Math.Max(0, Total - YaEstan);
}

/// <summary>
/// Una campaña como la muestra la rejilla de la ficha.
/// </summary>
public sealed record SuscripcionFicha(
    int IdCampana,
    string Campana,
    bool CampanaActiva,
    bool Activa,
    DateTime FechaAlta,
    string? MotivoSalida);
