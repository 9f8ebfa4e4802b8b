/*
 * Builds the initial SQLite schema through Entity Framework Core's migration API. Up first creates
 * every table with its columns, primary keys, foreign keys and one check constraint, then adds the
 * secondary indexes once all tables exist. Down drops every table again. Tables are created so
 * that each table a foreign key points to exists before the table holding that key, and Down drops
 * them in the reverse dependency order, referencing tables first. Timestamps are kept as 64-bit
 * integers, booleans and byte values as INTEGER, and DateOnly and decimal values as TEXT,
 * following the SQLite provider's type mapping.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galritor.Datos;

#nullable disable

namespace Galritor.Datos.Migraciones
{
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Standalone table with no foreign keys, so it can be created in any position.
            // IdCampana and IdRemitente are nullable integers with no constraint behind them, so
            // the database never checks them against Campanas or Remitentes, and they keep their
            // values after those rows are deleted. The Sqlite:Autoincrement annotation emits
            // AUTOINCREMENT, so SQLite never reuses the Id of a deleted row, even the highest one.
            migrationBuilder.CreateTable(
                name: "AvisosFreno",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Tipo = table.Column<byte>(type: "INTEGER", nullable: false),
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: true),
                    IdRemitente = table.Column<int>(type: "INTEGER", nullable: true),
                    Dominio = table.Column<string>(type: "TEXT", nullable: true),
                    Detalle = table.Column<string>(type: "TEXT", nullable: false),
                    Resuelto = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // An INTEGER primary key declared this way becomes SQLite's rowid alias, so
                    // lookups by Id go straight to the row without a separate index; the same
                    // holds for every single-column integer key below.
                    table.PrimaryKey("PK_AvisosFreno", x => x.Id);
                });

            // IdContacto and IdEnvio are nullable and carry no foreign key, so a row here survives
            // deletion of the contact or send it mentions and keeps the old id. Email and Origen
            // are required; Motivo may be null. Fecha and IdContacto get their own non-unique
            // indexes further down.
            migrationBuilder.CreateTable(
                name: "Bajas",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: true),
                    IdEnvio = table.Column<long>(type: "INTEGER", nullable: true),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Motivo = table.Column<string>(type: "TEXT", nullable: true),
                    Origen = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Bajas", x => x.Id);
                });

            // Holds only text fields and integer counters, with no foreign keys to any other
            // table. The five counters are NOT NULL, so an insert must supply a value for each,
            // zero included. Referencia gets a non-unique index later, so several rows may share
            // the same reference.
            migrationBuilder.CreateTable(
                name: "Borrados",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Referencia = table.Column<string>(type: "TEXT", nullable: false),
                    Huella = table.Column<string>(type: "TEXT", nullable: false),
                    Pista = table.Column<string>(type: "TEXT", nullable: false),
                    Solicitante = table.Column<string>(type: "TEXT", nullable: false),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Envios = table.Column<int>(type: "INTEGER", nullable: false),
                    Aperturas = table.Column<int>(type: "INTEGER", nullable: false),
                    Clics = table.Column<int>(type: "INTEGER", nullable: false),
                    Listas = table.Column<int>(type: "INTEGER", nullable: false),
                    Campanas = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Borrados", x => x.Id);
                });

            // Clave uses the NOCASE collation and later gets a unique index, so uniqueness ignores
            // letter case: "Sector" and "SECTOR" collide on insert. NOCASE folds only ASCII
            // letters, so "Ñ" and "ñ" still count as different. The maxLength of 40 lives in the
            // model only; SQLite stores longer TEXT without complaint.
            migrationBuilder.CreateTable(
                name: "CamposPersonalizados",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Clave = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false, collation: "NOCASE"),
                    Nombre = table.Column<string>(type: "TEXT", nullable: false),
                    Tipo = table.Column<byte>(type: "INTEGER", nullable: false),
                    Orden = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CamposPersonalizados", x => x.Id);
                });

            // Keyed directly by the string Clave instead of a numeric Id, so each key appears once
            // and inserting an existing key fails with a constraint error. The key uses SQLite's
            // default BINARY collation, so "Modo" and "modo" are distinct keys. Valor is nullable,
            // so a key can exist with no value.
            migrationBuilder.CreateTable(
                name: "Configuracion",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Valor = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Configuracion", x => x.Clave);
                });

            migrationBuilder.CreateTable(
                name: "Contactos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false, collation: "NOCASE"),
                    EmailNorm = table.Column<string>(type: "TEXT", nullable: false),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Apellidos = table.Column<string>(type: "TEXT", nullable: true),
                    Dominio = table.Column<string>(type: "TEXT", nullable: false),
                    Empresa = table.Column<string>(type: "TEXT", nullable: true),
                    Cargo = table.Column<string>(type: "TEXT", nullable: true),
                    Telefono = table.Column<string>(type: "TEXT", nullable: true),
                    Ciudad = table.Column<string>(type: "TEXT", nullable: true),
                    Pais = table.Column<string>(type: "TEXT", nullable: true),
                    Web = table.Column<string>(type: "TEXT", nullable: true),
                    Idioma = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    Observaciones = table.Column<string>(type: "TEXT", nullable: true),
                    Alta = table.Column<long>(type: "INTEGER", nullable: false),
                    Baja = table.Column<long>(type: "INTEGER", nullable: true),
                    MotivoBaja = table.Column<string>(type: "TEXT", nullable: true),
                    Estado = table.Column<byte>(type: "INTEGER", nullable: false),
                    RebotesDuros = table.Column<int>(type: "INTEGER", nullable: false),
                    RebotesBlandos = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimoRebote = table.Column<long>(type: "INTEGER", nullable: true),
                    UltimaApertura = table.Column<long>(type: "INTEGER", nullable: true),
                    UltimaAperturaHumana = table.Column<long>(type: "INTEGER", nullable: true),
                    UltimoClic = table.Column<long>(type: "INTEGER", nullable: true),
                    UltimaRespuesta = table.Column<long>(type: "INTEGER", nullable: true),
                    TotalEnvios = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalAperturas = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalClics = table.Column<int>(type: "INTEGER", nullable: false),
                    OrigenDato = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FechaConsentimiento = table.Column<long>(type: "INTEGER", nullable: true),
                    BaseLegal = table.Column<string>(type: "TEXT", nullable: true),
                    Token = table.Column<string>(type: "TEXT", nullable: false),
                    Personalizados = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Contactos is the principal for several tables created below. Deleting a
                    // contact cascades into Respuestas, ContactosEtiquetas, ContactosListas,
                    // Suscripciones and Envios, and through Envios into Aperturas and Clics. It
                    // sets AltasRecibidas.IdContacto to null. Bajas.IdContacto is left untouched.
                    table.PrimaryKey("PK_Contactos", x => x.Id);
                });

            // Keyed by a DateOnly that the provider writes as TEXT, so the table holds at most one
            // row per calendar date, and a second insert for the same date violates the key.
            // Origen is a required byte value stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "DiasSinEnvio",
                columns: table => new
                {
                    Fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    Origen = table.Column<byte>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the date itself, so equality lookups compare the stored text form
                    // of the date rather than a number.
                    table.PrimaryKey("PK_DiasSinEnvio", x => x.Fecha);
                });

            // Nombre is NOCASE and unique (index below), so "VIP" and "vip" cannot both exist.
            // Color is a plain required integer with no range check.
            migrationBuilder.CreateTable(
                name: "Etiquetas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false, collation: "NOCASE"),
                    Color = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Etiquetas", x => x.Id);
                });

            // This is the only Id column in the schema created without the Autoincrement
            // annotation. The column is still an INTEGER primary key, but SQLite's no-reuse
            // guarantee from AUTOINCREMENT does not apply to it. RazonSocial is the only required
            // text column. OcultarPieGalritor is a required boolean stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "FichaEmpresa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    RazonSocial = table.Column<string>(type: "TEXT", nullable: false),
                    NombreComercial = table.Column<string>(type: "TEXT", nullable: true),
                    Nif = table.Column<string>(type: "TEXT", nullable: true),
                    Direccion = table.Column<string>(type: "TEXT", nullable: true),
                    CodigoPostal = table.Column<string>(type: "TEXT", nullable: true),
                    Ciudad = table.Column<string>(type: "TEXT", nullable: true),
                    Provincia = table.Column<string>(type: "TEXT", nullable: true),
                    Pais = table.Column<string>(type: "TEXT", nullable: true),
                    EmailContacto = table.Column<string>(type: "TEXT", nullable: true),
                    Telefono = table.Column<string>(type: "TEXT", nullable: true),
                    Web = table.Column<string>(type: "TEXT", nullable: true),
                    LogoUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ColorPrincipal = table.Column<string>(type: "TEXT", nullable: true),
                    FirmaNombre = table.Column<string>(type: "TEXT", nullable: true),
                    FirmaCargo = table.Column<string>(type: "TEXT", nullable: true),
                    FirmaTelefono = table.Column<string>(type: "TEXT", nullable: true),
                    FirmaEmail = table.Column<string>(type: "TEXT", nullable: true),
                    OcultarPieGalritor = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FichaEmpresa", x => x.Id);
                });

            // Nombre is NOCASE, capped at 100 in the model only, and unique through
            // IX_Listas_Nombre. FechaCreacion is a required integer timestamp. Lists are linked to
            // contacts only through ContactosListas.
            migrationBuilder.CreateTable(
                name: "Listas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false, collation: "NOCASE"),
                    Descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Listas", x => x.Id);
                });

            // Html and Idioma are required, while Bloques, Asunto and Preheader are optional. The
            // 250 and 2 character limits are not enforced by SQLite, so longer values stored by
            // other means are kept whole. Nombre is NOCASE-unique like the other named catalogues.
            migrationBuilder.CreateTable(
                name: "Plantillas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false, collation: "NOCASE"),
                    Descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    Html = table.Column<string>(type: "TEXT", nullable: false),
                    Bloques = table.Column<string>(type: "TEXT", nullable: true),
                    Asunto = table.Column<string>(type: "TEXT", maxLength: 250, nullable: true),
                    Preheader = table.Column<string>(type: "TEXT", maxLength: 250, nullable: true),
                    Idioma = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Plantillas", x => x.Id);
                });

            // Keyed by the Dominio text with BINARY collation, so "Example.com" and "example.com"
            // would be two separate rows. Desde and Motivo are both required, so a row cannot
            // exist without a start time and a reason.
            migrationBuilder.CreateTable(
                name: "ProveedoresPausados",
                columns: table => new
                {
                    Dominio = table.Column<string>(type: "TEXT", nullable: false),
                    Desde = table.Column<long>(type: "INTEGER", nullable: false),
                    Motivo = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProveedoresPausados", x => x.Dominio);
                });

            // Nivel (10) and Texto (2000) declare maximum lengths, but SQLite neither truncates
            // nor rejects longer text; only the model knows the limits. IdEnvio is nullable with
            // no foreign key, so rows outlive deleted sends. Fecha is indexed below for range
            // scans.
            migrationBuilder.CreateTable(
                name: "Registro",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Nivel = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Texto = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Origen = table.Column<string>(type: "TEXT", nullable: true),
                    IdEnvio = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Registro", x => x.Id);
                });

            // Two independent groups of server settings:
            // Servidor/Puerto/Seguridad/Usuario/ContrasenaCifrada and the Imap* columns. Only
            // Servidor, EmailDe, NombreDe and ImapCarpeta are required text. Seguridad,
            // ImapSeguridad and Autenticacion are byte values. The limits and IntervaloMinSeg are
            // NOT NULL integers with no range check. CalentamientoInicio is a nullable DateOnly
            // stored as TEXT. PausadoPorFreno is a nullable timestamp.
            migrationBuilder.CreateTable(
                name: "Remitentes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false, collation: "NOCASE"),
                    NombreDe = table.Column<string>(type: "TEXT", nullable: false),
                    EmailDe = table.Column<string>(type: "TEXT", nullable: false),
                    EmailResponder = table.Column<string>(type: "TEXT", nullable: true),
                    EmailBajas = table.Column<string>(type: "TEXT", nullable: true),
                    Servidor = table.Column<string>(type: "TEXT", nullable: false),
                    Puerto = table.Column<int>(type: "INTEGER", nullable: false),
                    Seguridad = table.Column<byte>(type: "INTEGER", nullable: false),
                    Usuario = table.Column<string>(type: "TEXT", nullable: true),
                    ContrasenaCifrada = table.Column<string>(type: "TEXT", nullable: true),
                    Autenticacion = table.Column<byte>(type: "INTEGER", nullable: false),
                    Proveedor = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    CalentamientoInicio = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LimiteDiario = table.Column<int>(type: "INTEGER", nullable: false),
                    LimiteHorario = table.Column<int>(type: "INTEGER", nullable: false),
                    IntervaloMinSeg = table.Column<int>(type: "INTEGER", nullable: false),
                    Activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImapServidor = table.Column<string>(type: "TEXT", nullable: true),
                    ImapPuerto = table.Column<int>(type: "INTEGER", nullable: false),
                    ImapSeguridad = table.Column<byte>(type: "INTEGER", nullable: false),
                    ImapUsuario = table.Column<string>(type: "TEXT", nullable: true),
                    ImapContrasenaCifrada = table.Column<string>(type: "TEXT", nullable: true),
                    ImapCarpeta = table.Column<string>(type: "TEXT", nullable: false),
                    RevisarRebotes = table.Column<bool>(type: "INTEGER", nullable: false),
                    DetectarRespuestas = table.Column<bool>(type: "INTEGER", nullable: false),
                    PausadoPorFreno = table.Column<long>(type: "INTEGER", nullable: true),
                    MotivoPausa = table.Column<string>(type: "TEXT", nullable: true),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Remitentes is referenced only by Campanas, with SetNull. Deleting a sender
                    // clears Campanas.IdRemitente, but Envios.IdRemitente and
                    // AvisosFreno.IdRemitente have no constraint and keep the old id.
                    table.PrimaryKey("PK_Remitentes", x => x.Id);
                });

            // Definicion is a required text column; this schema places no structure on it. Nombre
            // is NOCASE and unique through IX_Segmentos_Nombre.
            migrationBuilder.CreateTable(
                name: "Segmentos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false, collation: "NOCASE"),
                    Definicion = table.Column<string>(type: "TEXT", nullable: false),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Segmentos", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Supresiones",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmailNorm = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Motivo = table.Column<string>(type: "TEXT", nullable: true),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Subida = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Supresiones", x => x.Id);
                });

            // Huella is capped at 64 in the model and made unique by IX_Vetados_Huella with BINARY
            // collation, so inserting the same value twice fails. All other text columns are
            // required.
            migrationBuilder.CreateTable(
                name: "Vetados",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Huella = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Pista = table.Column<string>(type: "TEXT", nullable: false),
                    Motivo = table.Column<string>(type: "TEXT", nullable: false),
                    Referencia = table.Column<string>(type: "TEXT", nullable: false),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Subido = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vetados", x => x.Id);
                });

            // The first table in Up with a foreign key, created after Contactos so the reference
            // resolves. IdEnvio is nullable and unconstrained, so it is not checked against
            // Envios. MessageId is required and unique through IX_Respuestas_MessageId, so
            // recording the same MessageId twice fails with a constraint error.
            migrationBuilder.CreateTable(
                name: "Respuestas",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdEnvio = table.Column<long>(type: "INTEGER", nullable: true),
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageId = table.Column<string>(type: "TEXT", nullable: false),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Asunto = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Respuestas", x => x.Id);
                    // Cascade means deleting a contact deletes all of its rows here in the same
                    // statement.
                    table.ForeignKey(
                        name: "FK_Respuestas_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Pure link table between Contactos and Etiquetas with no surrogate Id. It must come
            // after both principals in Up and be dropped before them in Down.
            migrationBuilder.CreateTable(
                name: "ContactosEtiquetas",
                columns: table => new
                {
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: false),
                    IdEtiqueta = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each tag to attach to a contact at most once; a
                    // duplicate pair is rejected. It also serves lookups by IdContacto, while
                    // IX_ContactosEtiquetas_IdEtiqueta_IdContacto below serves the reverse
                    // direction.
                    table.PrimaryKey("PK_ContactosEtiquetas", x => new { x.IdContacto, x.IdEtiqueta });
                    table.ForeignKey(
                        name: "FK_ContactosEtiquetas_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a tag removes only its link rows; the contacts themselves stay.
                    table.ForeignKey(
                        name: "FK_ContactosEtiquetas_Etiquetas_IdEtiqueta",
                        column: x => x.IdEtiqueta,
                        principalTable: "Etiquetas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Link table like ContactosEtiquetas, but it also records a required FechaAlta for
            // each membership.
            migrationBuilder.CreateTable(
                name: "ContactosListas",
                columns: table => new
                {
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: false),
                    IdLista = table.Column<int>(type: "INTEGER", nullable: false),
                    FechaAlta = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Key (IdContacto, IdLista) keeps a contact in a list at most once and answers
                    // "lists of this contact". The reversed index further down answers "members of
                    // this list".
                    table.PrimaryKey("PK_ContactosListas", x => new { x.IdContacto, x.IdLista });
                    table.ForeignKey(
                        name: "FK_ContactosListas_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a list deletes only its membership rows, never the contacts.
                    table.ForeignKey(
                        name: "FK_ContactosListas_Listas_IdLista",
                        column: x => x.IdLista,
                        principalTable: "Listas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Remitentes because of its IdRemitente foreign key. Nombre is NOCASE
            // and unique. CodigoAltas is nullable and unique, and because SQLite lets NULLs repeat
            // in a unique index, any number of campaigns may have no code while non-null codes
            // must differ. Archivada and PausadaPorFreno are nullable timestamps.
            migrationBuilder.CreateTable(
                name: "Campanas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false, collation: "NOCASE"),
                    IdRemitente = table.Column<int>(type: "INTEGER", nullable: true),
                    Prioridad = table.Column<int>(type: "INTEGER", nullable: false),
                    Activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrackearAperturas = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrackearClics = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notas = table.Column<string>(type: "TEXT", nullable: true),
                    IdiomaPorDefecto = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    AlResponder = table.Column<byte>(type: "INTEGER", nullable: false),
                    CodigoAltas = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    AltasActivas = table.Column<bool>(type: "INTEGER", nullable: false),
                    UrlGraciasAltas = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    FormularioAltas = table.Column<string>(type: "TEXT", nullable: true),
                    Archivada = table.Column<long>(type: "INTEGER", nullable: true),
                    PausadaPorFreno = table.Column<long>(type: "INTEGER", nullable: true),
                    MotivoPausa = table.Column<string>(type: "TEXT", nullable: true),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Campanas", x => x.Id);
                    // SetNull requires IdRemitente to be nullable, which it is; deleting a sender
                    // leaves its campaigns in place with no sender.
                    table.ForeignKey(
                        name: "FK_Campanas_Remitentes_IdRemitente",
                        column: x => x.IdRemitente,
                        principalTable: "Remitentes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Both links are nullable with SetNull, so a row here outlives the campaign and the
            // contact it mentions, keeping Email and EmailNorm as its own copies. Canal and
            // Resultado are required byte values.
            migrationBuilder.CreateTable(
                name: "AltasRecibidas",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    EmailNorm = table.Column<string>(type: "TEXT", nullable: false),
                    Nombre = table.Column<string>(type: "TEXT", nullable: true),
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: true),
                    Canal = table.Column<byte>(type: "INTEGER", nullable: false),
                    Pagina = table.Column<string>(type: "TEXT", nullable: true),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Resultado = table.Column<byte>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AltasRecibidas", x => x.Id);
                    // Deleting a campaign clears IdCampana here instead of deleting the row.
                    table.ForeignKey(
                        name: "FK_AltasRecibidas_Campanas_IdCampana",
                        column: x => x.IdCampana,
                        principalTable: "Campanas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a contact clears IdContacto here; the stored email remains.
                    table.ForeignKey(
                        name: "FK_AltasRecibidas_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // At most one schedule row per campaign and day, deleted with its campaign. HoraInicio
            // and HoraFin are nullable integers with no range or ordering check, so HoraInicio
            // greater than HoraFin is accepted.
            migrationBuilder.CreateTable(
                name: "HorariosCampana",
                columns: table => new
                {
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: false),
                    DiaSemana = table.Column<int>(type: "INTEGER", nullable: false),
                    Envia = table.Column<bool>(type: "INTEGER", nullable: false),
                    HoraInicio = table.Column<int>(type: "INTEGER", nullable: true),
                    HoraFin = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // With the day limited to 1–7 by the check below, this key caps the table at
                    // seven rows per campaign.
                    table.PrimaryKey("PK_HorariosCampana", x => new { x.IdCampana, x.DiaSemana });
                    // BETWEEN is inclusive, so 1 and 7 are accepted and 0 or 8 make the insert
                    // fail.
                    table.CheckConstraint("CK_Horarios_Dia", "DiaSemana BETWEEN 1 AND 7");
                    table.ForeignKey(
                        name: "FK_HorariosCampana_Campanas_IdCampana",
                        column: x => x.IdCampana,
                        principalTable: "Campanas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Orden is TEXT (max 20), so ordering by it compares strings: "10" sorts before "9".
            // Variante is capped at one character in the model only. DiasDeIntervalo is a required
            // integer with no range check. FechaDesde and FechaHasta are optional.
            migrationBuilder.CreateTable(
                name: "Mensajes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: false),
                    Orden = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Variante = table.Column<string>(type: "TEXT", maxLength: 1, nullable: false),
                    DiasDeIntervalo = table.Column<int>(type: "INTEGER", nullable: false),
                    Activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    FechaDesde = table.Column<long>(type: "INTEGER", nullable: true),
                    FechaHasta = table.Column<long>(type: "INTEGER", nullable: true),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Mensajes", x => x.Id);
                    // Deleting a campaign tries to cascade into its messages. If any of those
                    // messages has rows in Envios, the Restrict rule on
                    // FK_Envios_Mensajes_IdMensaje makes the whole delete fail.
                    table.ForeignKey(
                        name: "FK_Mensajes_Campanas_IdCampana",
                        column: x => x.IdCampana,
                        principalTable: "Campanas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Link between Contactos and Campanas carrying its own Activa flag, FechaAlta and
            // optional MotivoSalida.
            migrationBuilder.CreateTable(
                name: "Suscripciones",
                columns: table => new
                {
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: false),
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: false),
                    Activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    FechaAlta = table.Column<long>(type: "INTEGER", nullable: false),
                    MotivoSalida = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // One row per contact and campaign; a second subscription for the same pair
                    // must update this row, since a new insert violates the key.
                    table.PrimaryKey("PK_Suscripciones", x => new { x.IdContacto, x.IdCampana });
                    table.ForeignKey(
                        name: "FK_Suscripciones_Campanas_IdCampana",
                        column: x => x.IdCampana,
                        principalTable: "Campanas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Suscripciones_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Mensajes and Contactos, which it references. IdCampana is required and
            // IdRemitente optional, but neither has a foreign key, so the database does not check
            // them or react to deleting a campaign or sender. Token (max 22) is unique, and
            // (IdMensaje, IdContacto) is unique through an index below. The Num* counters and
            // Intentos are NOT NULL.
            migrationBuilder.CreateTable(
                name: "Envios",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdMensaje = table.Column<int>(type: "INTEGER", nullable: false),
                    IdContacto = table.Column<int>(type: "INTEGER", nullable: false),
                    IdCampana = table.Column<int>(type: "INTEGER", nullable: false),
                    IdRemitente = table.Column<int>(type: "INTEGER", nullable: true),
                    Idioma = table.Column<string>(type: "TEXT", nullable: false),
                    Asunto = table.Column<string>(type: "TEXT", nullable: true),
                    Token = table.Column<string>(type: "TEXT", maxLength: 22, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Dominio = table.Column<string>(type: "TEXT", nullable: false),
                    Estado = table.Column<byte>(type: "INTEGER", nullable: false),
                    FechaCreacion = table.Column<long>(type: "INTEGER", nullable: false),
                    FechaEnvio = table.Column<long>(type: "INTEGER", nullable: true),
                    ProximoIntento = table.Column<long>(type: "INTEGER", nullable: true),
                    Intentos = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimoError = table.Column<string>(type: "TEXT", nullable: true),
                    MessageId = table.Column<string>(type: "TEXT", nullable: true),
                    PrimeraApertura = table.Column<long>(type: "INTEGER", nullable: true),
                    UltimaApertura = table.Column<long>(type: "INTEGER", nullable: true),
                    NumAperturas = table.Column<int>(type: "INTEGER", nullable: false),
                    NumAperturasHumanas = table.Column<int>(type: "INTEGER", nullable: false),
                    PrimerClic = table.Column<long>(type: "INTEGER", nullable: true),
                    NumClics = table.Column<int>(type: "INTEGER", nullable: false),
                    Rebotado = table.Column<bool>(type: "INTEGER", nullable: false),
                    FechaBaja = table.Column<long>(type: "INTEGER", nullable: true),
                    FechaRespuesta = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Envios", x => x.Id);
                    // Deleting a contact deletes its sends, and that cascades again into Aperturas
                    // and Clics.
                    table.ForeignKey(
                        name: "FK_Envios_Contactos_IdContacto",
                        column: x => x.IdContacto,
                        principalTable: "Contactos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a message while any send references it, and that
                    // also stops the cascade from Campanas into Mensajes.
                    table.ForeignKey(
                        name: "FK_Envios_Mensajes_IdMensaje",
                        column: x => x.IdMensaje,
                        principalTable: "Mensajes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PuntuacionSpam is a decimal, which the SQLite provider stores as TEXT because SQLite
            // has no decimal type. SQL comparisons or ordering on that column therefore work on
            // text. One row per message and language is enforced by
            // IX_VersionesMensaje_IdMensaje_Idioma.
            migrationBuilder.CreateTable(
                name: "VersionesMensaje",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdMensaje = table.Column<int>(type: "INTEGER", nullable: false),
                    Idioma = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Asunto = table.Column<string>(type: "TEXT", nullable: false),
                    Preheader = table.Column<string>(type: "TEXT", nullable: true),
                    CuerpoHtml = table.Column<string>(type: "TEXT", nullable: false),
                    CuerpoTexto = table.Column<string>(type: "TEXT", nullable: true),
                    Bloques = table.Column<string>(type: "TEXT", nullable: true),
                    PuntuacionSpam = table.Column<decimal>(type: "TEXT", nullable: true),
                    FechaAnalisis = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VersionesMensaje", x => x.Id);
                    table.ForeignKey(
                        name: "FK_VersionesMensaje_Mensajes_IdMensaje",
                        column: x => x.IdMensaje,
                        principalTable: "Mensajes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row belongs to one send and is deleted with it. EsProxy is a required boolean
            // and Dispositivo is optional.
            migrationBuilder.CreateTable(
                name: "Aperturas",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdEnvio = table.Column<long>(type: "INTEGER", nullable: false),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    EsProxy = table.Column<bool>(type: "INTEGER", nullable: false),
                    Dispositivo = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Aperturas", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Aperturas_Envios_IdEnvio",
                        column: x => x.IdEnvio,
                        principalTable: "Envios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Url is capped at 2000 in the model only; SQLite keeps longer values. Rows are
            // deleted with their send.
            migrationBuilder.CreateTable(
                name: "Clics",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IdEnvio = table.Column<long>(type: "INTEGER", nullable: false),
                    Fecha = table.Column<long>(type: "INTEGER", nullable: false),
                    Url = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clics", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Clics_Envios_IdEnvio",
                        column: x => x.IdEnvio,
                        principalTable: "Envios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every table exists. This one is non-unique, so the
            // same normalised address may appear in many rows.
            migrationBuilder.CreateIndex(
                name: "IX_AltasRecibidas_EmailNorm",
                table: "AltasRecibidas",
                column: "EmailNorm");

            // Leading IdCampana lets filters by campaign both find and order rows by Id from the
            // index. It also covers the foreign key lookup on IdCampana that SetNull needs.
            migrationBuilder.CreateIndex(
                name: "IX_AltasRecibidas_IdCampana_Id",
                table: "AltasRecibidas",
                columns: new[] { "IdCampana", "Id" });

            migrationBuilder.CreateIndex(
                name: "IX_AltasRecibidas_IdContacto",
                table: "AltasRecibidas",
                column: "IdContacto");

            // Leading IdEnvio also covers the foreign key lookup used by the cascade from Envios,
            // so no separate IdEnvio index is created. The same holds for IX_Clics_IdEnvio_Fecha.
            migrationBuilder.CreateIndex(
                name: "IX_Aperturas_IdEnvio_Fecha",
                table: "Aperturas",
                columns: new[] { "IdEnvio", "Fecha" });

            migrationBuilder.CreateIndex(
                name: "IX_AvisosFreno_Fecha",
                table: "AvisosFreno",
                column: "Fecha");

            migrationBuilder.CreateIndex(
                name: "IX_Bajas_Fecha",
                table: "Bajas",
                column: "Fecha");

            migrationBuilder.CreateIndex(
                name: "IX_Bajas_IdContacto",
                table: "Bajas",
                column: "IdContacto");

            migrationBuilder.CreateIndex(
                name: "IX_Borrados_Referencia",
                table: "Borrados",
                column: "Referencia");

            // Unique but on a nullable column, so many campaigns may have a NULL CodigoAltas while
            // non-null codes must differ.
            migrationBuilder.CreateIndex(
                name: "IX_Campanas_CodigoAltas",
                table: "Campanas",
                column: "CodigoAltas",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Campanas_IdRemitente",
                table: "Campanas",
                column: "IdRemitente");

            // The index inherits the column's NOCASE collation, so names differing only in ASCII
            // case collide.
            migrationBuilder.CreateIndex(
                name: "IX_Campanas_Nombre",
                table: "Campanas",
                column: "Nombre",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CamposPersonalizados_Clave",
                table: "CamposPersonalizados",
                column: "Clave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Clics_IdEnvio_Fecha",
                table: "Clics",
                columns: new[] { "IdEnvio", "Fecha" });

            migrationBuilder.CreateIndex(
                name: "IX_Contactos_Email",
                table: "Contactos",
                column: "Email",
                unique: true);

            // Reversed counterpart of the composite key, used when starting from the tag. It is
            // not unique because the key already guarantees uniqueness.
            migrationBuilder.CreateIndex(
                name: "IX_ContactosEtiquetas_IdEtiqueta_IdContacto",
                table: "ContactosEtiquetas",
                columns: new[] { "IdEtiqueta", "IdContacto" });

            // Reversed counterpart of the ContactosListas key for finding members of a list.
            migrationBuilder.CreateIndex(
                name: "IX_ContactosListas_IdLista_IdContacto",
                table: "ContactosListas",
                columns: new[] { "IdLista", "IdContacto" });

            // Partial index: rows whose FechaEnvio is NULL are left out, so SQLite uses it only
            // when the query's WHERE clause implies FechaEnvio IS NOT NULL. The same applies to
            // the other filtered Envios indexes.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_Dominio_FechaEnvio",
                table: "Envios",
                columns: new[] { "Dominio", "FechaEnvio" },
                filter: "FechaEnvio IS NOT NULL");

            // Estado leads, so it serves filters on state alone or on state plus sender. A filter
            // on IdRemitente alone falls to IX_Envios_IdRemitente_FechaEnvio, and only for rows
            // that have a FechaEnvio.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_Estado_IdRemitente",
                table: "Envios",
                columns: new[] { "Estado", "IdRemitente" });

            migrationBuilder.CreateIndex(
                name: "IX_Envios_IdCampana_FechaEnvio",
                table: "Envios",
                columns: new[] { "IdCampana", "FechaEnvio" },
                filter: "FechaEnvio IS NOT NULL");

            // Leading IdContacto also covers the foreign key lookup for the cascade from
            // Contactos.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_IdContacto_IdCampana_Estado",
                table: "Envios",
                columns: new[] { "IdContacto", "IdCampana", "Estado" });

            // At most one send per message and contact; inserting the same pair again fails. With
            // IdMensaje leading, it also serves the Restrict check when a message is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_IdMensaje_IdContacto",
                table: "Envios",
                columns: new[] { "IdMensaje", "IdContacto" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Envios_IdRemitente_FechaEnvio",
                table: "Envios",
                columns: new[] { "IdRemitente", "FechaEnvio" },
                filter: "FechaEnvio IS NOT NULL");

            // Filtered and non-unique: rows without a MessageId are left out of the index, and two
            // sends may share one.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_MessageId",
                table: "Envios",
                column: "MessageId",
                filter: "MessageId IS NOT NULL");

            // Unique, so a duplicate Token makes the insert fail.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_Token",
                table: "Envios",
                column: "Token",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Etiquetas_Nombre",
                table: "Etiquetas",
                column: "Nombre",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Listas_Nombre",
                table: "Listas",
                column: "Nombre",
                unique: true);

            // Non-unique, so two messages of one campaign may share the same Orden. Leading
            // IdCampana covers the cascade lookup from Campanas.
            migrationBuilder.CreateIndex(
                name: "IX_Mensajes_IdCampana_Orden",
                table: "Mensajes",
                columns: new[] { "IdCampana", "Orden" });

            migrationBuilder.CreateIndex(
                name: "IX_Plantillas_Nombre",
                table: "Plantillas",
                column: "Nombre",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Registro_Fecha",
                table: "Registro",
                column: "Fecha");

            migrationBuilder.CreateIndex(
                name: "IX_Remitentes_Nombre",
                table: "Remitentes",
                column: "Nombre",
                unique: true);

            // Covers the cascade lookup when a contact is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Respuestas_IdContacto",
                table: "Respuestas",
                column: "IdContacto");

            // Unique, so recording the same MessageId a second time is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Respuestas_MessageId",
                table: "Respuestas",
                column: "MessageId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Segmentos_Nombre",
                table: "Segmentos",
                column: "Nombre",
                unique: true);

            // Unique with BINARY collation: the exact same stored text cannot be suppressed twice.
            migrationBuilder.CreateIndex(
                name: "IX_Supresiones_EmailNorm",
                table: "Supresiones",
                column: "EmailNorm",
                unique: true);

            // Leading IdCampana and Activa lets the query for one campaign's active subscribers
            // read only matching entries. The cascade lookup on IdContacto uses the table's
            // primary key, which leads with IdContacto.
            migrationBuilder.CreateIndex(
                name: "IX_Suscripciones_IdCampana_Activa_IdContacto",
                table: "Suscripciones",
                columns: new[] { "IdCampana", "Activa", "IdContacto" });

            // One version per language per message; a second row with the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_VersionesMensaje_IdMensaje_Idioma",
                table: "VersionesMensaje",
                columns: new[] { "IdMensaje", "Idioma" },
                unique: true);

            // Unique, so a given Huella value can be stored only once.
            migrationBuilder.CreateIndex(
                name: "IX_Vetados_Huella",
                table: "Vetados",
                column: "Huella",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run from referencing tables toward principals: every table holding a foreign
            // key is dropped before the table it points to. In SQLite, dropping a table also drops
            // its indexes, so no DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "AltasRecibidas");

            migrationBuilder.DropTable(
                name: "Aperturas");

            migrationBuilder.DropTable(
                name: "AvisosFreno");

            migrationBuilder.DropTable(
                name: "Bajas");

            migrationBuilder.DropTable(
                name: "Borrados");

            migrationBuilder.DropTable(
                name: "CamposPersonalizados");

            migrationBuilder.DropTable(
                name: "Clics");

            migrationBuilder.DropTable(
                name: "Configuracion");

            migrationBuilder.DropTable(
                name: "ContactosEtiquetas");

            migrationBuilder.DropTable(
                name: "ContactosListas");

            migrationBuilder.DropTable(
                name: "DiasSinEnvio");

            migrationBuilder.DropTable(
                name: "FichaEmpresa");

            migrationBuilder.DropTable(
                name: "HorariosCampana");

            migrationBuilder.DropTable(
                name: "Plantillas");

            migrationBuilder.DropTable(
                name: "ProveedoresPausados");

            migrationBuilder.DropTable(
                name: "Registro");

            migrationBuilder.DropTable(
                name: "Respuestas");

            migrationBuilder.DropTable(
                name: "Segmentos");

            migrationBuilder.DropTable(
                name: "Supresiones");

            migrationBuilder.DropTable(
                name: "Suscripciones");

            migrationBuilder.DropTable(
                name: "VersionesMensaje");

            migrationBuilder.DropTable(
                name: "Vetados");

            // Dropped only after Aperturas and Clics, its two referencing tables, are gone.
            migrationBuilder.DropTable(
                name: "Envios");

            migrationBuilder.DropTable(
                name: "Etiquetas");

            migrationBuilder.DropTable(
                name: "Listas");

            // Dropped after every table that references it: AltasRecibidas, Respuestas,
            // ContactosEtiquetas, ContactosListas, Suscripciones and Envios.
            migrationBuilder.DropTable(
                name: "Contactos");

            // Comes after Envios and VersionesMensaje, which reference it, and before Campanas,
            // which it references.
            migrationBuilder.DropTable(
                name: "Mensajes");

            // HorariosCampana, Suscripciones, AltasRecibidas and Mensajes are already gone at this
            // point.
            migrationBuilder.DropTable(
                name: "Campanas");

            // Last, because Campanas was its only referencing table.
            migrationBuilder.DropTable(
                name: "Remitentes");
        }
    }
}
