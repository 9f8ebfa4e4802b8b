using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Textos;

namespace Galritor.Core.Contactos;

/// <summary>
/// Borrado de un contacto en cumplimiento del <b>art. 17 RGPD</b>.
///
/// <para><b>El borrado es físico</b>: no se usa <c>Remove</c>, sino un <b>DELETE explícito por
/// valor</b> mediante <c>ExecuteDeleteAsync</c>, dentro de una única transacción. La traza
/// conservada (constancia anónima + veto) se registra ANTES del DELETE. Orden: Registro,
/// Aperturas, Clics y Respuestas antes de Envios; después ContactoLista, ContactoEtiqueta,
/// Suscripcion, Baja, Supresion y AltaRecibida; Contacto se borra al final.
/// </para>
///
/// <para>La transacción y el borrado son la <b>misma transacción de base de datos</b>: o se
/// borran el contacto y todo lo suyo, o no se borra nada.</para>
///
/// <para>Antiabuso (Borrado derecho de olvido): exige la frase de confirmación
/// tecleada de forma explícita, queda registrado quién lo pidió (nunca la dirección),
/// cuándo y cuántos registros se eliminaron, y la dirección queda Vetada frente al reimporte
/// mediante su Huella.</para>
/// </summary>
public sealed class BorradoDefinitivo
{
    private readonly ContextoLocal bd;
    private readonly TimeProvider reloj;

    public BorradoDefinitivo(ContextoLocal bd, TimeProvider reloj)
    {
        this.bd = bd;
        this.reloj = reloj;
    }

    /// <summary>Frase de confirmación a teclear, en el idioma del solicitante.</summary>
    public static string PalabraConfirmacion(string? idioma) =>
        TextosCore.En(idioma, "Borrado.Confirmacion");

    public async Task<InformeBorrado> BorrarAsync(
        int idContacto, string? solicitante, string? confirmacion, string? idioma,
        string? motivo = null, CancellationToken ct = default)
    {
        var correcta = PalabraConfirmacion(idioma);
        if (!string.Equals(confirmacion?.Trim(), correcta, StringComparison.CurrentCultureIgnoreCase))
            throw new ConfirmacionIncorrectaException(correcta);

        var contacto = await bd.Contactos.AsNoTracking()
                              .Where(x => x.Id == idContacto)
                              .Select(x => new { x.Email, x.EmailNorm })
                              .FirstOrDefaultAsync(ct)
                       ?? throw new InvalidOperationException(TextosCore.Interfaz("Borrado.NoExiste"));

        var ahora = reloj.GetUtcNow().UtcDateTime;
        var ids = bd.Envios.Where(e => e.IdContacto == idContacto).Select(e => e.Id);

        var informe = new InformeBorrado
        {
            // Referencia no secuencial: SUP-<aaaammdd>-<6 hex>.
            Referencia = $"SUP-{ahora:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}",
            Fecha = ahora,
            Pista = Huellas.Pista(contacto.Email),
            Solicitante = (solicitante ?? "").Trim(),
            Envios = await ids.CountAsync(ct),
            Aperturas = await bd.Aperturas.CountAsync(a => ids.Contains(a.IdEnvio), ct),
            Clics = await bd.Clics.CountAsync(x => ids.Contains(x.IdEnvio), ct),
            Listas = await bd.ContactosListas.CountAsync(x => x.IdContacto == idContacto, ct),
            Campanas = await bd.Suscripciones.CountAsync(x => x.IdContacto == idContacto, ct),
        };

        var huella = Huellas.De(contacto.Email);
        await using var tx = await bd.Database.BeginTransactionAsync(ct);

        // Lista de vetos persistente: la dirección no vuelve a entrar.
        if (!await bd.Vetados.AnyAsync(v => v.Huella == huella, ct))
            bd.Vetados.Add(new Vetado
            {
                Huella = huella, Pista = informe.Pista,
                Motivo = motivo ?? "", Fecha = ahora, Referencia = informe.Referencia,
            });

        bd.Borrados.Add(new Galritor.Datos.Modelo.Borrado
        {
            Referencia = informe.Referencia, Huella = huella, Fecha = ahora,
            Pista = informe.Pista, Envios = informe.Envios, Aperturas = informe.Aperturas,
            Clics = informe.Clics, Listas = informe.Listas, Campanas = informe.Campanas,
            Solicitante = informe.Solicitante,
        });
        await bd.SaveChangesAsync(ct);

        var email = contacto.Email;

        // -----------------------------------------------------------------------
        // DELETE EXPLÍCITO por valor, dentro de la misma transacción que el Borrado y el Vetado:
        //   1) Registro/Aperturas/Clics/Respuestas/Envíos: primero, los hijos.
        //   2) ContactoLista, ContactoEtiqueta, Suscripcion, Baja, Supresion y AltaRecibida.
        //   3) Contacto último.
        // -----------------------------------------------------------------------
        // Eventos del registro: por id de envío o porque su texto menciona el email.
        await bd.Registro.Where(r => r.IdEnvio != null && ids.Contains(r.IdEnvio!.Value)
                                     || r.Texto.Contains(email))
              .ExecuteDeleteAsync(ct);
        await bd.Aperturas.Where(a => ids.Contains(a.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Clics.Where(x => ids.Contains(x.IdEnvio)).ExecuteDeleteAsync(ct);
        await bd.Respuestas.Where(r => r.IdContacto == idContacto).ExecuteDeleteAsync(ct);
        await bd.Envios.Where(e => e.IdContacto == idContacto).ExecuteDeleteAsync(ct);
        await bd.ContactosListas.Where(x => x.IdContacto == idContacto).ExecuteDeleteAsync(ct);
        await bd.ContactosEtiquetas.Where(x => x.IdContacto == idContacto).ExecuteDeleteAsync(ct);
        await bd.Suscripciones.Where(x => x.IdContacto == idContacto).ExecuteDeleteAsync(ct);
        await bd.Bajas.Where(x => x.IdContacto == idContacto || x.Email == contacto.Email).ExecuteDeleteAsync(ct);
        // El rastro de borrado conserva la huella, no la dirección; las filas locales de
        // supresión de ESTE email se eliminan por valor.
        await bd.Supresiones.Where(s => s.EmailNorm == contacto.EmailNorm).ExecuteDeleteAsync(ct);
        await bd.AltasRecibidas.Where(a => a.EmailNorm == contacto.EmailNorm || a.IdContacto == idContacto)
              .ExecuteDeleteAsync(ct);
        await bd.Contactos.Where(x => x.Id == idContacto).ExecuteDeleteAsync(ct);

        await tx.CommitAsync(ct);

        return informe;
    }

    /// <summary>
    /// Deja sin efecto el veto de una dirección, de forma consciente.
    /// </summary>
    public async Task<bool> LevantarVetoAsync(string email, CancellationToken ct = default)
    {
        var huella = Huellas.De(email);
        return await bd.Vetados.Where(v => v.Huella == huella).ExecuteDeleteAsync(ct) > 0;
    }

    /// <summary>
    /// Confirma de una vez cuáles de estas direcciones constan en la lista de vetos, para
    /// cribar antes de enviar sin una ida y vuelta por dirección. La huella se calcula igual
    /// que al borrar, para que lo que se consulta sea lo que se borró.
    /// </summary>
    public static async Task<HashSet<string>> VetadasAsync(
        ContextoLocal bd, IEnumerable<string> emails, CancellationToken ct = default)
    {
        var porHuella = emails
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(e => new { Email = e, Huella = Huellas.De(e) })
            .ToList();
        var huellas = porHuella.Select(x => x.Huella).Distinct().ToList();
        var constan = await bd.Vetados
                              .Where(v => huellas.Contains(v.Huella))
                              .Select(v => v.Huella)
                              .ToListAsync(ct);
        var huellasVetadas = constan.ToHashSet();
        return porHuella.Where(x => huellasVetadas.Contains(x.Huella))
                        .Select(x => x.Email)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
