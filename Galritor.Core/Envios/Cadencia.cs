namespace Galritor.Core.Envios;

using Galritor.Datos.Modelo;

/// <summary>
/// El ritmo entre un envío y el siguiente: lo que el tráfico de cada remitente aguanta sin parecer el bombo de
/// un robot. Tres esperas mandan a la vez – el intervalo mínimo del remitente, su límite por hora y el reparto
/// de lo que queda de la cuota del día – y la más larga es la que vale. Encima de eso, una variación al azar,
/// para que no salgan mensajes a un ritmo de metrónomo, que es una señal fácil de ver para quien gestiona el correo.
/// </summary>
public static class Cadencia
{
    public const int EsperaMaxima = 900;

    public static int EsperaHastaElSiguiente(Remitente remitente, int limiteDeHoy, int enviadosHoy, int segundosHastaElCierre, double aleatorio)
    {
        var intervaloMinimo = Math.Max(1, remitente.IntervaloMinSeg);
        var porLimiteHorario = remitente.LimiteHorario > 0 ? 3600.0 / remitente.LimiteHorario : intervaloMinimo;
        // El espaciado que reparte lo que queda de la cuota del día hasta el cierre de la franja.
        double porCuotaDelDia = intervaloMinimo;
        var quedanHoy = limiteDeHoy - enviadosHoy;
        if (quedanHoy > 0 && segundosHastaElCierre > 0)
        {
            porCuotaDelDia = (double)segundosHastaElCierre / quedanHoy;
        }
        var espera = Math.Max(intervaloMinimo, Math.Max(porLimiteHorario, porCuotaDelDia));
        var espaciada = espera * (0.85 + Math.Clamp(aleatorio, 0, 1) * 0.30);
        return (int)Math.Clamp(Math.Round(espaciada), intervaloMinimo, EsperaMaxima);
    }
}
