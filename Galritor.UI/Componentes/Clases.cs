namespace Galritor.UI.Componentes;

/// <summary>Piezas chicas que los componentes usan dos o más veces. No es público a propósito: son detalles del dibujo, y nadie fuera de los componentes tiene por qué conocerlos.</summary>
internal static class Clases
{
    /// <summary>Junta clases de CSS separándolas con un espacio y sin dejar huecos cuando un trocito viene vacío. Escribir <c>"sz-caja " + Clase + " sz-peligro"</c> a mano hubiera dejado un espacio doble cada vez que <c>Clase</c> no se hubiera dado.</summary>
    public static string Une(params string?[] clases) =>
        string.Join(' ', clases.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>El sufijo que el CSS usa para cada <see cref="Tono"/>, todo minúsculas. Está en un solo sitio para que dos componentes no acaben con dos sufijos distintos para el mismo tono.</summary>
    public static string Sufijo(Tono tono) => tono switch
    {
        Tono.Bien => "bien",
        Tono.Cuidado => "cuidado",
        Tono.Peligro => "peligro",
        Tono.Info => "info",
        Tono.Acento => "acento",
        _ => "neutro",
    };

    /// <summary>El icono por defecto de cada tono, para que los mensajes se expliquen igual en todos los sitios.</summary>
    public static string IconoDe(Tono tono) => tono switch
    {
        Tono.Bien => "circle-check",
        Tono.Cuidado => "triangle-alert",
        Tono.Peligro => "octagon-x",
        // `Info` y lo que no es ninguno de los de arriba: un mensaje neutro, el icono que lo dice sin adornar.
        _ => "info",
    };
}
