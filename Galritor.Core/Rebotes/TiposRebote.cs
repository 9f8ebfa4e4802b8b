namespace Galritor.Core.Rebotes;

/// <summary>La clase de un rebote (texto: <c>Rebote.Tipo.&lt;valor&gt;</c>).</summary>
public enum TipoRebote
{
    Indeterminado,
    Temporal,
    BuzonInexistente,
    BuzonLleno,
    RechazoDelServidor,
    ServidorNoResponde,
    DominioSinCorreo,
    BucleDeCorreo,
}

/// <summary>Lo que se hizo con un rebote.</summary>
public enum ResultadoRebote
{
    SinContacto,
    DominioSinConfirmar,
    SeTrataria,
    YaAnotado,
    MarcadoTrasVarios,
    RebotesAnotados,
    Temporal,
    NoSeDaDeBaja,
    SeDaria,
    Agrupado,
    YaEstabaDeBaja,
    DadoDeBaja,
}

/// <summary>Qué rebotes dan de baja al contacto (<c>Rebotes.Politica</c>).</summary>
public enum PoliticaBaja
{
    SoloInexistentes,
    IncluirRechazos,
    TodoDefinitivo,
}

/// <summary>Qué se hace en el buzón con los rebotes tratados (<c>Rebotes.Accion</c>).</summary>
public enum AccionRebote
{
    NoTocar,
    MarcarLeido,
    MoverACarpeta,
    Borrar,
}

/// <summary>Un problema de configuración del remitente que delata un rebote.</summary>
public enum AvisoRebote
{
    Ptr,
    Spf,
    Dkim,
    ListaNegra,
}
