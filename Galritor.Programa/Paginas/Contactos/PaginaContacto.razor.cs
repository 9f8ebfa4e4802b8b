/*
 * Backs the contact page both for an existing contact and for a blank new one, with its state, its
 * campaign subscriptions, its send history and the results of a GDPR erasure. OnParametersSetAsync
 * calls CargarAsync, which loads the catalogues and either the stored record or an empty model,
 * and the form always edits a separate copy. GuardarAsync validates the email, saves through
 * Contactos and maps each known exception to a message. The campaign toggle, unsubscribe and
 * reactivate actions go through the same service and then re-read the record. The erasure result
 * is kept in _borrado so its report can be saved as PDF or text afterwards.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Galritor.Core;
using Galritor.Core.Correo;
using Galritor.Core.Contactos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Componentes.Contactos;
using Galritor.Programa.Servicios;
using Galritor.Programa.Marco;
using Galritor.Textos;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas.Contactos;

/// <summary>
///     La ficha de <c>/contactos/5</c> y el alta de <c>/contactos/nuevo</c>: los datos con su
///     estado (la baja con su fecha y su motivo, y reactivar al dado de baja), las campañas de la
///     cuenta con su interruptor, y el historial de los envíos que le ha valido (de donde se ve qué
///     hizo con cada uno). Y, al final, se le puede <b>borrar por RGPD</b>.
/// </summary>
public partial class PaginaContacto : ComponentBase
{
    /// <summary>
    /// The tab order here is the tab index: Indice maps a URL segment to its position and Cambiar
    /// maps a position back to a segment, so both depend on this array.
    /// </summary>
    private static readonly string[] Nombres = ["datos", "campanas", "historial"];

    /// <summary>El contacto; nulo, el alta desde el listado.</summary>
    [Parameter] public int? Id { get; set; }

    /// <summary>La pestaña, en la dirección.</summary>
    [Parameter] public string? Pestana { get; set; }

    /// <summary>
    /// A missing tab falls back to "datos" and an unknown name gives IndexOf -1, which Math.Max
    /// turns into 0; for example "historial" gives 2 and "foo" gives 0.
    /// </summary>
    private int Indice => Math.Max(0, Array.IndexOf(Nombres, Pestana ?? Nombres[0]));

    /// <summary>
    /// The editable copy bound to the form; _ficha keeps the values last read from the service
    /// until a save or reload replaces both.
    /// </summary>
    private Contacto _modelo = new();
    private HashSet<int> _listas = [];
    private HashSet<int> _etiquetas = [];
    private List<CampoPersonalizado> _campos = [];
    private List<ResumenLista> _todasListas = [];
    private List<ResumenEtiqueta> _todasEtiquetas = [];
    private List<CampanaParaElegir> _campanas = [];
    private FichaContacto? _ficha;
    /// <summary>
    /// Starts true so the first OnParametersSetAsync always loads, and it stays true if the contact
    /// is missing and the page navigates away.
    /// </summary>
    private bool _cargando = true;
    private bool _guardando;
    private bool _baja;
    private bool _borrar;
    private string? _errorEmail;
    private string? _errorGuardar;
    private string? _sugerencia;
    /// <summary>
    /// Id of the contact that already has the email, set only from EmailRepetidoException and used
    /// for the link beside the email error.
    /// </summary>
    private int? _repetido;
    private string _motivoBaja = "";
    /// <summary>
    /// Result of the erasure dialog; while it is null, both save methods return without doing
    /// anything.
    /// </summary>
    private (InformeBorrado Informe, string Texto, string Pdf)? _borrado;

    /// <summary>
    /// Formats with group separators in the current culture, for example 12345 becomes "12,345"
    /// under en-US.
    /// </summary>
    private static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    protected override async Task OnParametersSetAsync()
    {
        // Skips the reload when data is loaded and its Id matches, so a tab change on the same
        // contact reuses it; on a new contact both sides are null and compare equal, so later
        // parameter sets do not reload either.
        if (!_cargando && _ficha?.Contacto.Id == Id) return;
        await CargarAsync();
    }

    private async Task CargarAsync()
    {
        // The lists, tags, custom fields and campaigns are read on every load, for both a new and
        // an existing contact.
        _campos = await Contactos.CamposAsync();
        _todasListas = await Contactos.ListasAsync();
        _todasEtiquetas = await Contactos.EtiquetasAsync();
        _campanas = await Contactos.CampanasAsync();

        if (Id is { } id)
        {
            _ficha = await Contactos.LeerAsync(id);
            // An Id that does not resolve sends the user back to the list before _cargando is
            // cleared.
            if (_ficha is null) { Navegacion.NavigateTo(Secciones.Contactos.Ruta); return; }

            // Working on a copy means unsaved edits never change _ficha, which drives the title
            // and the campaign and history views.
            _modelo = Copia(_ficha.Contacto);
            _listas = [.. _ficha.Listas];
            _etiquetas = [.. _ficha.Etiquetas];
        }
        else
        {
            _ficha = null;
            // A new contact starts with its origin set to the manual-entry text and with no lists
            // or tags.
            _modelo = new Contacto { OrigenDato = T["Contacto.Origen.AMano"] };
            _listas = []; _etiquetas = [];
        }

        _cargando = false;
    }

    /// <summary>
    /// The custom fields get a new dictionary that ignores case, so editing them does not touch the
    /// dictionary held by the record.
    /// </summary>
    private static Contacto Copia(Contacto c) => new()
    {
        Id = c.Id, Email = c.Email, Nombre = c.Nombre, Apellidos = c.Apellidos, Empresa = c.Empresa,
        Cargo = c.Cargo, Telefono = c.Telefono, Ciudad = c.Ciudad, Pais = c.Pais, Web = c.Web,
        Idioma = c.Idioma, Observaciones = c.Observaciones, OrigenDato = c.OrigenDato,
        BaseLegal = c.BaseLegal, FechaConsentimiento = c.FechaConsentimiento,
        Estado = c.Estado, Personalizados = new(c.Personalizados, StringComparer.OrdinalIgnoreCase),
    };

    /// <summary>Las campañas de la cuenta que se pueden apuntar al contacto, en el orden de la
    /// lista: todas las no archivadas, y las archivadas solo si ya le valieron.</summary>
    private List<CampanaParaElegir> CampanasVisibles => [.. _campanas
        .Where(c => !c.Archivada || (_ficha?.Campanas.Any(s => s.IdCampana == c.Id) ?? false))];

    private string Titulo()
    {
        // With no loaded record the page is in create mode and shows the new-contact title.
        if (_ficha is not { Contacto: { } c }) return T["Contacto.Nuevo.Titulo"];
        // Blank parts are dropped before joining, so "Ana" with empty surnames gives "Ana", and if
        // both are blank the email is shown instead.
        var nombre =
            string.Join(" ",
                new[] { c.Nombre, c.Apellidos }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return nombre.Length > 0 ? nombre : c.Email;
    }

    /// <summary>El formulario de los datos en su tarjeta, con el botón de guardar (y el de cancelar en el alta).</summary>
    private RenderFragment Formulario() => constructor =>
    {
        // Each builder call uses a fixed sequence number so that Blazor's diff can match frames
        // between renders; these numbers are unique across all the fragments in this class.
        constructor.OpenComponent<Tarjeta>(207);
        constructor.AddAttribute(208, "ChildContent", (RenderFragment)CuerpoFormulario);
        constructor.CloseComponent();
    };

    private void CuerpoFormulario(RenderTreeBuilder constructor)
    {
        constructor.OpenComponent<FormularioContacto>(209);
        constructor.AddComponentParameter(210, "Nivel", _ficha is null ? 2 : 3);
        constructor.AddComponentParameter(211, "Modelo", _modelo);
        constructor.AddComponentParameter(212, "Listas", _listas);
        constructor.AddComponentParameter(213, "Etiquetas", _etiquetas);
        constructor.AddComponentParameter(214, "Campos", _campos);
        constructor.AddComponentParameter(215, "TodasLasListas", _todasListas);
        constructor.AddComponentParameter(216, "TodasLasEtiquetas", _todasEtiquetas);
        constructor.AddComponentParameter(217, "ErrorEmail", _errorEmail);
        // The fragment is rendered inside the form next to the email error and reads _sugerencia
        // and _repetido at render time.
        constructor.AddAttribute(218, "AccionErrorEmail", (RenderFragment)AccionErrorEmail);
        constructor.CloseComponent();

        if (_errorGuardar is not null)
        {
            constructor.OpenComponent<Aviso>(227);
            constructor.AddComponentParameter(228, "Tono", Tono.Peligro);
            constructor.AddAttribute(229, "ChildContent", (RenderFragment)(aviso => aviso.AddContent(230, _errorGuardar)));
            constructor.CloseComponent();
        }

        constructor.OpenElement(231, "div");
        constructor.AddAttribute(232, "class", "sz-fila");

        constructor.OpenComponent<Boton>(233);
        constructor.AddComponentParameter(234, "Icono", "circle-check");
        constructor.AddComponentParameter(235, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsync));
        // The button stays disabled while a save is running, so a second click cannot start a
        // second save.
        constructor.AddComponentParameter(236, "Deshabilitado", _guardando);
        constructor.AddAttribute(237, "ChildContent", (RenderFragment)(boton =>
            boton.AddContent(238, (_ficha is null ? T["Contacto.Crear"] : C["Accion.Guardar"]).Value)));
        constructor.CloseComponent();

        // Only create mode gets a cancel link back to the list, because an existing contact has no
        // pending creation to abandon.
        if (_ficha is null)
        {
            constructor.OpenComponent<Boton>(239);
            constructor.AddComponentParameter(240, "Variante", VarianteBoton.Fantasma);
            constructor.AddComponentParameter(241, "Href", "contactos");
            constructor.AddAttribute(242, "ChildContent", (RenderFragment)(boton =>
                boton.AddContent(243, C["Accion.Cancelar"].Value)));
            constructor.CloseComponent();
        }

        constructor.CloseElement();
    }

    /// <summary>Junto al error del correo: corregir la errata, o abrir el contacto que ya lo tiene.</summary>
    private void AccionErrorEmail(RenderTreeBuilder constructor)
    {
        if (_sugerencia is not null)
        {
            constructor.OpenElement(219, "button");
            constructor.AddAttribute(220, "type", "button");
            constructor.AddAttribute(221, "class", "esc-enlace-boton");
            constructor.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Corregir));
            constructor.AddContent(223, T["Contacto.Corregir", _sugerencia].Value);
            constructor.CloseElement();
        }

        if (_repetido is { } eid)
        {
            constructor.OpenElement(224, "a");
            constructor.AddAttribute(225, "href", $"contactos/{eid}");
            constructor.AddContent(226, T["Contacto.AbrirOtro"].Value);
            constructor.CloseElement();
        }
    }

    /// <summary>
    /// The tab lives in the URL, so the page receives the same Id again and the guard in
    /// OnParametersSetAsync prevents a reload.
    /// </summary>
    private void Cambiar(int i) => Navegacion.NavigateTo($"contactos/{Id}/{Nombres[i]}");

    /// <summary>El correo dudoso se corrige en el formulario de un clic.</summary>
    private void Corregir()
    {
        if (_sugerencia is null) return;
        _modelo.Email = _sugerencia;
        // Accepting the suggestion also clears the error, so the warning goes away without another
        // save attempt.
        _sugerencia = _errorEmail = null;
    }

    private async Task GuardarAsync()
    {
        // Every attempt first clears all messages and the duplicate link, so no message from an
        // earlier attempt is left on screen.
        _errorEmail = _errorGuardar = _sugerencia = null;
        _repetido = null;

        // Validation runs before any service call; an invalid address with a likely typo shows a
        // message naming the suggestion, and otherwise a generic one.
        var res = ValidadorEmail.Validar(_modelo.Email);
        if (!res.Valido)
        {
            _sugerencia = res.Sugerencia;
            _errorEmail = res.Sugerencia is { } s
                ? T["Registro.Error.Errata", [s]].Value
                : T["Registro.Error.Email"].Value;
            return;
        }

        _guardando = true;
        try
        {
            await Contactos.GuardarAsync(_modelo, _listas,
                _etiquetas);
            Notificaciones.Mostrar(T["Contacto.Guardado"]);

            // After a create the page returns to the list, while after an edit it reloads, which
            // also refreshes the copy from the stored values.
            if (_ficha is null) Navegacion.NavigateTo(Secciones.Contactos.Ruta);
            else await CargarAsync();
        }
        catch (EmailRepetidoException e) { _repetido = e.IdExistente; _errorEmail = T["Contacto.Error.Repetido"].Value; }
        catch (ContactoVetadoException) { _errorEmail = T["Contacto.Error.Vetado"].Value; }
        catch (LimiteDelPlanException e) { _errorGuardar = TextosCore.Interfaz("Plan.Limite." + e.Que, e.Limite); }
        finally { _guardando = false; }
    }

    private string Suscripcion(SuscripcionFicha? s, CampanaParaElegir c)
    {
        // The campaign's own state comes first: archived wins over active, and anything else
        // counts as stopped.
        var estado = c.Archivada ? T["Contacto.Campana.Archivada"]
            : c.Activa ? T["Contacto.Campana.Activa"] : T["Contacto.Campana.Parada"];
        if (s is null) return estado;
        // An active subscription shows its start date as a local short date, and an ended one
        // shows its reason or the no-reason text.
        return s.Activa
            ? T["Contacto.Campana.Desde", estado, s.FechaAlta.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture)]
            : T["Contacto.Campana.Salio", estado, s.MotivoSalida ?? T["Contacto.Campana.SinMotivo"]];
    }

    private async Task CambiarCampanaAsync(int idCampana, bool apuntar)
    {
        // The toggle only works on a saved contact, because it needs the stored Id.
        if (_ficha is null) return;
        await Contactos.CambiarCampanaAsync(_ficha.Contacto.Id, idCampana, apuntar);
        // Only _ficha is re-read and not the form copy, so unsaved edits in the form survive a
        // campaign toggle.
        _ficha = await Contactos.LeerAsync(_ficha.Contacto.Id);
    }

    /// <summary>
    /// The arms are checked in order, so a bounced send shows as danger even if its state is
    /// Enviado.
    /// </summary>
    private static Galritor.UI.Componentes.Tono TonoEnvio(EnvioFicha e) => e switch
    {
        { Rebotado: true } => Tono.Peligro,
        { Estado: EstadoEnvio.Enviado } => Tono.Bien,
        { Estado: EstadoEnvio.Pendiente or EstadoEnvio.ErrorTemporal } => Tono.Info,
        { Estado: EstadoEnvio.ErrorPermanente } => Tono.Peligro,
        _ => Tono.Neutro,
    };

    private string QueHizo(EnvioFicha e)
    {
        var partes = new List<string>();
        // Each signal present adds one part, for example 2 opens plus a reply gives the two texts
        // joined with " · ".
        if (e.Aperturas > 0) partes.Add(T.Plural("Contacto.Hizo.Abrio", e.Aperturas));
        if (e.Clics > 0) partes.Add(T.Plural("Contacto.Hizo.Clics", e.Clics));
        if (e.FechaRespuesta is not null) partes.Add(T["Contacto.Hizo.Respondio"]);
        if (e.FechaBaja is not null) partes.Add(T["Contacto.Hizo.Baja"]);

        // With no signals, a sent message says nothing was done, and any other state shows a dash.
        return partes.Count > 0
            ? string.Join(" · ", partes)
            : e.Estado == EstadoEnvio.Enviado ? T["Contacto.Hizo.Nada"] : "—";
    }


    private async Task DarDeBajaAsync()
    {
        if (_ficha is null) return;
        // The single Id goes through the bulk action; a blank reason is sent as null and any other
        // reason is trimmed.
        await Contactos.AplicarAsync(AccionMasiva.DarDeBaja,
            [_ficha.Contacto.Id], null,
            string.IsNullOrWhiteSpace(_motivoBaja) ? null : _motivoBaja.Trim());
        _baja = false;
        _motivoBaja = "";
        // The dialog state is reset first, and the reload then also replaces the form copy, so
        // unsaved edits are lost.
        await CargarAsync();
    }

    private async Task ReactivarAsync()
    {
        if (_ficha is null) return;
        try
        {
            await Contactos.ReactivarAsync(_ficha.Contacto.Id);
            await CargarAsync();
        }
        catch (LimiteDelPlanException e) { _errorGuardar = TextosCore.Interfaz("Plan.Limite." + e.Que, e.Limite); }
    }

    // -------------------------------------------------------------------- borrado RGPD

    private void Borrado((InformeBorrado Informe, string Texto, string Pdf) resultado)
    {
        // Closes the erasure dialog and keeps the result for the two save buttons.
        _borrar = false;
        _borrado = resultado;
    }

    /// <summary>Guarda el PDF del informe; cancelar el diálogo del sistema no es un fallo.</summary>
    private async Task GuardarPdfAsync()
    {
        if (_borrado is not { } b) return;

        var ruta = await Escritorio.GuardarComoAsync(T["Borrado.Fichero", b.Informe.Referencia] + ".pdf", Galritor.Programa.Servicios.TipoFichero.Pdf);
        // A null path means the system dialog was cancelled, which returns quietly without a
        // notification.
        if (ruta is null) return;

        try
        {
            await Escritorio.GuardarPdfAsync(b.Pdf, ruta);
            Notificaciones.Mostrar(T["Borrado.Guardado", Path.GetFileName(ruta)]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { Notificaciones.Mostrar(T["Borrado.NoSeGuardo", e.Message]); }
    }

    private async Task GuardarTextoAsync()
    {
        if (_borrado is not { } b) return;

        var ruta = await Escritorio.GuardarComoAsync(T["Borrado.Fichero", b.Informe.Referencia] + ".txt", Galritor.Programa.Servicios.TipoFichero.Texto);
        if (ruta is null) return;

        try
        {
            // The report text is written as UTF-8, and this filter leaves out
            // InvalidOperationException, unlike the PDF path.
            await File.WriteAllTextAsync(ruta, b.Texto, System.Text.Encoding.UTF8);
            Notificaciones.Mostrar(T["Borrado.Guardado", Path.GetFileName(ruta)]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Notificaciones.Mostrar(T["Borrado.NoSeGuardo", e.Message]); }
    }
}
