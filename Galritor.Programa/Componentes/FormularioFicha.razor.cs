using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.Textos.Paises;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Componentes;

/// <summary>Formulario de los Ajustes del emisario: identificación, dirección, contacto contable, marca y firma, y — solo en Pro — la opción de
/// ocultar el pie «Generado con Galritor».</summary>
public partial class FormularioFicha : ComponentBase
{
    [Parameter] public string? TextoGuardar { get; set; }

    /// <summary>Controles extra al final de la botonera.</summary>
    [Parameter] public RenderFragment? Acciones { get; set; }

    /// <summary>Se invoca si la ficha se guarda con éxito.</summary>
    [Parameter] public EventCallback OnGuardado { get; set; }

    /// <summary>En el asistente de primera ejecución se omite la sección del pie y la ayuda del logo es otra.</summary>
    [Parameter] public bool EnAsistente { get; set; }

    [Inject] private IStringLocalizer<Comun> C { get; set; } = null!;
    [Inject] private IStringLocalizer<TextosPrograma> T { get; set; } = null!;
    [Inject] private ServicioNotificaciones Notificaciones { get; set; } = null!;
    [Inject] private IPlanActual Plan { get; set; } = null!;
    [Inject] private ServicioLicencia Licencia { get; set; } = null!;
    [Inject] private IDbContextFactory<ContextoLocal> Fabrica { get; set; } = null!;

    private FichaEmpresa? _ficha;
    private string? _errorRazon, _errorDireccion, _errorEmail, _errorLogo;

    private string Color => string.IsNullOrWhiteSpace(_ficha?.ColorPrincipal) ? "#0b5fd0" : _ficha!.ColorPrincipal!;

    protected override async Task OnInitializedAsync()
    {
        await using var bd = await Fabrica.CreateDbContextAsync();
        _ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync();

        if (_ficha is null)
        {
            // Primera apertura: todavía no hay nada guardado. No se escribe aquí: se precarga con los datos de la licencia
            // y el país solo si su código es conocido; se guarda cuando el usuario lo confirme.
            var reg = await Licencia.EmpresaRegistradaAsync();
            _ficha = new FichaEmpresa
            {
                RazonSocial = reg?.Empresa ?? "",
                Nif = reg?.Nif,
                EmailContacto = Licencia.Email,
                Pais = reg?.Pais is { } pais && NombresPaises.Codigos.Contains(pais) ? NombresPaises.Nombre(pais) : null,
            };
        }
    }

    private void CambiarColor(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        if (_ficha is not null && v is { Length: 7 } && v[0] == '#') _ficha.ColorPrincipal = v.ToUpperInvariant();
    }

    private async Task GuardarAsync()
    {
        if (_ficha is null) return;

        _errorRazon = string.IsNullOrWhiteSpace(_ficha.RazonSocial) ? T["Ficha.Error.RazonSocial"] : null;
        _errorDireccion = string.IsNullOrWhiteSpace(_ficha.Direccion) ? T["Ficha.Error.Direccion"] : null;
        _errorEmail = string.IsNullOrWhiteSpace(_ficha.EmailContacto) || Core.Correo.ValidadorEmail.EsValida(_ficha.EmailContacto) ? null : T["Ficha.Error.Email"];
        _errorLogo = string.IsNullOrWhiteSpace(_ficha.LogoUrl) || (Uri.TryCreate(_ficha.LogoUrl, UriKind.Absolute, out var logo) && logo.Scheme == Uri.UriSchemeHttps)
            ? null : T["Ficha.Error.Logo"];
        if (_errorRazon is not null || _errorDireccion is not null || _errorEmail is not null || _errorLogo is not null) return;

        await using var bd = await Fabrica.CreateDbContextAsync();
        var existente = await bd.FichaEmpresa.FirstOrDefaultAsync();
        if (existente is null) { _ficha.Id = 1; bd.FichaEmpresa.Add(_ficha); }
        else bd.FichaEmpresa.Entry(existente).CurrentValues.SetValues(_ficha);
        await bd.SaveChangesAsync();

        Notificaciones.Mostrar(T["Ficha.Guardada"], Tono.Bien);
        await OnGuardado.InvokeAsync();
    }
}
