using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galritor.Datos;

#nullable disable

namespace Galritor.Datos.Migraciones
{
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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

            migrationBuilder.DropTable(
                name: "Envios");

            migrationBuilder.DropTable(
                name: "Etiquetas");

            migrationBuilder.DropTable(
                name: "Listas");

            migrationBuilder.DropTable(
                name: "Contactos");

            migrationBuilder.DropTable(
                name: "Mensajes");

            migrationBuilder.DropTable(
                name: "Campanas");

            migrationBuilder.DropTable(
                name: "Remitentes");
        }
    }
}
