using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes.Contactos;

/// <summary>
/// Los campos personalizados de los contactos de la organización: el nombre que se muestra, la clave
/// con la que se nombran en los correos y el tipo del valor. La clave se propone a partir del nombre y
/// no se toca una vez asentada.
/// </summary>
public partial class PanelCampos : ComponentBase
{
    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private ServicioContactos Contactos { get; set; } = null!;

    private List<CampoPersonalizado>? _campos;
    private CampoPersonalizado? _edicion;
    private CampoPersonalizado? _eliminar;
    private bool _claveTocada;
    private string? _errorNombre;
    private string? _errorClave;

    protected override async Task OnInitializedAsync() => await CargarAsync();

    private async Task CargarAsync() => _campos = await Contactos.CamposAsync();

    private void Editar(CampoPersonalizado? c)
    {
        // Edits go to a copy, so the listed field stays unchanged until the save succeeds, and
        // cancelling leaves nothing to undo.
        _edicion = c is null
            ? new CampoPersonalizado()
            : new CampoPersonalizado { Id = c.Id, Nombre = c.Nombre, Clave = c.Clave, Tipo = c.Tipo, Orden = c.Orden };
        // An existing field's key counts as already set, so typing in its name never rewrites that
        // key.
        _claveTocada = c is not null;
        _errorNombre = _errorClave = null;
    }

    /// <summary>La clave se propone mientras no se haya tocado a mano el campo; luego no se mueve.</summary>
    private void ProponerClave()
    {
        if (_edicion is null || _claveTocada)
            return;
        _edicion.Clave = ClaveDe(_edicion.Nombre);
    }

    /// <summary>
    /// La clave que nombrar a un campo a partir de su nombre visible: letras y cifras, en letra, sin
    /// tildes ni espacios, y sin empezar por cifra (nunca seria una clave valida).
    /// </summary>
    public static string ClaveDe(string nombre)
    {
        // FormD splits each accented letter into its base letter plus a combining mark, and
        // dropping the marks keeps the base: "Año de alta" becomes "AnoDeAlta".
        var sinTildes = new string(nombre.Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());

        var palabras = sinTildes.Split([' ', '-', '.', ',', '/', '(', ')', '\'', '_'],
            StringSplitOptions.RemoveEmptyEntries);
        // p[0] always exists because empty pieces were removed. The first letter is capitalised
        // before non-ASCII characters are filtered out.
        var juntas = palabras.Select(p => char.ToUpperInvariant(p[0]) + p[1..])
            .Select(p => new string(p.Where(char.IsAsciiLetterOrDigit).ToArray()));
        var clave = string.Concat(juntas);

        // Una clave no empieza por cifra ni por caracteres raros.
        if (clave.Length > 0 && char.IsAsciiDigit(clave[0]))
            clave = "Campo" + clave;
        // The cut comes after the "Campo" prefix, so the prefix counts toward the 40 characters. A
        // name with no letters or digits gives an empty key.
        return clave.Length <= 40 ? clave : clave[..40];
    }

    private async Task GuardarAsync()
    {
        if (_edicion is null)
            return;

        _errorNombre = string.IsNullOrWhiteSpace(_edicion.Nombre) ? T["Masiva.Error.Nombre"].Value : null;
        _errorClave = null;
        if (_errorNombre is not null)
            return;

        try
        {
            await Contactos.GuardarCampoAsync(_edicion);
            // The form is cleared only after the save goes through. On any caught error it stays
            // open with what was typed.
            _edicion = null;
            await CargarAsync();
        }
        catch (ClaveCampoNoValidaException)
        {
            _errorClave = T["Campos.Error.Clave"].Value;
        }
        catch (NombreRepetidoException)
        {
            _errorClave = T["Campos.Error.Repetida"].Value;
        }
        catch (Core.Contactos.LimiteDelPlanException)
        {
            _errorNombre = T["Campos.Error.Maximo", 20].Value;
        }
    }

    private async Task EliminarAsync()
    {
        if (_eliminar is null)
            return;

        await Contactos.EliminarCampoAsync(_eliminar.Id);
        // The name is read for the message before the reference is cleared.
        Notificaciones.Mostrar(T["Campos.Eliminado", _eliminar.Nombre].Value);
        _eliminar = null;
        await CargarAsync();
    }
}
