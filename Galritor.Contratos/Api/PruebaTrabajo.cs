/*
 * SHA-256 proof of work: a solution is a non-negative counter whose hash of challenge, colon and
 * counter starts with enough zero bits; Resolver searches upward from zero, Cumple verifies.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Galritor.Contratos.Api;

public static class PruebaTrabajo
{
    public const int DificultadPorDefecto = 18;

    public static long Resolver(RetoRegistro reto, CancellationToken ct = default)
    {
        long n = 0;
        while (true)
        {
            // Cancellation is checked once per 65536 candidates, whenever the low 16 bits of n are
            // zero.
            if ((n & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            if (CerosIniciales(reto.Reto, n) >= reto.Dificultad) return n;
            n++;
        }
    }

    /// <summary>
    /// Negative counters are rejected even if their hash would qualify.
    /// </summary>
    public static bool Cumple(string reto, long solucion, int dificultad) =>
        solucion >= 0 && CerosIniciales(reto, solucion) >= dificultad;

    private static int CerosIniciales(string reto, long n)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(reto + ":" +
            n.ToString(CultureInfo.InvariantCulture)), hash);

        // Only the first 64 bits count, read big-endian, so results run 0 to 64; bytes 0x00 then
        // 0x3F give 8 + 2 = 10.
        var primeros = BinaryPrimitives.ReadUInt64BigEndian(hash);
        return primeros == 0 ? 64 : BitOperations.LeadingZeroCount(primeros);
    }
}
