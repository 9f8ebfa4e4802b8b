using Microsoft.EntityFrameworkCore;
using Galritor.Core;
using Galritor.Datos;
using Galritor.Textos;

namespace Galritor.Programa.Servicios;

/// <summary>Idioma de la interfaz y tema de color, guardados en la base local.</summary>
public sealed class Preferencias
{
    private readonly IDbContextFactory<ContextoLocal> _fabrica;
    private readonly IEscritorio _escritorio;

    /// <summary>Crea el servicio.</summary>
    public Preferencias(IDbContextFactory<ContextoLocal> fabrica, IEscritorio escritorio)
    {
        _fabrica = fabrica;
        _escritorio = escritorio;
        Idioma = Idiomas.Normalizar(System.Globalization.CultureInfo.CurrentUICulture.Name) ?? "en";
    }

    /// <summary>Idioma elegido por el usuario.</summary>
    public string Idioma { get; private set; }

    /// <summary>Tema elegido por el usuario.</summary>
    public Tema Tema { get; private set; }

    /// <summary>Si el usuario ya pasó por el primer arranque alguna vez.</summary>
    public bool PrimerArranqueHecho { get; private set; }

    /// <summary>Lo que dispara al cambiar el idioma o el tema, para repintar la pantalla.</summary>
    public event Action? Cambio;

    /// <summary>Carga lo guardado y establece la cultura y el tema. Al arrancar el programa.</summary>
    public async Task CargarAsync(CancellationToken ct = default)
    {
        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        var ajustes = new Ajustes(bd);

        // Fallback order is the saved value, then the installed UI culture, then "en"; the
        // constructor's value is only used until this load runs.
        Idioma = Idiomas.Normalizar(await ajustes.TextoAsync("IdiomaInterfaz", ct))
              ?? Idiomas.Normalizar(System.Globalization.CultureInfo.InstalledUICulture.Name)
              ?? "en";

        var tema = await ajustes.TextoAsync("Interfaz.Tema", ct);
        // A missing or unrecognised saved value falls back to Sistema.
        Tema = Enum.TryParse<Tema>(tema, out var t) ? t : Galritor.Programa.Servicios.Tema.Sistema;

        PrimerArranqueHecho = await ajustes.SiNoAsync("PrimerArranque.Hecho", ct);

        AplicarCultura(Idioma);
        _escritorio.AplicarTema(Tema);
    }

    /// <summary>Cambia el idioma y avisa para que se repinte.</summary>
    public async Task CambiarIdiomaAsync(string idioma, CancellationToken ct = default)
    {
        // Whatever comes in is saved in normalised form; unknown languages become "en".
        Idioma = Idiomas.Normalizar(idioma) ?? "en";

        await using (var bd = await _fabrica.CreateDbContextAsync(ct))
        {
            await new Ajustes(bd).GuardarAsync("IdiomaInterfaz", Idioma, ct);
        }

        AplicarCultura(Idioma);
        // Raised after saving and applying the culture, so handlers repaint with the new language.
        Cambio?.Invoke();
    }

    /// <summary>Cambia el tema y avisa.</summary>
    public async Task CambiarTemaAsync(Tema tema, CancellationToken ct = default)
    {
        Tema = tema;

        await using (var bd = await _fabrica.CreateDbContextAsync(ct))
        {
            // Stored as the enum member name, which CargarAsync parses back, so renaming a member
            // makes old saved values fall back to Sistema.
            await new Ajustes(bd).GuardarAsync("Interfaz.Tema", tema.ToString(), ct);
        }

        _escritorio.AplicarTema(tema);
        Cambio?.Invoke();
    }

    /// <summary>Marca que el primer arranque ya se ha hecho.</summary>
    public async Task TerminarPrimerArranqueAsync(CancellationToken ct = default)
    {
        PrimerArranqueHecho = true;

        await using var bd = await _fabrica.CreateDbContextAsync(ct);
        // Key must match the one CargarAsync reads with SiNoAsync.
        await new Ajustes(bd).GuardarAsync("PrimerArranque.Hecho", "1", ct);
    }

    /// <summary>La marca que usa el data-bs-theme de Bootstrap, o nada si es del sistema.</summary>
    public string TemaHtml => Tema switch
    {
        Galritor.Programa.Servicios.Tema.Claro => "light",
        Galritor.Programa.Servicios.Tema.Oscuro => "dark",
        _ => "",
    };

    /// <summary>Aplica la cultura al hilo actual, para que las fechas, los números y los textos vayan en ese idioma.</summary>
    public static void AplicarCultura(string idioma)
    {
        var cultura = Idiomas.Cultura(idioma);
        var interfaz = Idiomas.CulturaInterfaz(idioma);

        // Both the current thread and the defaults for threads created later are set, so work
        // started afterwards also formats in the chosen language.
        System.Globalization.CultureInfo.CurrentCulture = cultura;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultura;
        System.Globalization.CultureInfo.CurrentUICulture = interfaz;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = interfaz;
    }
}
