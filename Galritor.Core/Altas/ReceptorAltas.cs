using Microsoft.EntityFrameworkCore;
using Galritor.Contratos.Api;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core.Altas;

/// <summary>
/// Aplica en la base local las altas que llegan de la web (formulario o API): crea el contacto o reutiliza el que ya hay,
/// lo suscribe a la campaña y anota el alta con su resultado. Va dentro de la transacción de quien lo llama.
/// </summary>
public sealed class ReceptorAltas(ContextoLocal bd, TimeProvider reloj, IPlanActual plan)
{
    public async Task AplicarAsync(AltaPendiente alta, CancellationToken ct = default)
    {
        var email = alta.Email.Trim();
        var registro = new AltaRecibida
        {
            IdCampana = alta.IdCampana, Email = email, EmailNorm = ValidadorEmail.Normalizar(email), Nombre = alta.Datos.Nombre,
            Canal = alta.Origen == OrigenAlta.Api ? CanalAlta.Api : CanalAlta.Formulario, Pagina = alta.Pagina,
            Fecha = DateTime.SpecifyKind(alta.Fecha, DateTimeKind.Utc),
        };
        registro.Resultado = await ResultadoAsync(alta, registro, ct);
        bd.AltasRecibidas.Add(registro);
        await bd.SaveChangesAsync(ct);
    }

    private async Task<ResultadoAlta> ResultadoAsync(AltaPendiente alta, AltaRecibida registro, CancellationToken ct)
    {
        if (!LimitesAltas.EmailAceptable(registro.Email)) return ResultadoAlta.EmailNoValido;
        if (!await bd.Campanas.AnyAsync(c => c.Id == alta.IdCampana, ct)) return ResultadoAlta.SinCampana;
        var gestor = new GestorContactos(bd, reloj, plan);
        if (await gestor.EstaVetadoAsync(registro.EmailNorm, ct)) return ResultadoAlta.Vetado;

        var contacto = await bd.Contactos.FirstOrDefaultAsync(c => c.EmailNorm == registro.EmailNorm, ct);
        var resultado = ResultadoAlta.YaEstaba;
        if (contacto is null)
        {
            var d = alta.Datos;
            contacto = new Contacto
            {
                Email = registro.Email, Nombre = d.Nombre, Apellidos = d.Apellidos, Empresa = d.Empresa, Cargo = d.Cargo,
                Telefono = d.Telefono, Ciudad = d.Ciudad, Pais = d.Pais, Web = d.Web, Idioma = Idiomas.Normalizar(d.Idioma),
                OrigenDato = alta.Origen == OrigenAlta.Api ? "api" : "form",
                FechaConsentimiento = alta.Consentimiento ? registro.Fecha : null,
                Personalizados = new(d.Campos ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            };
            try { await gestor.GuardarAsync(contacto, ct); }
            catch (LimiteDelPlanException) { return ResultadoAlta.Limite; }
            resultado = ResultadoAlta.Nuevo;
        }
        registro.IdContacto = contacto.Id;
        if (contacto.Estado == EstadoContacto.BajaVoluntaria) return ResultadoAlta.SeDioDeBaja;
        if (contacto.Estado != EstadoContacto.Activo) return ResultadoAlta.NoSeLePuedeEscribir;
        if (await bd.Suscripciones.AnyAsync(s => s.IdContacto == contacto.Id && s.IdCampana == alta.IdCampana && s.Activa, ct))
            return ResultadoAlta.YaEraContacto;
        await gestor.SuscribirAsync(alta.IdCampana, [contacto.Id], ct);
        return resultado;
    }
}
