using System.Text.Json;
using Microsoft.Extensions.Localization;
using Galritor.Core.Plantillas;

namespace Galritor.Programa.Servicios;

// Plantilla de correo del usuario.
public sealed record PlantillaPropia(int Id, string Nombre, string? Descripcion, string Idioma,
    string Asunto, string? Preheader, ContenidoCorreo Contenido, string Html, DateTime Fecha);
