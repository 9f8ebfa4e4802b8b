/*
 * Drives a six-step first-run wizard and stores the current step in the settings under
 * "PrimerArranque.Paso", so reopening the page resumes where the user left off. Every step change
 * saves the step and then calls PrepararAsync, which loads only what the new step shows: the
 * active mailbox, the contact count, or the non-empty lists with a default list and sequence. The
 * wizard ends in one of two ways. It either finishes and goes to the root, or it creates a
 * campaign from a sample sequence, subscribes the chosen list, marks the first run as done and
 * opens that campaign. Preference changes trigger a repaint from initialisation until Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Galritor.Core;
using Galritor.Core.Correo;
using Galritor.Programa.Componentes;
using Galritor.Programa.Componentes.Buzones;
using Galritor.Programa.Marco;
using Galritor.Programa.Paginas.Contactos;
using Galritor.Core.Contactos;
using Galritor.Core.Plantillas;
using Galritor.Datos;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.Textos;
using Galritor.UI;
using Galritor.UI.Componentes;

namespace Galritor.Programa.Paginas;

/// <summary>
///  Guía guiada del primer arranque.
/// </summary>
[Route("/bienvenida")]
[Layout(typeof(MarcoAsistente))]
public partial class PaginaBienvenida: ComponentBase, IDisposable
{
	[Inject] IStringLocalizer<Comun>? C { get; set; }
	[Inject] IStringLocalizer<TextosPrograma>? T { get; set; }
	[Inject] NavigationManager? Navegacion { get; set; }
	[Inject] IDbContextFactory<ContextoLocal>? Fabrica { get; set; }
	[Inject] ServicioCampanas? Campanas { get; set; }
	[Inject] ServicioContactos? Contactos { get; set; }
	[Inject] ServicioBuzones? Buzones { get; set; }
	[Inject] ServicioLicencia? Licencia { get; set; }
	[Inject] Preferencias? Preferencias { get; set; }

	/// <summary>
	/// Step indices run from 0 to 5 in display order. Moving forward adds one, moving back
	/// subtracts one, and the saved step is clamped to this range.
	/// </summary>
	const int
		Idioma = 0, Registro = 1, Empresa = 2,
		Buzon = 3, Gente = 4, Campana = 5;

	int _paso;

	Remitente? _buzon;
	int _contactos;
	int _lista;
	string? _modo;

	string _email = "", _nombre = "", _empresa = "";
	readonly List<string> _anadidos = [];
	string? _secuencia;
	string _nombreCampana = "";
	List<ResumenLista> _listas = [];
	string? _error;
	string? _errorCampana;
	/// <summary>
	/// Holds the list id from an import or from the first manual add, so later manual adds reuse
	/// that list instead of looking it up again.
	/// </summary>
	int? _listaManual;
	bool _creando;

	IReadOnlyList<string> Etiquetas => [
		T!["Bienvenida.Paso.Idioma"], T!["Bienvenida.Paso.Registro"],
		T!["Bienvenida.Paso.Empresa"], T!["Bienvenida.Paso.Buzon"],
		T!["Bienvenida.Paso.Contactos"], T!["Bienvenida.Paso.Campana"],
	];

	protected override async Task OnInitializedAsync()
	{
		Preferencias!.Cambio += Repintar;

		await using ContextoLocal bd = await Fabrica!.CreateDbContextAsync();

		int guardado = await new Ajustes(bd).EnteroAsync("PrimerArranque.Paso");
		// Out-of-range stored values are pulled back into range, so 9 becomes Campana (5) and -1
		// becomes Idioma (0).
		_paso = Math.Clamp(guardado, Idioma, Campana);

		await PrepararAsync();
	}

	/// <summary>
	///  Trabaja detrás de cada paso lo que le toca traer.
	/// </summary>
	async Task PrepararAsync()
	{
		// _modo is reset on every step change.
		_modo = null;

		if (_paso == Buzon) {
			IReadOnlyList<ResumenBuzon> buzones = await Buzones!.ListarAsync();
			_buzon = buzones.Select(b => b.Remitente).FirstOrDefault(r => r.Activo);
		}

		if (_paso == Gente) {
			await using ContextoLocal bd = await Fabrica!.CreateDbContextAsync();
			_contactos = await bd.Contactos.CountAsync();
		}

		if (_paso == Campana) {
			var todas = await Contactos!.ListasAsync();

			// Las vacías no ofrecen nada a quien no tiene contactos.
			_listas = todas.Where(l => l.Activos > 0).ToList();

			// A default is picked only when no list is chosen yet. The manual list wins if it
			// still has active contacts; otherwise the busiest list wins. For example, with A(3)
			// and B(7) and a manual id of A, A is chosen; if A is gone or empty, B is chosen.
			if (_lista == 0 && _listas.Count > 0)
				_lista = (_listaManual is int
					&& _listas.Any(l => l.Id == _listaManual))
						? _listaManual.Value
						: _listas.OrderByDescending(l => l.Activos).First().Id;

			// The first gallery sequence is applied only once, so returning to this step keeps the
			// user's choice.
			if (_secuencia is null)
				await ElegirSecuenciaAsync(Galeria.Secuencias[0].Id);
		}
	}

	async Task IrAsync(int paso)
	{
		_paso = paso;

		// The step is saved before preparing. The invariant culture keeps the digits independent
		// of the user's locale.
		await using (ContextoLocal bd = await Fabrica!.CreateDbContextAsync())
			await new Ajustes(bd).GuardarAsync("PrimerArranque.Paso",
				paso.ToString(System.Globalization.CultureInfo.InvariantCulture));

		await PrepararAsync();
	}

	/// <summary>
	/// On the last step, "next" finishes without creating a campaign.
	/// </summary>
	Task SiguienteAsync()
		=> _paso == Campana ? TerminarAsync() : IrAsync(_paso + 1);

	/// <summary>
	/// Going back from the first step stays on step 0.
	/// </summary>
	Task Atras() => IrAsync(Math.Max(Idioma, _paso - 1));

	async Task BuzonGuardadoAsync(int id)
	{
		ResumenBuzon? guardado = await Buzones!.LeerAsync(id);
		_buzon = guardado?.Remitente;
	}

	async Task ImportadosAsync(int? idLista)
	{
		_listaManual = idLista;
		// A null id leaves _lista at 0, so PrepararAsync later picks a default list.
		_lista = idLista ?? 0;

		await SiguienteAsync();
	}

	/// <summary>
	///  Añade a quien se escribe, a la lista que la página dejó abierta.
	/// </summary>
	async Task AnadirAsync()
	{
		_error = null;

		// The email is validated trimmed and saved trimmed.
		if (!ValidadorEmail.EsValida(_email.Trim())) {
			_error = T!["Bienvenida.Contactos.EmailMal"];
			return;
		}

		try {
			int lista = _listaManual ?? await ListaManualAsync();
			_listaManual = lista;

			await Contactos!.GuardarAsync(
				new Contacto {
					Email      = _email.Trim(),
					Nombre     = _nombre,
					Empresa    = _empresa,
					OrigenDato = T!["Bienvenida.Contactos.Origen"],
				},
				[lista], []);

			_anadidos.Add(_nombre.Trim() is { Length: > 0 } n
				? $"{n} <{_email.Trim()}>" : _email.Trim());

			// The inputs are cleared only after a successful save. When an exception is caught,
			// the typed values remain for correction.
			_email = _nombre = _empresa = "";
		}
		catch (EmailRepetidoException) {
			_error = T!["Bienvenida.Contactos.Repetido"];
		}
		catch (LimiteDelPlanException e) {
			_error = e.Message;
		}
	}

	/// <summary>
	///  La lista en la que el asistente mete a la mano a su gente.
	/// </summary>
	/// <remarks>
	///  Una se reutiliza si ya está puesta —volver a correr el asistente
	///  no debe multiplicarlas— y si no, se crea con el nombre que el
	///  asistente ofrece.
	/// </remarks>
	async Task<int> ListaManualAsync()
	{
		string nombre = T!["Bienvenida.Contactos.Lista"];

		var existente = (await Contactos!.ListasAsync())
			.FirstOrDefault(l => l.Nombre == nombre);

		// The list is matched by its exact name in the current language, so a run in another
		// language finds no match and creates a second list.
		return existente?.Id
			?? await Contactos!.GuardarListaAsync(null, nombre, null);
	}

	async Task ElegirSecuenciaAsync(string id)
	{
		_secuencia = id;

		SecuenciaEjemplo ejemplo = Galeria.Secuencias.First(s => s.Id == id);
		_nombreCampana = await Campanas!.NombreLibreAsync(ejemplo.Nombre(Preferencias!.Idioma));
	}

	async Task CrearCampanaAsync()
	{
		// Nothing happens until a sequence is chosen.
		if (_secuencia is null) return;

		_creando = true;
		_errorCampana = null;

		try {
			// El primer buzón activo, si lo hay.
			IReadOnlyList<ResumenBuzon> buzones = await Buzones!.ListarAsync();

			// If no mailbox is active, this is null and the campaign is created without one.
			int? buzon = buzones
				.Select(b => b.Remitente)
				.FirstOrDefault(r => r.Activo)?.Id;

			// El nombre puesto a mano manda; si se ha borrado, uno libre a
			// partir del de la secuencia.
			string nombre = _nombreCampana.Trim() is { Length: > 0 } a
				? a
				: await Campanas!.NombreLibreAsync(
					Galeria.Secuencias.First(s => s.Id == _secuencia).Nombre(Preferencias!.Idioma));

			int id = await Campanas!.CrearAsync(nombre, buzon, Preferencias!.Idioma,
				new OrigenCampana(Secuencia: _secuencia));

			// A value of 0 means no list was chosen, so nothing is subscribed.
			if (_lista > 0)
				await Campanas!.ApuntarAsync(id, _lista, null, null);

			// Only InvalidOperationException is shown to the user. Any other exception propagates,
			// and finally still clears the busy flag.
			await Preferencias!.TerminarPrimerArranqueAsync();

			Navegacion!.NavigateTo($"campanas/{id}");
		}
		catch (InvalidOperationException e) {
			_errorCampana = e.Message;
		}
		finally {
			_creando = false;
		}
	}

	async Task TerminarAsync()
	{
		await Preferencias!.TerminarPrimerArranqueAsync();

		Navegacion!.NavigateTo("");
	}

	/// <summary>
	/// InvokeAsync routes the repaint through the renderer's dispatcher, whatever thread raises
	/// Cambio.
	/// </summary>
	void Repintar() => InvokeAsync(StateHasChanged);

	/// <summary>
	/// Removes the handler so the preferences service stops calling into this disposed page.
	/// </summary>
	public void Dispose() => Preferencias!.Cambio -= Repintar;
}
