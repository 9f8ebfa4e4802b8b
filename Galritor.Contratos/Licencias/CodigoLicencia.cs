using System.Security.Cryptography;
using System.Text;

namespace Galritor.Contratos.Licencias;

/// <summary>
/// Códigos de licencia: prefijo y 16 símbolos en cuatro grupos, el último de control.
/// </summary>
public static class CodigoLicencia
{
    /// <summary>Crockford base32 sin I, L, O, U: dictado, no se presta a error.</summary>
    private const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const string Prefijo = "SQZ";

    public static string Nuevo()
    {
        // Quince símbolos aleatorios; el último es de control.
        Span<char> c = stackalloc char[16];
        byte[] alea = RandomNumberGenerator.GetBytes(15);

        for (int i = 0; i < 15; i++)
            c[i] = Alfabeto[alea[i] & 31];

        c[15] = Control(c[..15]);

        return Formatear(c);
    }

    /// <summary>
    /// Lo que ha escrito el cliente, reducido a las 16 cifras — o <c>null</c>
    /// si no es un código nuestro.
    /// </summary>
    /// <remarks>
    /// Perdona prefijo, espacios, guiones, puntos, subrayados, minúsculas, y
    /// las letras O, I y L escritas en lugar de cero y uno.
    /// </remarks>
    public static string? Normalizar(string? escrito)
    {
        if (string.IsNullOrWhiteSpace(escrito))
            return null;

        var sb = new StringBuilder(16);

        foreach (char c in escrito.ToUpperInvariant())
        {
            if (c is ' ' or '-' or '.' or '_')
                continue;

            // U has no mapping, so a code containing U fails the alphabet check below.
            sb.Append(c switch { 'I' or 'L' => '1', 'O' => '0', _ => c });
        }

        string s = sb.ToString();

        // The prefix is stripped only after separators are gone, so "sqz-" and "SQZ " both match;
        // a bare 16-symbol code also passes.
        if (s.StartsWith(Prefijo, StringComparison.Ordinal))
            s = s[Prefijo.Length..];

        if (s.Length != 16 || s.Any(c => !Alfabeto.Contains(c, StringComparison.Ordinal)))
            return null;

        if (Control(s.AsSpan(0, 15)) != s[15])
            return null;

        return Formatear(s.AsSpan());
    }

    private static char Control(ReadOnlySpan<char> datos)
    {
        // Posicional: distingue dos cuartetos copiados el uno por el otro.
        int s = 0;

        for (int i = 0; i < datos.Length; i++)
            s += (i + 1) * Alfabeto.IndexOf(datos[i], StringComparison.Ordinal);

        // The sum is at most 31 × 120 = 3720, so it cannot overflow. For example, "1" followed by
        // fourteen "0" gives 1 × 1 = 1, so the control is '1'.
        return Alfabeto[s % 32];
    }

    private static string Formatear(ReadOnlySpan<char> c)
        => $"{Prefijo}-{c.Slice(0, 4)}-{c.Slice(4, 4)}-{c.Slice(8, 4)}-{c.Slice(12, 4)}";
}
