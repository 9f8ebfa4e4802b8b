using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galritor.Datos.Migraciones
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
    }
}
