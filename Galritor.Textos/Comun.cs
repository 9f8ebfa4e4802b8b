namespace Galritor.Textos;

/// <summary>Identifica en <c>IStringLocalizer&lt;Comun&gt;</c> los textos comunes de todas las partes de Galritor.</summary>
public sealed class Comun;
