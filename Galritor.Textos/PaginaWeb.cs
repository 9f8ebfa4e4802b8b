/*
 * Lists the pages of the website as plain enum values, with no text, route or explicit number
 * attached.
 */
namespace Galritor.Textos;

public enum PaginaWeb
{
    Inicio,
    Precios,
    Descargar,
    Academy,
    ArticuloAcademy,
    Novedades,
    Contacto,
    AvisoLegal,
    Privacidad,
    Cookies,
    Condiciones,
    Encargado,
    UsoAceptable,
    ConfirmarLista,
    BajaLista,
    Comprar,
    CompraCompletada,
    MiCuenta,
    EntrarMiCuenta,
}
