namespace Galritor.Core.Campanas;

/// <summary>Lo que impide poner en marcha una campaña (ver <see cref="GestorCampanas.ComprobarArranqueAsync"/>).</summary>
public enum ProblemaArranque
{
    CampanaArchivada,
    SinRemitente,
    RemitenteInactivo,
    SinMensajes,
    SinDiasDeEnvio,
    SinPersonas,
    LimiteCampanasActivas,
}

/// <summary>Lo que conviene revisar antes de ponerla en marcha, sin impedirlo.</summary>
public enum AvisoArranque
{
    SecuenciaExcesiva,
    SpamElevado,
    MensajeSinIdiomaPorDefecto,
}
