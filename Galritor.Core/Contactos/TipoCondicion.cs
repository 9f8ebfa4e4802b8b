namespace Galritor.Core.Contactos;

/// <summary>Qué mira una condición de segmento. Se guarda por su nombre en el JSON del segmento.</summary>
public enum TipoCondicion
{
    Estado,
    EnLista,
    NoEnLista,
    ConEtiqueta,
    SinEtiqueta,
    EnCampana,
    NoEnCampana,
    AbrioEnDias,
    NoAbrioEnDias,
    HizoClicEnDias,
    RespondioEnDias,
    RecibioAlMenos,
    AltaEnDias,
    Campo,
}

/// <summary>Cómo se compara un campo en una condición <see cref="TipoCondicion.Campo"/>.</summary>
public enum OperadorCampo
{
    Igual,
    Distinto,
    Contiene,
    NoContiene,
    EmpiezaPor,
    Vacio,
    NoVacio,
}
