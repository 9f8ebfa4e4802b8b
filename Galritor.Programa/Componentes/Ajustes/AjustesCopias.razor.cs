using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Core;
using Galritor.Datos;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Ajustes;

/// <summary>
/// Las copias de seguridad: automáticas, en otra carpeta y al fichero que se lleva a otro PC.
/// </summary>
public partial class AjustesCopias
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = default!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = default!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = default!;
    [Inject] private TimeProvider Reloj { get; set; } = default!;
    [Inject] private IEscritorio Escritorio { get; set; } = default!;
    [Inject] private ServicioExportacion Exportacion { get; set; } = default!;
    [Inject] private ServicioCopias Copias { get; set; } = default!;
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = default!;

    // Las copias automáticas guardadas en este PC.
    private IReadOnlyList<CopiaGuardada> _locales = [];

    // La carpeta extra de las copias, y lo que está haciéndose ahora.
    private string _carpetaExtra = "";
    private bool _ocupado;

    // Restaurar una copia local: la que esté apuntada.
    private CopiaGuardada? _restaurar;

    // Exportar: la contraseña y su repetida (para no equivocarse al escribirla).
    private string? _contrasena, _repetida, _errorContrasena;

    // Importar: el fichero elegido, su contraseña, y dos cosas que pueden salir mal.
    private string? _fichero;
    private string? _contrasenaImportar, _errorImportar;
    private ManifiestoExportacion? _manifiesto;
    private bool _restaurarFichero;

    protected override async Task OnInitializedAsync()
    {
        _locales = Copias.Locales();
        await using var bd = await Fabrica.CreateDbContextAsync();
        _carpetaExtra = await new Core.Ajustes(bd).TextoAsync("Copias.Carpeta");
    }

    private string Tamano(long bytes) => bytes < 1024 * 1024
        ? T["Unidad.KB", (bytes / 1024.0).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)]
        : T["Unidad.MB", (bytes / 1024.0 / 1024).ToString("N1", System.Globalization.CultureInfo.CurrentCulture)];

    /// <summary>Hace una copia ahora y vuelve a leer la lista de las copias.</summary>
    private async Task HacerAsync()
    {
        _ocupado = true;
        try
        {
            await Copias.HacerAsync();
            _locales = Copias.Locales();
            Notificaciones.Mostrar(T["Copias.Hecha"]);
        }
        finally { _ocupado = false; }
    }

    /// <summary>Elegir la carpeta extra de las copias, o quitarla.</summary>
    private async Task ElegirCarpetaAsync()
    {
        var carpeta = await Escritorio.ElegirCarpetaAsync();
        if (carpeta is not null) await GuardarCarpetaAsync(carpeta);
    }

    private async Task GuardarCarpetaAsync(string? carpeta)
    {
        await using var bd = await Fabrica.CreateDbContextAsync();
        await new Core.Ajustes(bd).GuardarAsync("Copias.Carpeta", carpeta ?? "");
        _carpetaExtra = carpeta ?? "";
        Notificaciones.Mostrar(T["Ajustes.Guardados"]);
    }

    /// <summary>Exportar: pregunta dónde guardarlo — es el que se lleva a otro PC.</summary>
    private async Task ExportarAsync()
    {
        _errorContrasena = null;
        if (!string.IsNullOrEmpty(_contrasena) && _contrasena != _repetida)
        {
            _errorContrasena = T["Copias.Exportar.NoCoinciden"];
            return;
        }
        if (!string.IsNullOrEmpty(_contrasena) && _contrasena.Length < 8)
        {
            _errorContrasena = T["Copias.Exportar.Corta"];
            return;
        }

        var ahora = Reloj.GetLocalNow();
        var sugerido = $"galritor-{ahora.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}.galritor";
        if (await Escritorio.GuardarComoAsync(sugerido, TipoFichero.Copia) is not { } destino) return;

        _ocupado = true;
        try
        {
            await Exportacion.ExportarAsync(destino, _contrasena);
            Notificaciones.Mostrar(T["Copias.Exportar.Hecho", Path.GetFileName(destino)]);
            _contrasena = _repetida = null;
        }
        finally { _ocupado = false; }
    }

    /// <summary>Elegir el fichero y leer lo que dice de sí mismo (sin tocar los datos todavía).</summary>
    private async Task ElegirFicheroAsync()
    {
        _errorImportar = null;
        if (await Escritorio.ElegirFicheroAsync(TipoFichero.Copia) is not { } ruta) return;

        try
        {
            _manifiesto = await ServicioExportacion.LeerManifiestoAsync(ruta);
            _fichero = ruta;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
        {
            _fichero = null;
            Notificaciones.Mostrar(T["Copias.Importar.NoValido"], Tono.Peligro);
        }
    }

    /// <summary>
    /// Restaurar una copia local: deja preparada la restauración y reinicia.
    /// </summary>
    private async Task RestaurarAsync()
    {
        if (_restaurar is null) return;
        await Copias.PrepararRestauracionAsync(_restaurar.Ruta);
        _restaurar = null;
        Escritorio.Reiniciar();
    }

    /// <summary>
    /// Restaurar un fichero elegido: hace antes una copia de donde están los datos ahora, deja
    /// preparada esta restauración y reinicia, como "Restaurar otra copia".
    /// </summary>
    private async Task RestaurarFicheroAsync()
    {
        _restaurarFichero = false;
        if (_fichero is null) return;
        try
        {
            await Copias.HacerAsync();
            await Exportacion.PrepararRestauracionAsync(_fichero, _contrasenaImportar);
            Escritorio.Reiniciar();
        }
        catch (ContrasenaExportacionException)
        {
            _errorImportar = T["Copias.Importar.ContrasenaMal"];
        }
    }
}
