namespace Galritor.UI.Componentes;

/// <summary>La variante de un <see cref="Boton"/>: su clase <c>sz-boton--…</c>.</summary>
public enum VarianteBoton
{
    /// <summary>El de por defecto: <c>sz-boton--principal</c>.</summary>
    Primario,
    /// <summary>La acción destacada de la pantalla, la que hace algo de verdad.</summary>
    Accion,
    /// <summary>Con borde, para lo secundario.</summary>
    Normal,
    /// <summary>Lo que borra o no tiene vuelta atrás.</summary>
    Peligro,
    /// <summary>Sin fondo ni borde, para lo menor.</summary>
    Fantasma,
}

/// <summary>Qué parte del <see cref="Logo"/> se dibuja.</summary>
public enum VarianteLogo
{
    /// <summary>Los marcos y la palabra.</summary>
    Completo,
    /// <summary>Sólo los marcos, para tamaños pequeños.</summary>
    Simbolo,
}
