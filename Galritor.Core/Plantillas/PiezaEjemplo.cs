namespace Galritor.Core.Plantillas;

/// <summary>Una pieza de ejemplo: un tipo de bloque y su clave.</summary>
public sealed record PiezaEjemplo(TipoBloque Tipo, string Clave);
