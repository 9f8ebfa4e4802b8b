using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos.Prompts;
using System.Text.Json;

namespace Galritor.Programa.Servicios;

/// <summary>
/// El perfil con el que se construyen los prompts. Se guarda en los ajustes locales como JSON;
/// si todavía no se ha editado, arranca sembrado con la ficha de empresa.
/// </summary>
public sealed class ServicioIa(IDbContextFactory<ContextoLocal> fabrica) {

    public async Task<PerfilIa> PerfilAsync(CancellationToken ct = default) {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        // A missing or blank setting yields a profile seeded from the company record, preferring
        // the trade name; it is not saved.
        string texto = await new Ajustes(bd).TextoAsync("Ia.Perfil", ct) ?? "";
        if (string.IsNullOrWhiteSpace(texto)) {
            FichaEmpresa? f = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct);
            return new PerfilIa { Empresa = f?.NombreComercial ?? f?.RazonSocial ?? "" };
        }
        // Malformed JSON, or a literal null, falls back to an empty profile.
        try {
            return JsonSerializer.Deserialize<PerfilIa>(texto) ?? new PerfilIa();
        } catch (JsonException) {
            return new PerfilIa();
        }
    }

    public async Task GuardarAsync(PerfilIa perfil, CancellationToken ct = default) {
        await using var bd = await fabrica.CreateDbContextAsync(ct);
        // Replaces the whole stored profile.
        await new Ajustes(bd).GuardarAsync("Ia.Perfil", JsonSerializer.Serialize(perfil), ct);
    }
}
