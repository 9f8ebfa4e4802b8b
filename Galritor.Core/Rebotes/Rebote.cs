namespace Galritor.Core.Rebotes;

/// <summary>
/// Un informe de entrega interpretado.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Uid"/> es donde el servidor dejó ese mensaje: sin él la siguiente pasada
/// no sabría qué ha leído la anterior.
/// </para>
/// <para>
/// <see cref="IdContacto"/>, no la lista: es la entidad a la que se escribe el estado.
/// </para>
/// </remarks>
public sealed class Rebote
{
    /// <summary>Identificador del mensaje en el lector. <c>0</c> si el informe viene de fuera.</summary>
    public uint Uid { get; set; }

    /// <summary>Cuándo lo ha recibido el buzón.</summary>
    public DateTime Fecha { get; set; }

    /// <summary>El contacto al que iba dirigido el mensaje rebotado.</summary>
    public int IdContacto { get; set; }

    /// <summary>El envío del rebote, o <c>0</c> si no se ha vinculado.</summary>
    public long IdEnvio { get; set; }

    public ResultadoRebote? Resultado { get; set; }

    public string Remitente { get; set; } = "";
    public string Asunto { get; set; } = "";

    /// <summary>La dirección que el servidor declara haber rechazado.</summary>
    public string Email { get; set; } = "";

    /// <summary>El código SMTP de la respuesta, p.ej. <c>5.1.1</c>.</summary>
    public string Codigo { get; set; } = "";

    /// <summary>La línea de diagnóstico, sin saltos de línea ni espacios repetidos.</summary>
    public string Diagnostico { get; set; } = "";

    public TipoRebote Tipo { get; set; } = TipoRebote.Indeterminado;

    /// <summary>El del envío, para poder ligarlo a él aunque el informe venga sin vincular.</summary>
    public string MessageIdOriginal { get; set; } = "";

    /// <summary>La dirección rechazada tal y como aparece en el sobre del informe.</summary>
    public string EmailRechazado { get; set; } = "";

    /// <summary>Por qué el rebote pudo no ser de confianza. Vacía: nada que objetar.</summary>
    public string Comprobacion { get; set; } = "";

    public bool EsDefinitivo => Tipo != TipoRebote.Temporal;

    /// <summary>La decisión de darlo de baja, según la política de la remesa.</summary>
    public bool SeDaDeBaja(PoliticaBaja politica) => politica switch
    {
        PoliticaBaja.SoloInexistentes => Tipo == TipoRebote.BuzonInexistente,
        PoliticaBaja.IncluirRechazos => Tipo is TipoRebote.BuzonInexistente or TipoRebote.RechazoDelServidor,
        PoliticaBaja.TodoDefinitivo => Tipo is not (TipoRebote.Temporal or TipoRebote.ServidorNoResponde),
        _ => false,
    };
}
