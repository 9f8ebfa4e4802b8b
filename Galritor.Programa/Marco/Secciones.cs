namespace Galritor.Programa.Marco;

/// <summary>
/// Las secciones de la aplicación: su dirección y su icono. La lista de arriba son las
/// principales; la de abajo, Mi licencia y Ayuda.
/// </summary>
public static class Secciones
{
    /// <summary>
    /// Bienvenida is a plain string, not a Seccion, so it is in neither list and never comes out of
    /// Todas.
    /// </summary>
    public const string Bienvenida = "bienvenida";
    public static readonly Seccion Inicio = new("", "house", "Seccion.Inicio");
    /// <summary>
    /// Every third argument is "Seccion." plus the field's own name.
    /// </summary>
    public static readonly Seccion Contactos = new("contactos", "users", "Seccion.Contactos");
    public static readonly Seccion Campanas = new("campanas", "send", "Seccion.Campanas");
    public static readonly Seccion Plantillas = new("plantillas", "layout-template", "Seccion.Plantillas");
    public static readonly Seccion QuienEnvia = new("quien-envia", "mail", "Seccion.QuienEnvia");
    public static readonly Seccion Resultados = new("resultados", "chart-column", "Seccion.Resultados");
    public static readonly Seccion Seguridad = new("seguridad", "shield-check", "Seccion.Seguridad");
    public static readonly Seccion Ajustes = new("ajustes", "sliders-horizontal", "Seccion.Ajustes");
    public static readonly Seccion MiLicencia = new("mi-licencia", "key-round", "Seccion.MiLicencia");
    public static readonly Seccion Ayuda = new("ayuda", "circle-help", "Seccion.Ayuda");

    // Mi licencia va por debajo de los Ajustes; Ayuda va después de Mi licencia — son las dos
    // de abajo de la barra y van juntas.
    public static readonly IReadOnlyList<Seccion> Principales =
        [Inicio, Contactos, Campanas, Plantillas, QuienEnvia, Resultados, Seguridad, Ajustes];

    /// <summary>
    /// Static initializers run in text order, so both lists must stay below the fields they hold;
    /// moved above them, they would capture nulls.
    /// </summary>
    public static readonly IReadOnlyList<Seccion> DeAbajo = [MiLicencia, Ayuda];

    /// <summary>
    /// Todas las secciones: primero las principales y después las de abajo.
    /// </summary>
    public static IEnumerable<Seccion> Todas =>
        Principales.Concat(DeAbajo);
}
