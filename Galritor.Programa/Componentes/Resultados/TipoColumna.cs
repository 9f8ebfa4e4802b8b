namespace Galritor.Programa.Componentes.Resultados;

/// <summary>El tipo del dato de una <see cref="Columna{T}"/>: cómo se pinta y cómo se exporta.</summary>
public enum TipoColumna { Texto, Numero, Entero, Porcentaje, Fecha, FechaHora, Dia }

/// <summary>Las tablas de la página de resultados, en el orden de sus pestañas.</summary>
public enum TablaResultados { Campanas, Correos, Dias, Proveedores, Aperturas, Clics, AQuienLlamar }
