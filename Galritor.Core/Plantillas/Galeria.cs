/*
 * Builds the ready-made sample emails and multi-step sequences offered to a manager. All wording
 * is resolved per language through TextosCore.En, using keys made from a prefix plus a suffix. A
 * CorreoEjemplo holds a key prefix, a layout name and an ordered list of pieces. PlantillaGaleria
 * and SecuenciaEjemplo wrap these emails with an id and icon, and take their name and description
 * keys from "Galeria." or "Secuencia." plus the id. Galeria keeps them in static lists that can be
 * searched by id.
 */
namespace Galritor.Core.Plantillas;

public sealed record CorreoEjemplo(string Base, string Diseno, IReadOnlyList<PiezaEjemplo> Piezas)
{
    /// <summary>
    /// Subject and preview text share the body's prefix, so Galeria.oferta gives the keys
    /// Galeria.oferta.Asunto and Galeria.oferta.Preheader.
    /// </summary>
    public string Asunto(string idioma) => TextosCore.En(idioma, Base + ".Asunto");
    public string Preheader(string idioma) => TextosCore.En(idioma, Base + ".Preheader");

    /// <summary>
    /// Each piece becomes one Bloque, kept in list order, with its text found under Base plus the
    /// piece key. Only Boton blocks receive urlBoton, and every other block gets null. For
    /// Reactivacion, this yields three blocks: Galeria.reactivacion.Texto, .Boton and .Texto2. Only
    /// the middle block carries the URL.
    /// </summary>
    public ContenidoCorreo Contenido(string idioma, string urlBoton) => new()
    {
        Diseno = Diseno,
        Bloques = Piezas.Select(p => new Bloque(
            p.Tipo,
            TextosCore.En(idioma, Base + "." + p.Clave),
            p.Tipo == TipoBloque.Boton ? urlBoton : null)).ToList()
    };
}

/// <summary>
/// Una plantilla de la galería que el gestor instala en un clic.
/// </summary>
public sealed record PlantillaGaleria(string Id, string Icono, CorreoEjemplo Correo)
{
    public string Nombre(string idioma) => TextosCore.En(idioma, "Galeria." + Id + ".Nombre");
    public string Descripcion(string idioma) => TextosCore.En(idioma, "Galeria." + Id + ".Descripcion");
}

public sealed record PasoSecuencia(CorreoEjemplo Correo, int DiasDeEspera);

public sealed record SecuenciaEjemplo(string Id, string Icono, IReadOnlyList<PasoSecuencia> Pasos)
{
    public string Nombre(string idioma) => TextosCore.En(idioma, "Secuencia." + Id + ".Nombre");
    public string Descripcion(string idioma) => TextosCore.En(idioma, "Secuencia." + Id + ".Descripcion");
    /// <summary>
    /// Total span of the sequence is the sum of every step's wait. For presentacion this is 3+4+7+0
    /// = 14 days.
    /// </summary>
    public int Dias => Pasos.Sum(p => p.DiasDeEspera);
}

/// <summary>
/// Plantillas y secuencias de ejemplo para lo que el gestor no tiene todavía
/// cuando se da de alta y su cuenta está vacía.
/// </summary>
public static class Galeria
{
    private static PiezaEjemplo P(TipoBloque t, string clave) => new(t, clave);

    /// <summary>
    /// A single text block in the "carta" layout, so Carta("seguimiento") reads its body from
    /// Galeria.seguimiento.Texto.
    /// </summary>
    private static CorreoEjemplo Carta(string id) => new(
        "Galeria." + id, "carta", [P(TipoBloque.Texto, "Texto")]);

    /// <summary>
    /// Keys for later sequence steps use the prefix Secuencia.{secuencia}.{n}. With no pieces
    /// given, the step falls back to one Texto block. For example, Paso("bienvenida", 2) reads
    /// Secuencia.bienvenida.2.Texto.
    /// </summary>
    private static CorreoEjemplo Paso(string secuencia, int n, params PiezaEjemplo[] piezas) => new(
        $"Secuencia.{secuencia}.{n}", "carta", piezas.Length == 0 ? [P(TipoBloque.Texto, "Texto")] : piezas);

    public static readonly PlantillaGaleria CartaSencilla = new ("carta", "mail", Carta("carta"));
    public static readonly PlantillaGaleria Seguimiento   = new ("seguimiento", "reply", Carta("seguimiento"));

    public static readonly PlantillaGaleria Reactivacion = new ("reactivacion", "rotate-ccw", new (
        "Galeria.reactivacion", "carta", [P(TipoBloque.Texto, "Texto"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")]));

    public static readonly PlantillaGaleria Novedad = new ("novedad", "sparkles", new (
        "Galeria.novedad", "marca", [P(TipoBloque.Titulo, "Titulo"), P(TipoBloque.Texto, "Texto"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")]));

    public static readonly PlantillaGaleria Oferta = new ("oferta", "tag", new (
        "Galeria.oferta", "marca", [P(TipoBloque.Titulo, "Titulo"), P(TipoBloque.Texto, "Texto"), P(TipoBloque.Destacado, "Destacado"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")]));

    public static readonly PlantillaGaleria Evento = new ("evento", "calendar", new (
        "Galeria.evento", "marca", [P(TipoBloque.Titulo, "Titulo"), P(TipoBloque.Texto, "Texto"), P(TipoBloque.Destacado, "Destacado"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")]));

    public static readonly PlantillaGaleria Bienvenida = new ("bienvenida", "house", new (
        "Galeria.bienvenida", "marca", [P(TipoBloque.Titulo, "Titulo"), P(TipoBloque.Texto, "Texto"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")]));

    public static readonly PlantillaGaleria Boletin = new ("boletin", "layout-template", new (
        "Galeria.boletin", "marca", [P(TipoBloque.Titulo, "Titulo"), P(TipoBloque.Texto, "Texto"), P(TipoBloque.Subtitulo, "Subtitulo1"), P(TipoBloque.Texto, "Texto2"), P(TipoBloque.Subtitulo, "Subtitulo2"), P(TipoBloque.Texto, "Texto3"), P(TipoBloque.Boton, "Boton")]));

    public static IReadOnlyList<PlantillaGaleria> Plantillas { get; } =
    [CartaSencilla, Seguimiento, Reactivacion, Novedad, Oferta, Evento, Bienvenida, Boletin];

    /// <summary>
    /// The first step of each sequence reuses a gallery template's email, so its texts come from
    /// Galeria keys. The step numbers passed to Paso therefore start at 2. Each sequence ends with
    /// a wait of 0, which gives totals of 14, 7, 14 and 7 days.
    /// </summary>
    public static IReadOnlyList<SecuenciaEjemplo> Secuencias { get; } =
    [
        new ("presentacion", "send",
        [
            new PasoSecuencia(CartaSencilla.Correo, 3),
            new PasoSecuencia(Paso("presentacion", 2), 4),
            new PasoSecuencia(Paso("presentacion", 3), 7),
            new PasoSecuencia(Paso("presentacion", 4), 0),
        ]),
        new SecuenciaEjemplo("bienvenida", "house",
        [
            new PasoSecuencia(Bienvenida.Correo, 2),
            new PasoSecuencia(Paso("bienvenida", 2), 5),
            new PasoSecuencia(Paso("bienvenida", 3), 0),
        ]),
        // La que rescata a quien se había ido.
        new SecuenciaEjemplo("reactivacion", "rotate-ccw",
        [
            new PasoSecuencia(Reactivacion.Correo, 7),
            new PasoSecuencia(Paso("reactivacion", 2), 7),
            new PasoSecuencia(Paso("reactivacion", 3), 0),
        ]),
        new SecuenciaEjemplo("evento", "calendar",
        [
            new PasoSecuencia(Evento.Correo, 5),
            new PasoSecuencia(Paso("evento", 2, P(TipoBloque.Texto, "Texto"), P(TipoBloque.Boton, "Boton"), P(TipoBloque.Texto, "Texto2")), 2),
            new PasoSecuencia(Paso("evento", 3), 0),
        ])
    ];

    /// <summary>
    /// The id match uses ordinal, case-sensitive string equality and returns the first hit. If no
    /// id matches, it returns null.
    /// </summary>
    public static PlantillaGaleria? Plantilla(string id) => Plantillas.FirstOrDefault(p => p.Id == id);
    public static SecuenciaEjemplo? Secuencia(string id) => Secuencias.FirstOrDefault(s => s.Id == id);
}
