namespace Galritor.Programa.Servicios;

/// <summary>Una etiqueta del catálogo, con el recuento de los contactos que la llevan.</summary>
public sealed record ResumenEtiqueta(int Id, string Nombre, int Color, int Contactos);
