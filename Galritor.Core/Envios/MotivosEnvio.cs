namespace Galritor.Core.Envios;

/// <summary>Por qué falló la prueba de un buzón.</summary>
public enum FalloConexion
{
    Ninguno,
    SesionMicrosoft,
    Cifrado,
    Autenticacion,
    Conexion,
    Otro,
}

/// <summary>Por qué el motor espera antes de la siguiente pasada.</summary>
public enum MotivoEspera
{
    Ninguno,
    Pausado,
    LimitePlan,
    SinPendientes,
    SinCupo,
    SinDisponible,
    PorCadencia,
    SinEnvioListo,
    DiaNoValido,
    FueraDeHorario,
}

/// <summary>Cómo acabó la entrega de un envío.</summary>
public enum ResultadoEntrega
{
    Enviado,
    Temporal,
    Definitivo,
    Rebote,
}

/// <summary>Lo que impide prever una campaña (texto: <c>Previsor.Aviso.&lt;valor&gt;</c>).</summary>
public enum MotivoSinPrevision
{
    Ninguno,
    NoExiste,
    Parada,
    PausadaPorFreno,
    SinBuzon,
    SinCorreos,
    SinGente,
    SinDias,
    BuzonApagado,
}

/// <summary>Lo que el informe diario pide mirar (texto: <c>Informe.Atencion.&lt;valor&gt;</c>).</summary>
public enum AvisoInforme
{
    MuchosRebotes,
    MuchasBajas,
    SinAperturas,
    MuchosFallos,
    BandejaCallada,
    FrenoActivo,
}
