namespace Galritor.Datos.Modelo;

// Resultado de dar de alta a uno de la lista de una campaña.
public enum ResultadoAlta : byte
{
    Nuevo,                    // contacto creado y asociado
    YaEraContacto,            // ya existía y ya estaba en la lista
    YaEstaba,                 // existía y se le añadió a la lista
    SeDioDeBaja,              // estaba de baja: no se le escribe
    NoSeLePuedeEscribir,      // estado rebotado/queja: no se le escribe
    Vetado,                   // dominio en la lista negra global
    Limite,                   // excede maxEnviosPorContanto
    EmailNoValido,            // email descartado en la validación, no cuenta para el resumen
    SinCampana,               // destino de alta que no es ni campaña ni campaña maestra:
                              // no hay nada a lo que asociar el alta
}
