namespace Galritor.Core.Envios;

/// <summary>Lo que ha pasado en un día, con lo que hace falta para ponerlo en un correo.</summary>
public sealed class DatosInforme
{
    public DateOnly Dia { get; set; }
    public int EnviadosHoy { get; set; }
    public int EnviadosAyer { get; set; }
    public int AbiertosHoy { get; set; }
    public int ClicsHoy { get; set; }
    public int BajasHoy { get; set; }
    public int RebotesHoy { get; set; }
    public int ErroresHoy { get; set; }
    public int EnCola { get; set; }
    public int ContactosActivos { get; set; }
    public int Vetados { get; set; }
    public int FrenosSinRevisar { get; set; }
    public List<(string Nombre, int Enviados, int Abiertos)> PorCampana { get; } = [];
    /// <summary>Los destinatarios a los que no les ha llegado el mensaje (rebote o error de envío), con la causa.</summary>
    public List<(string Email, string Causa)> Devueltos { get; } = [];

    // Proporción sobre lo enviado en el día (null si no se ha enviado nada todavía).
    public double? Proporcion(int cuantos) => EnviadosHoy == 0 ? null : (double)cuantos / EnviadosHoy;

    public List<AvisoInforme> Atencion { get; } = [];
}
