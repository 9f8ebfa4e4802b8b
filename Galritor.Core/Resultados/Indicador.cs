namespace Galritor.Core.Resultados;

/// <summary>Los indicadores que se valoran con <see cref="ReferenciasMercado"/> (texto: <c>Resultados.Indicador.&lt;valor&gt;</c>).</summary>
public enum Indicador
{
    Apertura,
    Clic,
    Baja,
    Rebote,
}

/// <summary>La lectura de un indicador frente a las referencias del mercado.</summary>
public enum Valoracion
{
    Mal,
    Normal,
    Bien,
}
