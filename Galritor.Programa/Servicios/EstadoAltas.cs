using Galritor.Core.Altas;
using Galritor.Datos.Modelo;

namespace Galritor.Programa.Servicios;

/// <summary>Lo que hace falta para pintar el panel de las alternativas de alta.</summary>
public sealed record EstadoAltas(
    bool Registrada,
    bool Activas,
    string Codigo,
    string UrlGracias,
    OpcionesFormulario Opciones,
    string NombreCampana,
    string Empresa,
    string Color,
    string UrlSeguimiento,
    string Clave,
    // Las últimas altas que han llegado.
    IReadOnlyList<AltaRecibida> Ultimas);
