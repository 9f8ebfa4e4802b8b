/*
 * Imports a table of contacts in two steps, first analysing and then writing. Adivinar proposes a
 * column-to-field mapping from normalized header titles and, if no Email column is found, falls
 * back to a column holding '@'. AnalizarAsync classifies each data row against stored contacts,
 * suppressed addresses and vetoed fingerprints. It can also check the domains of new rows, and it
 * counts how many rows would exceed the plan's free room. ImportarAsync re-reads the same
 * exclusions, so changes made between the two calls still count, then picks the rows to create and
 * trims them to the free room. It inserts them in transactional chunks and adds both new and
 * already existing contacts to the chosen or newly created list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Core.Seguridad;
using Galritor.Textos;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Galritor.Core.Importacion;

/// Analiza una tabla, compara con la base y vuelca lo válido. Dos fases separadas
/// (analizar/importar) para que el asistente muestre antes qué va a pasar.
public sealed class Importador(
    ContextoLocal bd,
    TimeProvider reloj,
    IPlanActual plan,
    ComprobadorDominio? dominios = null)
{
    /// <summary>
    /// Number of data rows returned by VistaPrevia.
    /// </summary>
    public const int FilasVistaPrevia = 12;
    /// <summary>
    /// Rows per transaction when creating contacts, and ids per list-insert statement.
    /// </summary>
    private const int Bloque = 2000;

    /// Primeras filas tal cual, para que el usuario vea qué va a importar.
    public static IReadOnlyList<string[]> VistaPrevia(TablaImportada t, bool primeraLineaTitulos)
        => t.Datos(primeraLineaTitulos).Take(FilasVistaPrevia).ToList();

    // --- Sugerencia inicial del mapeado ---------------------------------------

    /// columna → campo propuesto. Arranca de los encabezados (acepta muchas variantes
    /// reales); si no cuadran, se miran los datos para localizar el correo.
    public static Dictionary<int, string> Adivinar(
        TablaImportada t, bool primeraLineaTitulos, IEnumerable<CampoPersonalizado>? campos = null)
    {
        var map = new Dictionary<int, string>();
        // An empty table gives an empty map, which also avoids reading row 0 as titles when it
        // does not exist.
        if (t.Filas.Count == 0) return map;

        if (primeraLineaTitulos)
        {
            // A custom field matches a title by either its normalized key or its normalized name.
            // When two fields normalize to the same text, the first one wins. Empty normalized
            // forms are dropped.
            var personalizados = (campos ?? [])
                .SelectMany(c => new[]
                {
                    (Normalizar(c.Clave), c.Clave),
                    (Normalizar(c.Nombre), c.Clave),
                })
                .Where(x => x.Item1.Length > 0)
                .GroupBy(x => x.Item1)
                .ToDictionary(g => g.Key, g => g.First().Item2);
            // Titles come from row 0, normalized the same way as the alias keys.
            var titulos = Enumerable.Range(0, t.Columnas)
                .Select(i => Normalizar(t.Celda(0, i))).ToList();
            // These two flags change how a generic "name" column is read, in the loop below.
            bool hayPrimerNombre = titulos.Any(PrimerosNombres.Contains);
            bool hayApellidos = titulos.Any(x => Alias.TryGetValue(x, out var campoAlias) && campoAlias == "Apellidos");
            for (int i = 0; i < titulos.Count; i++)
            {
                var titulo = titulos[i];
                if (titulo.Length == 0) continue;
                string? campo = null;
                // Priority runs from first-name titles to built-in aliases, then custom fields,
                // then any title containing an email word. With a first-name column present, a
                // "name" column becomes Apellidos, or stays unmapped if a surname column also
                // exists. For example, "Vorname", "Name", "Nachname" gives Nombre, nothing,
                // Apellidos.
                if (PrimerosNombres.Contains(titulo)) campo = "Nombre";
                else if (Alias.TryGetValue(titulo, out var a)) campo = a == "Nombre" && hayPrimerNombre ? (hayApellidos ? null : "Apellidos") : a;
                else if (personalizados.TryGetValue(titulo, out var clave)) campo = CampoImportacion.Personalizado(clave);
                else if (ContieneEmail(titulo)) campo = "Email";
                // Each field goes to one column only: the leftmost column that claims it keeps it.
                if (campo != null && !map.ContainsValue(campo)) map[i] = campo;
            }
        }

        // This fallback runs with or without titles. It overwrites whatever field that column
        // already had, so a column first mapped to Observaciones that holds an '@' becomes Email.
        if (!map.ContainsValue("Email") &&
            PrimeraConArroba(t, primeraLineaTitulos) is int cArroba)
            map[cArroba] = "Email";

        return map;
    }

    /// Código de idioma a partir de un código o del nombre del idioma
    /// («español», «es», «spanish»).
    public static string? IdiomaDe(string? valor)
        => Idiomas.Normalizar(valor) ?? NombresDeIdioma.GetValueOrDefault(Normalizar(valor));

    /// <summary>
    /// Keys are already in Normalizar's form (lowercase, no accents), so IdiomaDe can look up
    /// Normalizar(valor) directly. This table is consulted only when Idiomas.Normalizar does not
    /// recognize the value.
    /// </summary>
    private static readonly Dictionary<string, string> NombresDeIdioma = new(StringComparer.Ordinal)
    {
        ["espanol"] = "es", ["castellano"] = "es", ["spanish"] = "es",
        ["espagnol"] = "es", ["spagnolo"] = "es", ["spanisch"] = "es",
        ["ingles"] = "en", ["english"] = "en", ["anglais"] = "en",
        ["inglese"] = "en", ["englisch"] = "en",
        ["frances"] = "fr", ["french"] = "fr", ["francais"] = "fr",
        ["francese"] = "fr", ["franzosisch"] = "fr",
        ["italiano"] = "it", ["italian"] = "it", ["italien"] = "it",
        ["italienisch"] = "it",
        ["aleman"] = "de", ["german"] = "de", ["allemand"] = "de",
        ["tedesco"] = "de", ["deutsch"] = "de",
    };

    /// <summary>
    /// Scans the first 20 data rows, reading each row left to right. The first cell with '@'
    /// decides, so an early row beats a column further left in a later row.
    /// </summary>
    private static int? PrimeraConArroba(TablaImportada t, bool primeraLineaTitulos)
    {
        foreach (var fila in t.Datos(primeraLineaTitulos).Take(20))
            for (int i = 0; i < fila.Length; i++)
                if (fila[i].Contains('@', StringComparison.Ordinal)) return i;
        return null;
    }

    /// <summary>
    /// A substring test on an already normalized title, so "emailpersonal" or "correo2" also count
    /// as email columns.
    /// </summary>
    private static bool ContieneEmail(string titulo)
        => titulo.Contains("email", StringComparison.Ordinal)
          || titulo.Contains("correo", StringComparison.Ordinal)
          || titulo.Contains("mail", StringComparison.Ordinal)
          || titulo.Contains("courriel", StringComparison.Ordinal);

    /// Minúsculas, sin acentos y solo letras y dígitos. «Teléfono » → «telefono».
    public static string Normalizar(string? texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the mark
        // is then dropped: "é" becomes "e".
        var sinAcentos = new string((texto ?? "")
            .Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray());
        // Only letters and digits survive, so "e-mail", "E mail" and "Email" all become "email".
        var sb = new StringBuilder(sinAcentos.Length);
        foreach (var c in sinAcentos)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (c == 'ß') sb.Append("ss");
        return sb.ToString();
    }

    // --- Análisis -------------------------------------------------------------

    private static readonly Dictionary<string, string> Alias = CrearAlias();
    /// <summary>
    /// Normalized titles meaning a given name. They are checked before Alias, so "nome" maps to
    /// Nombre here rather than being looked up as an alias.
    /// </summary>
    private static readonly HashSet<string> PrimerosNombres = new(StringComparer.Ordinal)
    {
        "primernombre", "nombredepila", "firstname", "givenname", "forename",
        "prenom", "nome", "nomedibattesimo", "vorname", "rufname"
    };

    /// <summary>
    /// Builds the normalized title → field table. Spellings that normalize alike collapse into one
    /// key, and a key listed for two fields keeps the later field.
    /// </summary>
    private static Dictionary<string, string> CrearAlias()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);

        // Titles are written naturally here and normalized on insertion, so they match normalized
        // sheet headers.
        void Añadir(string campo, params string[] titulos)
        {
            foreach (var t in titulos) d[Normalizar(t)] = campo;
        }

        Añadir("Email",
            "email", "e-mail", "mail", "correo", "correo electrónico",
            "email address", "e-mail address", "mail address", "dirección de correo", "dirección email",
            "courriel", "adresse email", "adresse e-mail", "adresse électronique",
            "posta elettronica", "indirizzo email", "e-mail-adresse", "mailadresse");

        Añadir("Nombre",
            "nombre", "nombre completo", "nombre y apellidos", "contacto",
            "name", "full name", "contact name", "nom complet",
            "nome completo", "nominativo", "contatto", "vollständiger name", "voller name");

        Añadir("Apellidos",
            "apellidos", "apellido", "primer apellido", "last name", "surname", "family name",
            "nom", "nom de famille", "cognome", "nachname", "familienname");

        Añadir("Empresa",
            "empresa", "compañía", "razón social", "negocio", "organización",
            "company", "company name", "organization", "organisation",
            "entreprise", "société", "raison sociale",
            "azienda", "ditta", "società", "ragione sociale", "firma", "unternehmen", "firmenname");

        Añadir("Cargo",
            "cargo", "puesto", "job title", "title", "position", "role",
            "poste", "fonction", "titre", "ruolo", "posizione", "qualifica",
            "funktion", "titel", "berufsbezeichnung");

        Añadir("Telefono",
            "teléfono", "tel", "tfno", "móvil", "celular", "phone", "phone number", "mobile",
            "téléphone", "portable", "cellulare", "numero di telefono",
            "telefon", "handy", "mobil", "telefonnummer");

        Añadir("Ciudad",
            "ciudad", "localidad", "población", "municipio", "city", "town",
            "ville", "localité", "città", "comune", "località", "stadt", "ort");

        Añadir("Pais",
            "país", "country", "pays", "paese", "nazione", "land");

        Añadir("Web",
            "web", "sitio web", "página web", "website", "url", "site web", "site internet",
            "sito web", "webseite", "homepage", "internetseite");

        Añadir("Idioma",
            "idioma", "language", "lang", "langue", "lingua", "sprache");

        Añadir("Observaciones",
            "observaciones", "notas", "comentarios", "notes", "comments",
            "remarques", "commentaires", "note", "commenti",
            "bemerkungen", "notizen", "anmerkungen");
        return d;
    }

    // --- Importación ----------------------------------------------------------

    /// Clasifica cada fila; <c>progreso</c> recibe el número de filas analizadas.
    public async Task<AnalisisImportacion> AnalizarAsync(
        TablaImportada t, OpcionesImportacion op,
        IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        // With no Email mapping, FirstOrDefault returns a default pair whose Value is null.
        var emailCol = op.Mapeo.FirstOrDefault(m => m.Value == "Email");
        if (emailCol.Value == null) throw new ImportacionSinEmailException();

        var a = new AnalisisImportacion();
        // All stored addresses are loaded once, so each row costs a dictionary lookup instead of a
        // query. The ordinal comparer means matches are exact on the normalized form.
        var existentes = await bd.Contactos.AsNoTracking()
            .Select(c => new { c.EmailNorm, c.Id })
            .ToDictionaryAsync(c => c.EmailNorm, c => c.Id, StringComparer.Ordinal, ct);
        var (suprimidos, vetados) = await DescartesAsync(ct);

        // Holds the normalized addresses already accepted from this file. Only rows that reach
        // that check are added, so the first valid copy keeps its class and later copies become
        // Duplicada.
        var enArchivo = new HashSet<string>(StringComparer.Ordinal);
        // With a title row, the first data row gets 2, matching its position in the sheet.
        int linea = op.PrimeraLineaTitulos ? 1 : 0;
        foreach (var fila in t.Datos(op.PrimeraLineaTitulos))
        {
            linea++;
            var f = new FilaImportacion { Linea = linea };
            // Columns beyond the row's length and empty cells are skipped, so Valores holds only
            // non-empty values.
            foreach (var (clave, campo) in op.Mapeo)
                if (clave < fila.Length && fila[clave].Length > 0)
                    f.Valores[campo] = fila[clave];
            // A row with no Email value gets "".
            f.Email = f.Valores.GetValueOrDefault("Email", "").Trim();
            f.EmailNorm = ValidadorEmail.Normalizar(f.Email);
            var c = ValidadorEmail.Validar(f.Email);
            f.Problema = c.Problema;
            f.Sugerencia = c.Sugerencia;
            f.Generico = c.EsGenerico;

            // The first matching branch decides. Because duplicates are checked before
            // suppressions and existing contacts, a second copy of an address already stored is
            // Duplicada, not Existente. The Count test skips hashing when nothing is vetoed.
            if (vetados.Count > 0 && f.EmailNorm.Length > 0
                && vetados.Contains(Huellas.De(f.EmailNorm)))
            {
                // Se descarta antes de comparar con nada: ni suprimidos ni existentes.
                // No exportar y no tenerlo es el compromiso entero.
                f.Clase = ClaseFila.Vetada;
                // Clearing the address and values leaves no personal data of a vetoed person in
                // the analysis.
                f.EmailNorm = f.Email = "";
                f.Valores.Clear();
            }
            else if (c.Problema == ProblemaEmail.Errata_dominio)
            {
                // Un indicador, no una regla: se marca también si es válido o si ya
                // existe, para que la sugerencia pueda llegar a verse.
                f.Clase = ClaseFila.Errata;
            }
            else if (!c.Valido)
            {
                f.Clase = ClaseFila.Invalida;
            }
            else if (!enArchivo.Add(f.EmailNorm))
            {
                f.Clase = ClaseFila.Duplicada;
            }
            else if (suprimidos.Contains(f.EmailNorm))
            {
                f.Clase = ClaseFila.Suprimida;
            }
            else if (existentes.TryGetValue(f.EmailNorm, out int id))
            {
                f.Clase = ClaseFila.Existente;
                f.IdExistente = id;
            }
            else
            {
                f.Clase = ClaseFila.Nueva;
            }

            a.Filas.Add(f);
            // Reports every 1000 rows, with a final report after the loop.
            if (a.Filas.Count % 1000 == 0) progreso?.Report(a.Filas.Count);
        }

        // Only Nueva rows are checked. A domain missing from the result defaults to Contactable,
        // which leaves the row Nueva.
        if (op.ComprobarDominios && dominios != null)
        {
            var nuevos = a.Filas.Where(f => f.Clase == ClaseFila.Nueva).ToList();
            var estado = await dominios.ComprobarVariosAsync(
                nuevos.Select(f => ValidadorEmail.DominioDe(f.EmailNorm)), ct: ct);
            foreach (var f in nuevos)
            {
                var e = estado.GetValueOrDefault(ValidadorEmail.DominioDe(f.EmailNorm),
                    EstadoDominio.Contactable);
                if (e is EstadoDominio.SinCorreo or EstadoDominio.NoExiste)
                    f.Clase = ClaseFila.DominioSinCorreo;
                else if (e == EstadoDominio.Desconocido)
                    f.Clase = ClaseFila.DominioSinComprobar;
            }
        }

        // Contar cuántos de los que entrarían no caben.
        int plazas = await new GestorContactos(bd, reloj, plan).HuecoAsync(ct);
        // Counts the same rows ImportarAsync would try to create. For example, 150 candidates with
        // 100 free places give NoCaben 50, and more places than candidates give 0.
        int entrarian = a.Filas.Count(f => f.Clase == ClaseFila.Nueva
            || (op.ImportarDudosas && f.Dudosa)
            || (op.CorregirErratas && f.Clase == ClaseFila.Errata));
        a.NoCaben = Math.Max(0, entrarian - plazas);
        progreso?.Report(a.Filas.Count);
        return a;
    }

    /// Importa lo que el análisis considera nuevo y, si hay lista, lo mete en ella.
    public async Task<InformeImportacion> ImportarAsync(
        AnalisisImportacion a, OpcionesImportacion op,
        IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        // Import is refused unless a legal basis is declared and both origin and basis are
        // non-blank.
        if (!op.DeclaraBaseLegal || string.IsNullOrWhiteSpace(op.Origen) || string.IsNullOrWhiteSpace(op.BaseLegal))
            throw new ImportacionSinBaseLegalException();

        // Counters start from the analysis classes. Corrected typos that turn out vetoed,
        // suppressed or already stored add to them below.
        var informe = new InformeImportacion
        {
            Invalidas = a.Cuantas(ClaseFila.Invalida),
            Duplicadas = a.Cuantas(ClaseFila.Duplicada),
            SaltadosPorBaja = a.Cuantas(ClaseFila.Suprimida),
            Vetados = a.Cuantas(ClaseFila.Vetada),
            SinCorreo = a.Cuantas(ClaseFila.DominioSinCorreo),
        };
        // Keeps up to five invalid addresses as examples, skipping rows with no address.
        informe.EjemplosInvalidas.AddRange(
            a.Filas.Where(f => f.Clase == ClaseFila.Invalida && f.Email.Length > 0)
                .Select(f => f.Email).Take(5));

        // The list is resolved, and possibly created, before any contact is inserted, even if none
        // end up created.
        informe.IdLista = await ListaAsync(op, ct);

        // Correos ya presentes en la base, para no crear duplicados.
        var aCrear = new List<FilaImportacion>();
        // Stored addresses and exclusions are read again here instead of reusing those from the
        // analysis.
        var yaEstan = (await bd.Contactos.AsNoTracking().Select(c => c.EmailNorm).ToListAsync(ct))
            .ToHashSet(StringComparer.Ordinal);
        var (suprimidos, vetados) = await DescartesAsync(ct);
        foreach (var f in a.Filas)
        {
            // A typo row without a suggestion is not corrected and falls through to the general
            // rule below.
            if (f.Clase == ClaseFila.Errata && op.CorregirErratas)
            {
                if (f.Sugerencia is { Length: > 0 })
                {
                    f.Email = f.Sugerencia.Contains('@', StringComparison.Ordinal)
                        ? f.Sugerencia : f.Email[..(f.Email.LastIndexOf('@') + 1)] + f.Sugerencia;
                    f.EmailNorm = ValidadorEmail.Normalizar(f.Email);
                    // The corrected address is a new value, so it is checked again against vetoes,
                    // suppressions and stored contacts.
                    if (vetados.Contains(Huellas.De(f.EmailNorm))) { informe.Vetados++; continue; }
                    if (suprimidos.Contains(f.EmailNorm)) { informe.SaltadosPorBaja++; continue; }
                    if (yaEstan.Contains(f.EmailNorm)) { informe.Duplicadas++; continue; }
                    informe.ErratasCorregidas++;
                    aCrear.Add(f);
                    continue;
                }
            }
            // Other rows enter only if Nueva, or if they are doubtful and doubtful rows are
            // allowed. Doubtful rows left out are counted.
            bool pasa = f.Clase == ClaseFila.Nueva
                || (op.ImportarDudosas && f.Dudosa);
            if (pasa) aCrear.Add(f);
            else if (f.Dudosa) informe.DudosasApartadas++;
        }
        // El mismo correo varias veces en el archivo solo cuenta como una vez.
        aCrear = aCrear
            .DistinctBy(f => f.EmailNorm)
            .Where(f => yaEstan.Add(f.EmailNorm))
            .ToList();

        // Free room is measured again. Overflow is cut in file order: 2500 candidates with 2000
        // places keep the first 2000, and NoCaben is 500.
        int plazas = await new GestorContactos(bd, reloj, plan).HuecoAsync(ct);
        if (aCrear.Count > plazas)
        {
            informe.NoCaben = aCrear.Count - plazas;
            aCrear = aCrear.Take(plazas).ToList();
        }

        // One timestamp is shared by every contact and list entry of this import.
        var ahora = reloj.GetUtcNow().UtcDateTime;
        var idiomaPorDefecto = Idiomas.Normalizar(op.IdiomaPorDefecto);
        var nuevos = new List<int>(aCrear.Count);
        // Automatic change detection is off during bulk inserts and is restored in finally, even
        // on error or cancellation.
        bool autoDetectar = bd.ChangeTracker.AutoDetectChangesEnabled;
        bd.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            // Each chunk commits its contacts and list memberships together. A failure or
            // cancellation undoes only the current chunk, and earlier chunks stay stored.
            foreach (var bloque in aCrear.Chunk(Bloque))
            {
                await using var tx = await bd.Database.BeginTransactionAsync(ct);

                var contactos = bloque.Select(f => NuevoContacto(f, op, ahora, idiomaPorDefecto)).ToList();
                bd.Contactos.AddRange(contactos);
                // Saving fills in the generated Ids that the list insert below needs.
                await bd.SaveChangesAsync(ct);
                nuevos.AddRange(contactos.Select(c => c.Id));

                if (informe.IdLista is { } idLista)
                {
                    await AnadirAListaAsync(idLista, contactos.Select(c => c.Id), ahora, ct);
                }
                await tx.CommitAsync(ct);
                // Clearing the tracker after each commit stops tracked entities piling up across
                // chunks.
                bd.ChangeTracker.Clear();
                informe.Nuevos += contactos.Count;
                progreso?.Report(informe.Nuevos);
            }
        }
        finally
        {
            bd.ChangeTracker.AutoDetectChangesEnabled = autoDetectar;
        }

        // Los que ya existían también entran en la lista.
        var idsExistentes = a.Filas.Where(f => f.Clase == ClaseFila.Existente)
            .Select(f => f.IdExistente).Distinct().ToList();
        // These list inserts run per chunk outside any transaction. NOT EXISTS in
        // AnadirAListaAsync stops members already in the list from being added twice.
        informe.YaExistentes = idsExistentes.Count;
        if (informe.IdLista is { } idListaExistentes)
            foreach (var bloque in idsExistentes.Chunk(Bloque))
                await AnadirAListaAsync(idListaExistentes, bloque, ahora, ct);

        return informe;
    }

    /// <summary>
    /// An explicit list id wins. Otherwise a non-blank name, trimmed, reuses a list with exactly
    /// that name or creates one, and a blank name means no list.
    /// </summary>
    private async Task<int?> ListaAsync(OpcionesImportacion op, CancellationToken ct)
    {
        if (op.IdLista is { } id) return id;
        if (string.IsNullOrWhiteSpace(op.NuevaLista)) return null;
        string nombre = op.NuevaLista.Trim();
        var existente = await bd.Listas.FirstOrDefaultAsync(l => l.Nombre == nombre, ct);
        if (existente != null) return existente.Id;
        var lista = new Lista { Nombre = nombre, FechaCreacion = reloj.GetUtcNow().UtcDateTime };
        bd.Listas.Add(lista);
        await bd.SaveChangesAsync(ct);
        return lista.Id;
    }

    /// Los correos dados de baja y las huellas vetadas: lo que no entra aunque venga en el archivo.
    private async Task<(HashSet<string> Suprimidos, HashSet<string> Vetados)> DescartesAsync(CancellationToken ct) =>
        ((await bd.Supresiones.AsNoTracking().Select(s => s.EmailNorm).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal),
         (await bd.Vetados.AsNoTracking().Select(v => v.Huella).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal));

    /// Añade a la lista, en una sola sentencia, los contactos que aún no están en ella.
    private Task<int> AnadirAListaAsync(
        int idLista, IEnumerable<int> ids, DateTime ahora, CancellationToken ct)
    {
        // The ids travel as one JSON array and are expanded with SQLite's json_each. The
        // interpolated values become parameters, so each chunk is a single statement. FechaAlta is
        // stored as ticks.
        var lista = JsonSerializer.Serialize(ids);
        long ticks = ahora.Ticks;
        return bd.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO ContactosListas (IdContacto, IdLista, FechaAlta)
            SELECT value, {idLista}, {ticks} FROM json_each({lista})
             WHERE NOT EXISTS (SELECT 1 FROM ContactosListas CL WHERE CL.IdContacto = value AND CL.IdLista = {idLista});
            """, ct);
    }

    /// <summary>
    /// V returns null for a missing or empty value and otherwise cuts it to its limit: 200 by
    /// default, 50 for the phone, 20 for the language and 4000 for notes. A 60-character phone
    /// keeps its first 50.
    /// </summary>
    private static Contacto NuevoContacto(
        FilaImportacion f, OpcionesImportacion op, DateTime ahora, string idiomaPorDefecto)
    {
        string? V(string campo, int maximo = 200) =>
            f.Valores.TryGetValue(campo, out var v) && v.Length > 0
                ? (v.Length <= maximo ? v : v[..maximo]) : null;
        var c = new Contacto
        {
            Email = f.Email,
            EmailNorm = f.EmailNorm,
            Dominio = ValidadorEmail.DominioDe(f.EmailNorm),
            Nombre = V("Nombre"), Apellidos = V("Apellidos"), Empresa = V("Empresa"),
            Cargo = V("Cargo"), Telefono = V("Telefono", 50), Ciudad = V("Ciudad"),
            Pais = V("Pais"), Web = V("Web"), Observaciones = V("Observaciones", 4000),
            // El idioma puede venir como «es», «spanish» o «español»;
            // se acepta si se reconoce y, si no, se usa el idioma por defecto.
            Idioma = IdiomaDe(V("Idioma", 20)) ?? idiomaPorDefecto,
            Alta = ahora,
            Estado = EstadoContacto.Activo,
            Token = GestorContactos.NuevoToken(),
            OrigenDato = op.Origen.Trim(),
            BaseLegal = op.BaseLegal.Trim(),
            FechaConsentimiento = op.FechaConsentimiento,
        };
        // Destinations prefixed "Campo:" are stored as custom fields under the rest of the name,
        // cut to 500 characters.
        foreach (var (destino, valor) in f.Valores)
            if (destino.StartsWith("Campo:", StringComparison.Ordinal))
                c.Personalizados[destino["Campo:".Length..]] =
                    valor.Length <= 500 ? valor : valor[..500];
        return c;
    }
}
