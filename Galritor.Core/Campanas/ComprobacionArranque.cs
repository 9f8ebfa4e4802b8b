// Para qué existe: decidir, antes de lanzar la campaña, si se puede lanzar y si
// merece la pena mirar algo antes.
using System;
using System.Collections.Generic;
using Galritor.Textos;

namespace Galritor.Core.Campanas;

/// <param name="Problemas">No vacía → no se lanza.</param>
/// <param name="Avisos">Se puede lanzar igualmente.</param>
/// <param name="Personas">Número de personas de la campaña.</param>
/// <param name="Correos">Número de correos.</param>
public sealed record ComprobacionArranque(
    IReadOnlyList<ProblemaArranque> Problemas,
    IReadOnlyList<AvisoArranque> Avisos,
    int Personas,
    int Correos)
{
    /// <summary>Sin problemas. Los avisos no cuentan.</summary>
    public bool PuedeArrancar => Problemas.Count == 0;

    /// <summary>El recuento en el idioma de quien mira la pantalla.</summary>
    public string Mensaje(string idioma) => TextosCore.Plural(idioma, "Campanas.Arranque", Personas);
}

/// <summary>Se ha intentado relanzar una campaña que ya tiene envíos.</summary>
public sealed class CampanaConEnviosException(int enviados) : InvalidOperationException
{
    public int Enviados { get; } = enviados;
}
