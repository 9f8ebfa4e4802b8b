using System;
using System.Collections.Generic;

namespace Galritor.Contratos.Api;

// Alta recibida desde un origen externo.
public sealed record AltaExterna(
    string Campana,
    string Email,
    string? Nombre = null,
    string? Apellidos = null,
    string? Empresa = null,
    string? Cargo = null,
    string? Telefono = null,
    string? Ciudad = null,
    string? Pais = null,
    string? Web = null,
    string? Idioma = null,
    bool Consentimiento = false,
    IReadOnlyDictionary<string, string>? Campos = null
);

// Datos de contacto del alta.
public sealed record DatosContactoAlta(
    string? Nombre = null,
    string? Apellidos = null,
    string? Empresa = null,
    string? Cargo = null,
    string? Telefono = null,
    string? Ciudad = null,
    string? Pais = null,
    string? Web = null,
    string? Idioma = null,
    IReadOnlyDictionary<string, string>? Campos = null
);

// Alta capturada, pendiente de confirmacion.
public sealed record AltaPendiente(
    long Id,
    int IdCampana,
    string Email,
    DatosContactoAlta Datos,
    OrigenAlta Origen,
    bool Consentimiento,
    string? Pagina,
    DateTime Fecha
);
