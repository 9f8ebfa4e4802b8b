namespace Galritor.Contratos.Api;

/// <summary>Por dónde llegó un alta externa: un formulario web o la API.</summary>
public enum OrigenAlta
{
    Formulario = 0,
    Api = 1
}
