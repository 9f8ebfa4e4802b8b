using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Galritor.Contratos.Api;
using Galritor.Core.Altas;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Envios;
using Galritor.Core.Licencias;
using Galritor.Core.Seguridad;
using Galritor.Datos;
using Galritor.Datos.Modelo;

namespace Galritor.Core.Sincronizacion;

/// <summary>
/// Lo que Galritor puede hacer con la red, con el programa ya abierto. Pregunta a la plataforma qué
/// han hecho los destinatarios y se lo apunta a cada contacto donde la campaña se envió: la primera
/// apertura, la último clic, las veces — exactamente lo que <see cref="GestorContactos.ReindexarAsync"/>
/// suma desde los envíos —, y borra de la lista a quien ha pedido no saber más.
/// </summary>
public sealed class SincronizadorGalritor(
	IDbContextFactory<ContextoLocal> fabrica, ClienteApi api, TimeProvider reloj, IPlanActual plan,
	InformacionPrograma programa) : ISincronizadorBajas
{
	/// <summary>
	/// Cada cuánto se pregunta por los envíos. Lo que tarda un destinatario en abrir es a horas vista,
	/// y consultar más a menudo daría la sensación contraria: que todo va mal.
	/// </summary>
	public static readonly TimeSpan IntervaloEnviando = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Cada cuánto se pregunta por los avisos. Son cambios de horas o días, no del minuto, y la
	/// plataforma no merece encontrarse a miles de programas consultándola cada pocos minutos.
	/// </summary>
	public static readonly TimeSpan IntervaloAvisos = TimeSpan.FromHours(1);

	/// <summary>
	/// Cada cuánto se vuelve a pedir el calendario del país. Es algo que cambia muy de tarde en tarde,
	/// así que con una vez al día sobra.
	/// </summary>
	public static readonly TimeSpan IntervaloFestivos = TimeSpan.FromDays(1);

	/// <summary>
	/// Cada cuánto se vuelven a mandar los datos agregados. Uno al día basta para saber cuántas
	/// campañas mueve cada instalación.
	/// </summary>
	public static readonly TimeSpan IntervaloTelemetria = TimeSpan.FromDays(1);

	/// <summary>
	/// Cuántas supresiones mandan de un golpe. Una lista de supresiones crece con los años, y el
	/// programa puede pasar mucho tiempo cerrado: mandarlas todas a una habría hecho que la llamada
	/// se cayera por tamaño o por tiempo, con todo el trabajo hecho y sin apuntar.
	/// </summary>
	private const int SupresionesPorLote = 5_000;

	/// <summary>
	/// La comprobación cuando el programa está abierto. Como mucho se acuerda de sí misma cada cinco
	/// minutos, así que se puede llamar sin miedo y no gasta la cuota de la red para nada.
	/// </summary>
	public async Task SincronizarSiTocaAsync(CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ultima = await FechaAsync(new Ajustes(bd), "Sincronizacion.Ultima", ct);

		if (ultima is not null && reloj.GetUtcNow().UtcDateTime - ultima.Value < IntervaloEnviando)
			return;

		await SincronizarAsync(ct);
	}

	/// <summary>
	/// Saca de la red lo nuevo, con sus propios contextos de base de datos y fuera de la vista.
	/// Confirma lo que ha recibido, y solo lo ha confirmado si está apuntado donde toca.
	/// 
	/// Hay un contexto por cada parte del trabajo y no solo uno al principio: las lecturas y las
	/// subidas a la red no comparten la misma conexión a medio leer.
	/// </summary>
	public async Task<InformeSincronizacion> SincronizarAsync(CancellationToken ct = default)
	{
		var informe = new InformeSincronizacion();

		await using (var bd = await fabrica.CreateDbContextAsync(ct))
		{
			// Un programa sin instalar en ninguna parte no tiene de quién esperar nada, y la plataforma
			// contestaría 401 cada vez.
			if (await new Ajustes(bd).TextoAsync("Instalacion.Guid", ct) is not [_, ..])
				return informe;
		}

		// Cada parte del trabajo va por su cuenta: si una falla por la red, las demás siguen.
		await PasoAsync(informe, "eventos", () => EventosAsync(informe, ct), ct);
		await PasoAsync(informe, "altas", () => AltasAsync(informe, forzar: false, ct), ct);
		await PasoAsync(informe, "supresiones", () => SupresionesAsync(informe, ct), ct);
		await PasoAsync(informe, "versiones-web", () => VersionesWebAsync(informe, ct), ct);
		await PasoAsync(informe, "perfil-baja", () => PerfilBajaAsync(informe, ct), ct);
		await PasoAsync(informe, "festivos", () => FestivosAsync(informe, ct), ct);
		await PasoAsync(informe, "avisos", () => AvisosAsync(ct), ct);
		await PasoAsync(informe, "telemetria", () => TelemetriaAsync(informe, ct), ct);

		await using (var bd = await fabrica.CreateDbContextAsync(ct))
			await new Ajustes(bd).GuardarAsync("Sincronizacion.Ultima", Fecha(reloj.GetUtcNow().UtcDateTime), ct);

		return informe;
	}

	/// <summary>
	/// Una parte del trabajo, y solo el problema de la red —esperado: se corta la conexión, la
	/// plataforma contesta mal de vez en cuando— no impide las demás. Se apunta para el que quiera
	/// verlo. Cualquier otra cosa es un fallo y sigue hacia arriba, no se traga como "sin conexión".
	/// </summary>
	private static async Task PasoAsync(
		InformeSincronizacion informe, string paso, Func<Task> accion, CancellationToken ct)
	{
		try
		{
			await accion();
		}
		catch (Exception ex) when (
			ex is HttpRequestException or ErrorApiException or JsonException ||
			ex is TaskCanceledException && !ct.IsCancellationRequested)
		{
			informe.Errores.Add($"{paso}: {ex.Message}");
		}
	}

	/// <summary>
	/// Los pendientes, página a página, y solo se avanza el marcador cuando están apuntados. El
	/// marcador no puede salirse por delante del trabajo: si fallara un evento a mitad de página
	/// con el marcador ya avanzado, se perdería.
	/// </summary>
	private async Task EventosAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		PaginaEventos pagina;

		do
		{
			long cursor;
			await using (var bd = await fabrica.CreateDbContextAsync(ct))
			{
				var guardado = await new Ajustes(bd).TextoAsync("Sincronizacion.Cursor", ct);
				cursor = long.TryParse(guardado, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
			}

			pagina = await api.GetAsync<PaginaEventos>(
				$"/v1/eventos?cursor={cursor.ToString(CultureInfo.InvariantCulture)}", ct, firmar: true);

			if (pagina.Eventos.Count > 0)
			{
				await using var bd = await fabrica.CreateDbContextAsync(ct);
				await using var tx = await bd.Database.BeginTransactionAsync(ct);

				foreach (var e in pagina.Eventos)
					await AplicarAsync(bd, e, informe, ct);

				// El cursor se apunta en la misma base de datos y en la misma transacción que el efecto.
				await new Ajustes(bd).GuardarAsync("Sincronizacion.Cursor", pagina.Cursor.ToString(CultureInfo.InvariantCulture), ct);
				await tx.CommitAsync(ct);
			}

			// Se confirma a la plataforma lo recibido hasta el cursor, para que no lo vuelva a mandar.
			if (pagina.Cursor > 0)
				await api.EnviarAsync(HttpMethod.Post, "/v1/eventos/confirmar", new ConfirmarEventos(pagina.Cursor), ct);
		}
		while (pagina.HayMas);
	}

	/// <summary>
	/// Atribuye el evento al contacto. Los conteos se incrementan con ORM y no con SQL plano: son la
	/// copia que consultan la lista y el detalle, y el que los recalcula con ReindexarAsync
	/// muestra lo mismo.
	/// </summary>
	private async Task AplicarAsync(ContextoLocal bd, EventoSeguimiento e, InformeSincronizacion informe, CancellationToken ct)
	{
		var envio = await bd.Envios.FirstOrDefaultAsync(x => x.Token == e.Token, ct);

		// Llegó sin estar allí: de otro programa que lo mandó, o de antes de migrar a la plataforma.
		// Aquí no se inventa.
		if (envio is null)
		{
			informe.SinEnvio++;
			return;
		}

		var contacto = await bd.Contactos.FirstAsync(c => c.Id == envio.IdContacto, ct);
		var fecha = DateTime.SpecifyKind(e.Fecha, DateTimeKind.Utc);

		switch (e.Tipo)
		{
			case TipoEvento.Apertura:
				bd.Aperturas.Add(new Apertura
				{
					IdEnvio = envio.Id, Fecha = fecha, EsProxy = e.EsProxy, Dispositivo = Dispositivo(e.Dispositivo ?? default),
				});
				envio.NumAperturas++;
				envio.PrimeraApertura ??= fecha;
				envio.UltimaApertura = Max(envio.UltimaApertura, fecha);
				contacto.TotalAperturas++;
				contacto.UltimaApertura = Max(contacto.UltimaApertura, fecha);
				if (!e.EsProxy)
				{
					envio.NumAperturasHumanas++;
					contacto.UltimaAperturaHumana = Max(contacto.UltimaAperturaHumana, fecha);
				}
				informe.Aperturas++;
				break;

			case TipoEvento.Clic:
				bd.Clics.Add(new Clic { IdEnvio = envio.Id, Fecha = fecha, Url = e.Url ?? "" });
				envio.NumClics++;
				envio.PrimerClic ??= fecha;
				// El clic lleva mirado el correo con toda seguridad, aunque la apertura se haya perdido
				// por el camino.
				envio.PrimeraApertura ??= fecha;
				envio.UltimaApertura = Max(envio.UltimaApertura, fecha);
				contacto.TotalClics++;
				contacto.UltimoClic = Max(contacto.UltimoClic, fecha);
				contacto.UltimaAperturaHumana = Max(contacto.UltimaAperturaHumana, fecha);
				informe.Clics++;
				break;

			// Las dos cosas son el mismo trabajo: dar de baja al contacto y dejar anotado de dónde partió
			// el pedido.
			case TipoEvento.Baja or TipoEvento.BajaPorClic:
				envio.FechaBaja ??= fecha;
				await bd.SaveChangesAsync(ct);

				await new GestorContactos(bd, reloj, plan).DarDeBajaAsync(
					envio.IdContacto, MotivoBaja(e), e.Tipo == TipoEvento.BajaPorClic ? "un-clic" : "enlace", envio.Id, ct);
				informe.Bajas++;
				return;
		}

		await bd.SaveChangesAsync(ct);
	}

	/// <summary>
	/// El motivo del pedido, con la palabra como la ha escrito quien la recibe: si no nos suena, el
	/// pedido se apunta igual con el motivo que venía.
	/// </summary>
	private static string MotivoBaja(EventoSeguimiento e)
	{
		if (e.Tipo == TipoEvento.BajaPorClic)
			return TextosCore.Interfaz("Baja.UnClic");

		if (string.IsNullOrWhiteSpace(e.Motivo))
			return TextosCore.Interfaz("Baja.DesdeElCorreo");

		var partes = e.Motivo.Split(": ", 2);
		var clave = "Baja.Motivo." + partes[0];

		return TextosCore.Existe(clave)
			? TextosCore.Interfaz(clave) + (partes.Length > 1 ? ": " + partes[1] : "")
			: e.Motivo;
	}

	/// <summary>
	/// Las supresiones que todavía no están en la plataforma, de lote en lote, y solo se marcan las
	/// que se han mandado.
	/// </summary>
	private async Task SupresionesAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);

		var porSubir = await bd.Supresiones.Where(s => !s.Subida)
			.Select(s => new { s.EmailNorm, s.Fecha }).ToListAsync(ct);
		var vetados = await bd.Vetados.Where(v => !v.Subido)
			.Select(v => new { v.Huella, v.Fecha }).ToListAsync(ct);

		// El correo pasa a huella: a la plataforma no le llega una sola dirección.
		var huellas = porSubir.Select(s => new HuellaSupresion(Huellas.De(s.EmailNorm), TipoSupresion.Correo, s.Fecha))
			.Concat(vetados.Select(v => new HuellaSupresion(v.Huella, TipoSupresion.Vetado, v.Fecha)))
			.ToList();

		foreach (var lote in huellas.Chunk(SupresionesPorLote))
			await api.EnviarAsync(HttpMethod.Put, "/v1/supresiones", new SubirSupresiones(lote), ct);

		// Lo mandado se marca por el correo y no por la tabla entera: mientras duraba la subida pudieron
		// entrar supresiones nuevas, y marcarlas habría dado por enviado algo que no lo está.
		var emails = porSubir.Select(b => b.EmailNorm).ToList();
		var vetadas = vetados.Select(v => v.Huella).ToList();
		await bd.Supresiones.Where(s => emails.Contains(s.EmailNorm))
			.ExecuteUpdateAsync(x => x.SetProperty(s => s.Subida, true), ct);
		await bd.Vetados.Where(v => vetadas.Contains(v.Huella))
			.ExecuteUpdateAsync(x => x.SetProperty(v => v.Subido, true), ct);

		informe.SupresionesSubidas += huellas.Count;
	}

	/// <summary>
	/// La versión web de todo mensaje activo, si ha cambiado desde la última vez que se mandó.
	/// 
	/// Primero se mira en el propio programa, con la huella del asunto y el cuerpo, y solo se llama
	/// a la plataforma si no es la misma. Al final se le dice qué mensajes siguen activos.
	/// </summary>
	private async Task VersionesWebAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ajustes = new Ajustes(bd);
		var hoy = DateOnly.FromDateTime(reloj.GetLocalNow().DateTime);

		var activos = await bd.Mensajes.AsNoTracking()
			.Where(m => m.Activo && m.Campana.Activa)
			.Select(m => new { m.Id, m.Versiones, Campana = m.Campana.Nombre, Remitente = m.Campana.Remitente!.NombreDe })
			.ToListAsync(ct);

		foreach (var m in activos)
		{
			foreach (var v in m.Versiones)
			{
				var html = CompositorMensaje.VersionGenerica(
					v.CuerpoHtml, v.Preheader, v.Asunto, v.Idioma, hoy, m.Campana, m.Remitente ?? "");
				var clave = string.Concat("VersionWeb.Huella.", m.Id.ToString(CultureInfo.InvariantCulture), ".", v.Idioma);
				var huella = Huella(string.Concat(v.Asunto, "\n", html));

				if (await ajustes.TextoAsync(clave, ct) == huella)
					continue;

				await api.EnviarAsync(HttpMethod.Put, RutasApi.VersionWeb(m.Id), new VersionWeb(v.Idioma, v.Asunto, html), ct);
				await ajustes.GuardarAsync(clave, huella, ct);
				informe.VersionesWebSubidas++;
			}
		}

		await api.EnviarAsync(HttpMethod.Post, "/v1/mensajes/activos", new MensajesActivos([.. activos.Select(m => m.Id)]), ct);
	}

	/// <summary>
	/// Los datos de la empresa que muestra la página de baja, solo si han cambiado desde la última
	/// vez que se mandaron.
	/// </summary>
	private async Task PerfilBajaAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ficha = await bd.FichaEmpresa.AsNoTracking().FirstOrDefaultAsync(ct);

		if (ficha is null || string.IsNullOrWhiteSpace(ficha.RazonSocial))
			return;

		var perfil = new PerfilBaja(
			string.IsNullOrWhiteSpace(ficha.NombreComercial) ? ficha.RazonSocial : ficha.NombreComercial,
			Https(ficha.LogoUrl), ficha.ColorPrincipal, Https(ficha.Web), null);
		var ajustes = new Ajustes(bd);
		var huella = Huella(JsonSerializer.Serialize(perfil));

		if (await ajustes.TextoAsync("PerfilBaja.Huella", ct) == huella)
			return;

		await api.EnviarAsync(HttpMethod.Put, "/v1/perfil-baja", perfil, ct);
		await ajustes.GuardarAsync("PerfilBaja.Huella", huella, ct);
		informe.PerfilSubido = true;
	}

	/// <summary>
	/// Los festivos del país, de este año y del siguiente. Los que vinieron de la plataforma se
	/// sustituyen; los días que ya había puesto el usuario no se tocan ni se repiten.
	/// </summary>
	private async Task FestivosAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ajustes = new Ajustes(bd);
		var pais = await ajustes.TextoAsync("Festivos.Pais", ct);

		if (pais.Length != 2 || !await TocaAsync(ajustes, "Sincronizacion.Festivos", IntervaloFestivos, ct))
			return;

		var region = await ajustes.TextoAsync("Festivos.Region", ct);
		var anio = reloj.GetLocalNow().Year;

		foreach (var a in new[] { anio, anio + 1 })
		{
			var ruta = string.Concat(
				$"/v1/festivos?pais={pais}&anio={a.ToString(CultureInfo.InvariantCulture)}",
				region.Length > 0 ? "&region=" + Uri.EscapeDataString(region) : "");
			var festivos = await api.GetAsync<List<Festivo>>(ruta, ct, firmar: true);
			var inicio = new DateOnly(a, 1, 1);
			var fin = new DateOnly(a, 12, 31);

			await bd.DiasSinEnvio
				.Where(d => d.Origen == OrigenDiaSinEnvio.Festivo && d.Fecha >= inicio && d.Fecha <= fin)
				.ExecuteDeleteAsync(ct);

			var propios = (await bd.DiasSinEnvio
				.Where(d => d.Fecha >= inicio && d.Fecha <= fin)
				.Select(d => d.Fecha)
				.ToListAsync(ct)).ToHashSet();

			bd.DiasSinEnvio.AddRange(festivos
				.Where(x => !propios.Contains(x.Fecha))
				.Select(x => new DiaSinEnvio { Fecha = x.Fecha, Descripcion = x.Nombre, Origen = OrigenDiaSinEnvio.Festivo }));
			await bd.SaveChangesAsync(ct);
			informe.Festivos += festivos.Count;
		}

		await ajustes.GuardarAsync("Sincronizacion.Festivos", Fecha(reloj.GetUtcNow().UtcDateTime), ct);
	}

	/// <summary>
	/// Los avisos de la plataforma, guardados tal cual para que el programa los muestre.
	/// </summary>
	private async Task AvisosAsync(CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ajustes = new Ajustes(bd);

		if (!await TocaAsync(ajustes, "Sincronizacion.Avisos", IntervaloAvisos, ct))
			return;

		var avisos = await api.GetAsync<List<AvisoGalritor>>("/v1/avisos", ct, firmar: true);
		await ajustes.GuardarAsync("Avisos.Galritor", JsonSerializer.Serialize(avisos, ClienteApi.Json), ct);
		await ajustes.GuardarAsync("Sincronizacion.Avisos", Fecha(reloj.GetUtcNow().UtcDateTime), ct);
	}

	/// <summary>
	/// Los datos agregados de la instalación: solo recuentos, ninguna dirección ni ningún nombre.
	/// </summary>
	private async Task TelemetriaAsync(InformeSincronizacion informe, CancellationToken ct)
	{
		await using var bd = await fabrica.CreateDbContextAsync(ct);
		var ajustes = new Ajustes(bd);

		if (!await TocaAsync(ajustes, "Sincronizacion.Telemetria", IntervaloTelemetria, ct))
			return;

		var ahora = reloj.GetUtcNow().UtcDateTime;
		var hace30 = ahora.AddDays(-30);
		var enviados = bd.Envios.Where(e => e.Estado == EstadoEnvio.Enviado);

		var telemetria = new Telemetria(
			DateOnly.FromDateTime(ahora),
			programa.Version,
			programa.Windows,
			programa.Idioma,
			programa.Pais,
			await FechaAsync(ajustes, "Instalacion.Fecha", ct),
			await bd.Contactos.CountAsync(ct),
			await bd.Contactos.CountAsync(c => c.Estado == EstadoContacto.Activo, ct),
			await bd.Listas.CountAsync(ct),
			await bd.Campanas.CountAsync(ct),
			await bd.Campanas.CountAsync(c => c.Activa, ct),
			await bd.Mensajes.CountAsync(ct),
			await bd.Mensajes.CountAsync(m => m.Activo, ct),
			await bd.Remitentes.CountAsync(ct),
			await enviados.LongCountAsync(ct),
			await enviados.CountAsync(e => e.FechaEnvio >= hace30, ct),
			await bd.Envios.SumAsync(e => e.NumAperturas, ct),
			await bd.Envios.SumAsync(e => e.NumAperturasHumanas, ct),
			await bd.Envios.SumAsync(e => e.NumClics, ct),
			await bd.Bajas.LongCountAsync(ct),
			await bd.Envios.LongCountAsync(e => e.Rebotado, ct),
			await enviados.MaxAsync(e => e.FechaEnvio, ct));

		await api.EnviarAsync(HttpMethod.Post, "/v1/telemetria", telemetria, ct);
		await ajustes.GuardarAsync("Sincronizacion.Telemetria", Fecha(ahora), ct);
		informe.Telemetria = true;
	}

	/// <summary>
	/// Las altas en el momento, a petición del usuario: publica los formularios aunque no toque y
	/// recoge lo pendiente.
	/// </summary>
	public async Task<InformeSincronizacion> AltasAhoraAsync(CancellationToken ct = default)
	{
		var informe = new InformeSincronizacion();
		await PasoAsync(informe, "altas", () => AltasAsync(informe, forzar: true, ct), ct);
		return informe;
	}

	/// <summary>
	/// Publica las campañas que aceptan altas si han cambiado (o una vez al día, o cuando se fuerza)
	/// y recoge las altas pendientes, página a página, con el marcador en la misma transacción.
	/// </summary>
	private async Task AltasAsync(InformeSincronizacion informe, bool forzar, CancellationToken ct)
	{
		bool recoger;

		await using (var bd = await fabrica.CreateDbContextAsync(ct))
		{
			var ajustes = new Ajustes(bd);
			var publicar = await PublicacionAltasAsync(bd, ajustes, ct);
			var algo = publicar.Campanas.Count > 0 || publicar.HuellaClave is not null;
			var huella = Huella(JsonSerializer.Serialize(publicar));
			var guardada = await ajustes.TextoAsync("Altas.Huella", ct);
			var toca = await TocaAsync(ajustes, "Altas.Publicadas", TimeSpan.FromDays(1), ct);

			if (guardada != huella && (algo || guardada.Length > 0) || algo && (toca || forzar))
			{
				await api.EnviarAsync(HttpMethod.Put, "/v1/altas/campanas", publicar, ct);
				await ajustes.GuardarAsync("Altas.Huella", huella, ct);
				await ajustes.GuardarAsync("Altas.Publicadas", Fecha(reloj.GetUtcNow().UtcDateTime), ct);
				informe.AltasPublicadas = true;
			}

			recoger = algo || await bd.Campanas.AnyAsync(c => c.CodigoAltas != null, ct);
		}

		if (!recoger)
			return;

		PaginaAltas pagina;

		do
		{
			long cursor;
			await using (var bd = await fabrica.CreateDbContextAsync(ct))
			{
				var guardado = await new Ajustes(bd).TextoAsync("Altas.Cursor", ct);
				cursor = long.TryParse(guardado, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
			}

			pagina = await api.GetAsync<PaginaAltas>(
				$"/v1/altas/pendientes?cursor={cursor.ToString(CultureInfo.InvariantCulture)}", ct, firmar: true);

			if (pagina.Altas.Count > 0)
			{
				await using var bd = await fabrica.CreateDbContextAsync(ct);
				await using var tx = await bd.Database.BeginTransactionAsync(ct);

				var receptor = new ReceptorAltas(bd, reloj, plan);
				foreach (var alta in pagina.Altas)
					await receptor.AplicarAsync(alta, ct);

				await new Ajustes(bd).GuardarAsync("Altas.Cursor", pagina.Cursor.ToString(CultureInfo.InvariantCulture), ct);
				await tx.CommitAsync(ct);
				informe.Altas += pagina.Altas.Count;
			}

			if (pagina.Cursor > 0)
				await api.EnviarAsync(HttpMethod.Post, "/v1/altas/confirmar", new ConfirmarAltas(pagina.Cursor), ct);
		}
		while (pagina.HayMas);
	}

	/// <summary>
	/// Las campañas que aceptan altas, ordenadas por su código, y la huella de la clave si la hay.
	/// </summary>
	private static async Task<PublicarAltas> PublicacionAltasAsync(ContextoLocal bd, Ajustes ajustes, CancellationToken ct)
	{
		var campanas = await bd.Campanas.AsNoTracking()
			.Where(c => c.AltasActivas && c.CodigoAltas != null && c.Archivada == null)
			.OrderBy(c => c.CodigoAltas)
			.Select(c => new EntradaAltas(c.CodigoAltas!, c.Id, c.IdiomaPorDefecto, c.UrlGraciasAltas))
			.ToListAsync(ct);

		var huellaClave = await ajustes.TextoAsync("Altas.HuellaClave", ct);

		return new PublicarAltas(campanas, huellaClave.Length > 0 ? huellaClave : null);
	}

	private async Task<bool> TocaAsync(Ajustes ajustes, string clave, TimeSpan intervalo, CancellationToken ct)
	{
		var ultima = await FechaAsync(ajustes, clave, ct);
		return ultima is null || reloj.GetUtcNow().UtcDateTime - ultima.Value >= intervalo;
	}

	private static async Task<DateTime?> FechaAsync(Ajustes ajustes, string clave, CancellationToken ct)
	{
		return DateTime.TryParse(
			await ajustes.TextoAsync(clave, ct), CultureInfo.InvariantCulture,
			DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fecha)
			? fecha
			: null;
	}

	private static string Fecha(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);

	private static DateTime Max(DateTime? a, DateTime b) => a is { } c && c > b ? c : b;

	private static string? Dispositivo(Galritor.Contratos.Api.Dispositivo d) => d != default ? d.ToString() : null;

	private static string? Https(string? url) =>
		Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? url : null;

	private static string Huella(string texto) =>
		Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
}
