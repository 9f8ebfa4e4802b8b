namespace Galritor.Datos.Modelo;

// Por qué hubo hueco el día: o lo pidió el usuario a propósito
// (Propio) o venía de un festivo del calendario. Importa al contador de
// paradas: a propósito corta la racha, por festivo no.
public enum OrigenDiaSinEnvio : byte
{
    Propio = 0,    // lo programó el usuario; cuenta como parada
    Festivo = 1    // día festivo del calendario; una pausa admitida
}
