namespace Galritor.Core.Correo;

/// <summary>Lo que impide dar por bueno un correo, en el orden en que lo comprueba <see cref="ValidadorEmail"/>.</summary>
public enum ProblemaEmail
{
    Ninguno,
    Vacio,
    Demasiado_largo,
    Sin_arroba,
    Formato_invalido,
    Punto_doble,
    Errata_dominio,
}
