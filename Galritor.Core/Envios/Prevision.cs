/*
 * Describes a campaign send forecast: one Prevision holds totals and a per-day count, a list of
 * per-message forecasts with their own per-day counts, and the recipient record shape, while
 * Resumen renders it as one localized sentence.
 */
namespace Galritor.Core.Envios;

    public sealed record DestinatarioPrevisto(int IdContacto, string Nombre, string Email, string Dominio, int YaRecibidos, DateTime? UltimoEnvio);

    public sealed class PrevisionMensaje
    {
        public int IdMensaje { get; set; }
        public DateOnly? Fecha { get; set; }
        public DateOnly? Primero { get; set; }
        public DateOnly? Ultimo { get; set; }
        public int Destinatarios { get; set; }
        public int YaEnviados { get; set; }
        public string Orden { get; set; } = "";
        /// <summary>
        /// Sorted by date, so enumeration yields days in chronological order.
        /// </summary>
        public SortedDictionary<DateOnly, int> PorDia { get; } = new SortedDictionary<DateOnly, int>();
    }

    public sealed class Prevision
    {
        public int IdCampana { get; set; }
        public DateOnly? Fin { get; set; }
        public bool Termina { get; set; }
        public int PersonasPendientes { get; set; }
        public int CorreosPendientes { get; set; }
        public decimal MermaPrimero { get; set; }
        public decimal MermaResto { get; set; }
        public MotivoSinPrevision Aviso { get; set; }
        public List<PrevisionMensaje> Mensajes { get; } = new();
        public SortedDictionary<DateOnly, int> PorDia { get; } = new SortedDictionary<DateOnly, int>();

        public string Resumen(string idioma)
        {
            // Precedence is fixed: any warning other than Ninguno wins, then zero pending mail
            // reads as finished, then a campaign that does not end gets only a pluralized count.
            if (Aviso != MotivoSinPrevision.Ninguno) return TextosCore.En(idioma, "Previsor.Aviso." + Aviso);
            if (CorreosPendientes == 0) return TextosCore.En(idioma, "Previsor.Terminada");
            if (!Termina) return TextosCore.Plural(idioma, "Previsor.NoTermina", CorreosPendientes);
            // Fin is read unchecked, so Termina being true requires Fin to be set.
            return TextosCore.En(idioma, "Previsor.Termina", Textos.Formato.FechaLarga(Fin!.Value, Textos.Idiomas.Cultura(idioma))) + " " + TextosCore.Plural(idioma, "Previsor.Quedan", CorreosPendientes);
        }
    }
