namespace Galritor.UI.Componentes;

/// <summary>El tono de un aviso, una pastilla o una notificación. Cada uno tiene su sufijo de CSS en <see cref="Clases.Sufijo"/>.</summary>
public enum Tono
{
    /// <summary>Sin color: un dato, sin juicio.</summary>
    Neutro,
    /// <summary>Ha ido bien.</summary>
    Bien,
    /// <summary>Conviene mirarlo.</summary>
    Cuidado,
    /// <summary>Un error o un freno.</summary>
    Peligro,
    /// <summary>Información, sin más.</summary>
    Info,
    /// <summary>El color de la marca, para destacar.</summary>
    Acento,
}

/// <summary>El tono del valor de un <see cref="Marcador"/>: <c>sz-marcador--…</c> con su nombre en minúsculas, salvo el de por defecto.</summary>
public enum TonoMarcador
{
    Neutro,
    Bien,
    Destacado,
    Peligro,
}
