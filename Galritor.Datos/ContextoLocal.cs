/*
 * Maps the mail program's model onto a local SQLite file. The context is built from externally
 * supplied options, adds an interceptor on each configuration, and stores every DateTime through
 * shared converters. It declares each entity's table, keys, indexes and delete behaviour, and
 * registers Plegar as a built-in SQL function so LINQ queries can call it. Text names that must be
 * unique use NOCASE collation, so uniqueness ignores letter case. Custom contact fields are stored
 * as one JSON column and read back into a case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Galritor.Datos.Modelo;

namespace Galritor.Datos;

/// <summary>
/// El espejo local en un archivo SQLite. El texto se compara sin mayúsculas: la colación se aplica
/// por columna (NOCASE) y el plegado se amplía a cualquier expresión con la función
/// <see cref="Plegar"/>.
/// </summary>
public sealed partial class ContextoLocal : DbContext
{
    /// <summary>Colación que ignora mayúsculas y minúsculas.</summary>
    public const string SinMayusculas = "NOCASE";

    /// <summary>
    /// The options come from the caller; OnConfiguring still runs afterwards and adds the
    /// interceptor on top of them.
    /// </summary>
    public ContextoLocal(DbContextOptions<ContextoLocal> opciones) : base(opciones) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access rather than caching a set; the sets are
    /// grouped as model data, sending and tracking events, then settings and logs.
    /// </summary>
    public DbSet<Contacto> Contactos => Set<Contacto>();
    public DbSet<Lista> Listas => Set<Lista>();
    public DbSet<ContactoLista> ContactosListas => Set<ContactoLista>();
    public DbSet<CampoPersonalizado> CamposPersonalizados => Set<CampoPersonalizado>();
    public DbSet<Etiqueta> Etiquetas => Set<Etiqueta>();
    public DbSet<ContactoEtiqueta> ContactosEtiquetas => Set<ContactoEtiqueta>();
    public DbSet<Segmento> Segmentos => Set<Segmento>();
    public DbSet<Remitente> Remitentes => Set<Remitente>();
    public DbSet<Campana> Campanas => Set<Campana>();
    public DbSet<HorarioCampana> HorariosCampana => Set<HorarioCampana>();
    public DbSet<Mensaje> Mensajes => Set<Mensaje>();
    public DbSet<VersionMensaje> VersionesMensaje => Set<VersionMensaje>();
    public DbSet<Suscripcion> Suscripciones => Set<Suscripcion>();

    public DbSet<Envio> Envios => Set<Envio>();
    public DbSet<Apertura> Aperturas => Set<Apertura>();
    public DbSet<Clic> Clics => Set<Clic>();
    public DbSet<Baja> Bajas => Set<Baja>();
    public DbSet<Respuesta> Respuestas => Set<Respuesta>();
    public DbSet<Supresion> Supresiones => Set<Supresion>();
    public DbSet<Vetado> Vetados => Set<Vetado>();
    public DbSet<Borrado> Borrados => Set<Borrado>();

    public DbSet<Plantilla> Plantillas => Set<Plantilla>();
    public DbSet<Configuracion> Configuracion => Set<Configuracion>();
    public DbSet<DiaSinEnvio> DiasSinEnvio => Set<DiaSinEnvio>();
    public DbSet<RegistroEvento> Registro => Set<RegistroEvento>();
    public DbSet<FichaEmpresa> FichaEmpresa => Set<FichaEmpresa>();
    public DbSet<ProveedorPausado> ProveedoresPausados => Set<ProveedorPausado>();
    public DbSet<AvisoFreno> AvisosFreno => Set<AvisoFreno>();
    public DbSet<AltaRecibida> AltasRecibidas => Set<AltaRecibida>();

    /// <summary>Función del lado de SQLite declarada al modelo; fuera de una consulta la atiende
    /// <see cref="FuncionesSqlite"/> en proceso.</summary>
    public static string Plegar(string texto) => FuncionesSqlite.Plegar(texto);

    /// <summary>
    /// The interceptor is attached to every configuration of this context, whatever options the
    /// caller passed, so queries that emit plegar(...) always run on a connection configured
    /// through FuncionesSqlite.Instancia.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder o)
        => o.AddInterceptors(FuncionesSqlite.Instancia);

    protected override void ConfigureConventions(ModelConfigurationBuilder c)
    {
        // These conventions reach every DateTime and DateTime? property in all entities, including
        // keys such as DiaSinEnvio.Fecha, so no entity configures dates on its own.
        c.Properties<DateTime>().HaveConversion<FechaATicks>();
        c.Properties<DateTime?>().HaveConversion<FechaATicksNula>();
    }

    protected override void OnModelCreating(ModelBuilder m)
    {
        // IsBuiltIn makes EF emit the bare name plegar(...) with no schema; a query calling Plegar
        // is translated to SQL, and outside a query the static body runs in process.
        m.HasDbFunction(typeof(ContextoLocal).GetMethod(nameof(Plegar))!).HasName("plegar").IsBuiltIn();

        m.Entity<Contacto>(e =>
        {
            e.ToTable("Contactos");
            // NOCASE plus the unique index means addresses that differ only in case collide.
            // SQLite's NOCASE folds only ASCII letters, so accented capitals still count as
            // distinct.
            e.Property(x => x.Email).UseCollation(SinMayusculas).HasMaxLength(320).IsRequired();
            e.HasIndex(x => x.Email).IsUnique();
            e.Property(x => x.Idioma).HasMaxLength(2);
            e.Property(x => x.Nombre).HasMaxLength(200);
            e.Property(x => x.OrigenDato).HasMaxLength(100);
            // The dictionary is saved as a JSON string and rebuilt by Diccionario. The comparer
            // treats two dictionaries as equal when counts match and every pair of one is in the
            // other. For example, {"a":"1"} and {"a":"2"} have the same count, but Except leaves
            // the pair a/1, so the change is detected. The snapshot copies into a new
            // case-insensitive dictionary, so later edits to the entity's instance are seen as
            // changes.
            e.Property(x => x.Personalizados)
                .HasConversion(v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                               v => Diccionario(v),
                               new ValueComparer<Dictionary<string, string>>(
                                   (a, b) => a!.Count == b!.Count && !a.Except(b).Any(),
                                   v => v.Count, v => new(v, StringComparer.OrdinalIgnoreCase)))
                .HasColumnName("Personalizados");
        });

        m.Entity<Lista>(e =>
        {
            e.ToTable("Listas");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(100).IsRequired();
            e.HasIndex(x => x.Nombre).IsUnique();
        });

        m.Entity<ContactoLista>(e =>
        {
            e.ToTable("ContactosListas");
            // The composite key allows a contact in a list only once. The reverse index below
            // serves lookups that start from the list.
            e.HasKey(x => new { x.IdContacto, x.IdLista });
            e.HasIndex(x => new { x.IdLista, x.IdContacto });
            // Deleting either a contact or a list removes its membership rows.
            e.HasOne<Contacto>(x => x.Contacto).WithMany(c => c.Listas)
                .HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Lista>(x => x.Lista).WithMany(l => l.Contactos)
                .HasForeignKey(x => x.IdLista).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<CampoPersonalizado>(e =>
        {
            e.ToTable("CamposPersonalizados");
            e.Property(x => x.Clave).UseCollation(SinMayusculas).HasMaxLength(40).IsRequired();
            e.HasIndex(x => x.Clave).IsUnique();
        });

        m.Entity<Etiqueta>(e =>
        {
            e.ToTable("Etiquetas");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(60).IsRequired();
            e.HasIndex(x => x.Nombre).IsUnique();
        });

        m.Entity<ContactoEtiqueta>(e =>
        {
            e.ToTable("ContactosEtiquetas");
            e.HasKey(x => new { x.IdContacto, x.IdEtiqueta });
            e.HasIndex(x => new { x.IdEtiqueta, x.IdContacto });
            e.HasOne<Contacto>(x => x.Contacto).WithMany(c => c.Etiquetas)
                .HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Etiqueta>(x => x.Etiqueta).WithMany(t => t.Contactos)
                .HasForeignKey(x => x.IdEtiqueta).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Segmento>(e =>
        {
            e.ToTable("Segmentos");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(100).IsRequired();
            e.HasIndex(x => x.Nombre).IsUnique();
        });

        m.Entity<Remitente>(e =>
        {
            e.ToTable("Remitentes");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(100).IsRequired();
            e.HasIndex(x => x.Nombre).IsUnique();
            // These members are not mapped and have no column; their values are not stored.
            e.Ignore(x => x.Dominio);
            e.Ignore(x => x.ClaveBuzon);
            e.Ignore(x => x.TieneBuzonConfigurado);
            e.Property(x => x.Proveedor).HasMaxLength(40);
        });

        m.Entity<Campana>(e =>
        {
            e.ToTable("Campanas");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(150).IsRequired();
            e.HasIndex(x => x.Nombre).IsUnique();
            e.Property(x => x.IdiomaPorDefecto).HasMaxLength(2);
            // Deleting a Remitente keeps its campaigns and sets their IdRemitente to null.
            e.HasOne<Remitente>(x => x.Remitente).WithMany()
                .HasForeignKey(x => x.IdRemitente).OnDelete(DeleteBehavior.SetNull);
            e.Property(x => x.CodigoAltas).HasMaxLength(10);
            // SQLite unique indexes accept several NULLs, so many campaigns may have no
            // CodigoAltas, but set codes must differ.
            e.HasIndex(x => x.CodigoAltas).IsUnique();
            e.Property(x => x.UrlGraciasAltas).HasMaxLength(500);
        });
        m.Entity<HorarioCampana>(e =>
        {
            // The check uses the property name as the column name and limits DiaSemana to 1–7.
            // With the key on the next line, a campaign has at most one schedule row per weekday.
            e.ToTable("HorariosCampana", t => t.HasCheckConstraint("CK_Horarios_Dia",
                $"{nameof(HorarioCampana.DiaSemana)} BETWEEN 1 AND 7"));
            e.HasKey(x => new { x.IdCampana, x.DiaSemana });
            e.Ignore(x => x.UsaHorarioGeneral);
            e.HasOne<Campana>().WithMany(c => c.Horarios)
                .HasForeignKey(x => x.IdCampana).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Mensaje>(e =>
        {
            e.ToTable("Mensajes");
            e.Property(x => x.Orden).HasMaxLength(20).IsRequired();
            e.Property(x => x.Variante).HasMaxLength(1);
            // This index is not unique, so two messages in one campaign may share the same Orden.
            e.HasIndex(x => new { x.IdCampana, x.Orden });
            e.HasOne<Campana>(x => x.Campana).WithMany(c => c.Mensajes)
                .HasForeignKey(x => x.IdCampana).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<VersionMensaje>(e =>
        {
            e.ToTable("VersionesMensaje");
            e.Property(x => x.Idioma).HasMaxLength(2).IsRequired();
            // A message has at most one version per two-letter language code.
            e.HasIndex(x => new { x.IdMensaje, x.Idioma }).IsUnique();
            e.HasOne<Mensaje>().WithMany(x => x.Versiones)
                .HasForeignKey(x => x.IdMensaje).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Suscripcion>(e =>
        {
            e.ToTable("Suscripciones");
            e.HasKey(x => new { x.IdContacto, x.IdCampana });
            // The index leads with IdCampana and Activa so a campaign's active subscribers can be
            // read from the index, with IdContacto already in it.
            e.HasIndex(x => new { x.IdCampana, x.Activa, x.IdContacto });
            e.HasOne<Contacto>(x => x.Contacto).WithMany(c => c.Suscripciones)
                .HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Campana>(x => x.Campana).WithMany()
                .HasForeignKey(x => x.IdCampana).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Envio>(e =>
        {
            e.ToTable("Envios");
            e.Property(x => x.Email).HasMaxLength(320).IsRequired();
            e.Property(x => x.Token).HasMaxLength(22).IsRequired();
            e.HasIndex(x => x.Token).IsUnique();
            // A given message can be sent to a given contact only once. The token is also unique
            // across all sends.
            e.HasIndex(x => new { x.IdMensaje, x.IdContacto }).IsUnique();
            e.HasIndex(x => new { x.Estado, x.IdRemitente });
            e.HasIndex(x => new { x.IdContacto, x.IdCampana, x.Estado });
            // These filtered indexes cover only rows with a FechaEnvio, so pending sends add no
            // entries. A query must repeat the same non-null condition for SQLite to use them.
            e.HasIndex(x => new { x.IdRemitente, x.FechaEnvio }).HasFilter("FechaEnvio IS NOT NULL");
            e.HasIndex(x => new { x.Dominio, x.FechaEnvio }).HasFilter("FechaEnvio IS NOT NULL");
            e.HasIndex(x => new { x.IdCampana, x.FechaEnvio }).HasFilter("FechaEnvio IS NOT NULL");
            e.HasIndex(x => x.MessageId).HasFilter("MessageId IS NOT NULL");
            e.HasOne<Contacto>().WithMany().HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.Cascade);
            // Restrict rejects deleting a Mensaje that still has sends. Because Campana cascades
            // to Mensajes, deleting a campaign whose messages have sends is rejected too. Deleting
            // a contact removes its sends, and their opens and clicks cascade from Envio.
            e.HasOne<Mensaje>().WithMany().HasForeignKey(x => x.IdMensaje).OnDelete(DeleteBehavior.Restrict);
        });

        m.Entity<Apertura>(e =>
        {
            e.ToTable("Aperturas");
            e.HasIndex(x => new { x.IdEnvio, x.Fecha });
            e.HasOne<Envio>().WithMany().HasForeignKey(x => x.IdEnvio).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Clic>(e =>
        {
            e.ToTable("Clics");
            e.Property(x => x.Url).HasMaxLength(2000).IsRequired();
            e.HasIndex(x => new { x.IdEnvio, x.Fecha });
            e.HasOne<Envio>().WithMany().HasForeignKey(x => x.IdEnvio).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Baja>(e =>
        {
            e.ToTable("Bajas");
            e.HasIndex(x => x.Fecha);
            e.HasIndex(x => x.IdContacto);
        });

        m.Entity<Respuesta>(e =>
        {
            e.ToTable("Respuestas");
            e.HasIndex(x => x.MessageId).IsUnique();
            e.HasIndex(x => x.IdContacto);
            e.HasOne<Contacto>().WithMany().HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Supresion>(e =>
        {
            e.ToTable("Supresiones");
            e.Property(x => x.EmailNorm).HasMaxLength(320).IsRequired();
            // EmailNorm has no NOCASE collation, so uniqueness and lookups compare the stored text
            // exactly.
            e.HasIndex(x => x.EmailNorm).IsUnique();
        });

        m.Entity<Vetado>(e =>
        {
            e.ToTable("Vetados");
            e.Property(x => x.Huella).HasMaxLength(64).IsRequired();
            e.HasIndex(x => x.Huella).IsUnique();
        });

        m.Entity<Borrado>(e =>
        {
            e.ToTable("Borrados");
            e.HasIndex(x => x.Referencia);
        });

        m.Entity<Plantilla>(e =>
        {
            e.ToTable("Plantillas");
            e.Property(x => x.Nombre).UseCollation(SinMayusculas).HasMaxLength(100).IsRequired();
            e.Property(x => x.Idioma).HasMaxLength(2).IsRequired();
            e.Property(x => x.Asunto).HasMaxLength(250);
            e.Property(x => x.Preheader).HasMaxLength(250);
            e.HasIndex(x => x.Nombre).IsUnique();
        });

        m.Entity<Configuracion>(e =>
        {
            e.ToTable("Configuracion");
            // Settings are keyed by the Clave string itself, so writing an existing key must
            // update that row rather than add a new one.
            e.HasKey(x => x.Clave);
            e.Property(x => x.Clave).HasMaxLength(100);
        });

        m.Entity<DiaSinEnvio>(e =>
        {
            e.ToTable("DiasSinEnvio");
            // The date is the whole key, stored through the shared DateTime converter, so each
            // distinct stored value is one entry.
            e.HasKey(x => x.Fecha);
        });

        m.Entity<RegistroEvento>(e =>
        {
            e.ToTable("Registro");
            e.Property(x => x.Nivel).HasMaxLength(10);
            e.Property(x => x.Texto).HasMaxLength(2000);
            e.HasIndex(x => x.Fecha);
        });

        m.Entity<FichaEmpresa>(e =>
        {
            e.ToTable("FichaEmpresa");
            // The key is never generated, so the caller must set Id before inserting.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Ignore(x => x.Completa);
            e.Ignore(x => x.DireccionCompleta);
        });

        m.Entity<ProveedorPausado>(e =>
        {
            e.ToTable("ProveedoresPausados");
            // One row per Dominio; pausing a domain that is already present collides on the key.
            e.HasKey(x => x.Dominio);
        });

        m.Entity<AvisoFreno>(e =>
        {
            e.ToTable("AvisosFreno");
            e.HasIndex(x => x.Fecha);
        });

        m.Entity<AltaRecibida>(e =>
        {
            e.ToTable("AltasRecibidas");
            // Deleting a campaign or a contact keeps the received sign-up and only clears the
            // matching Id, so these rows outlive what they point to.
            e.HasOne<Campana>().WithMany().HasForeignKey(x => x.IdCampana).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<Contacto>().WithMany().HasForeignKey(x => x.IdContacto).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => new { x.IdCampana, x.Id });
            e.HasIndex(x => x.EmailNorm);
        });
    }

    /// <summary>
    /// Null or empty text gives an empty dictionary, and the JSON literal null deserializes to null
    /// and falls back to new(). The result is always copied into an OrdinalIgnoreCase dictionary,
    /// so stored keys that differ only in case, such as "Ciudad" and "ciudad", make the copy throw
    /// ArgumentException.
    /// </summary>
    private static Dictionary<string, string> Diccionario(string? json)
        => new(string.IsNullOrEmpty(json)
                 ? new Dictionary<string, string>()
                 : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(),
               StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A Utc value is returned as is and a Local value is converted. Unspecified is only relabelled
    /// as Utc with the clock value unchanged, so 10:00 Unspecified becomes 10:00 UTC, not a shifted
    /// time.
    /// </summary>
    private static DateTime Utc(DateTime f) => f.Kind switch
    {
        DateTimeKind.Utc   => f,
        DateTimeKind.Local => f.ToUniversalTime(),
        _                  => DateTime.SpecifyKind(f, DateTimeKind.Utc),
    };
}
