namespace Galritor.Datos.Modelo;

// Por dónde entró el alta de contacto: suscripción por formulario web o
// vía la API externa. Se queda en Contacto como información, no decide nada.
public enum CanalAlta : byte
{
    Formulario = 0,
    Api = 1
}
