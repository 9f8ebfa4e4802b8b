/*
 * Defines the names of configuration settings as string constants, plus a read-only table that
 * pairs some of those names with default values. The constants' values, not their identifiers, are
 * the key text, so changing a value changes which entry a lookup finds. PorDefecto holds every
 * default as text, including numeric ones, so whoever reads a value has to parse it.
 */
using System.Collections.Generic;

namespace Galritor.Core;
public static class ClavesAjustes
{
	//Ventana horaria de envío.
	public const string HoraInicioEnvios = "HoraInicioEnvios";
	/// <summary>
	/// With the defaults, the sending window starts at hour 8 and ends at hour 17, and each end is
	/// stored under its own key.
	/// </summary>
	public const string HoraFinEnvios = "HoraFinEnvios";

	//Tope de envíos por hora hacia un mismo dominio.
	public const string MaxPorDominioHora = "MaxPorDominioHora";

	/// <summary>
	/// Its default in PorDefecto is "3", which is stored as text like every other default.
	/// </summary>
	public const string UmbralRebotesBlandos = "UmbralRebotesBlandos";

	public const string EmailPruebas = "EmailPruebas";
	public const string EmailAdministracion = "EmailAdministracion";
	public const string InformeDiario = "InformeDiario";
	public const string InformeDiarioHora = "InformeDiarioHora";
	public const string InformeDiarioUltimo = "InformeDiarioUltimo";
	public const string IdiomaInterfaz = "IdiomaInterfaz";
	/// <summary>
	/// From here on, most keys use a dotted Group.Name form, which groups related settings under a
	/// shared first segment.
	/// </summary>
	public const string PrefijoInstalacion = "Instalacion.Prefijo";
	public const string Instalacion = "Instalacion.Id";
	public const string InstalacionGuid = "Instalacion.Guid";
	public const string InstalacionFecha = "Instalacion.Fecha";
	public const string ApiUrlBase = "Api.UrlBase";
	public const string ApiSecreto = "Api.Secreto";
	public const string SeguimientoUrlBase = "Seguimiento.UrlBase";
	public const string SeguimientoClave = "Seguimiento.Clave";
	public const string LicenciaToken = "Licencia.Token";
	public const string LicenciaCodigo = "Licencia.Codigo";
	public const string LicenciaComprobada = "Licencia.Comprobada";
	public const string CuentaEmail = "Cuenta.Email";
	public const string SincronizacionCursor = "Sincronizacion.Cursor";
	public const string SincronizacionUltima = "Sincronizacion.Ultima";
	public const string SincronizacionTelemetria = "Sincronizacion.Telemetria";
	public const string SincronizacionFestivos = "Sincronizacion.Festivos";
	public const string SincronizacionAvisos = "Sincronizacion.Avisos";
	public const string AvisosGalritor = "Avisos.Galritor";
	public const string FestivosPais = "Festivos.Pais";
	public const string FestivosRegion = "Festivos.Region";
	public const string PerfilBajaHuella = "PerfilBaja.Huella";
	public const string AltasCursor = "Altas.Cursor";
	public const string AltasHuella = "Altas.Huella";
	public const string AltasPublicadas = "Altas.Publicadas";
	public const string AltasClave = "Altas.Clave";
	public const string AltasHuellaClave = "Altas.HuellaClave";
	/// <summary>
	/// Unlike the complete dotted keys around it, this value ends with a dot, and it has no entry
	/// in PorDefecto.
	/// </summary>
	public const string VersionWebHuella = "VersionWeb.Huella.";
	public const string InactivosEnvios = "Inactivos.Envios";
	public const string InactivosDias = "Inactivos.Dias";
	public const string RebotesPolitica = "Rebotes.Politica";
	public const string RebotesAccion = "Rebotes.Accion";
	public const string RebotesComprobarDominios = "Rebotes.ComprobarDominios";
	public const string RebotesLimpiarTodo = "Rebotes.LimpiarTodo";
	public const string RebotesDiasAtras = "Rebotes.DiasAtras";
	public const string RebotesCarpeta = "Rebotes.Carpeta";
	public const string RespuestasMinutos = "Respuestas.Minutos";
	/// <summary>
	/// This value also ends with a dot and has no default, unlike RespuestasMinutos, which defaults
	/// to "15".
	/// </summary>
	public const string RespuestasUltimaRevision = "Respuestas.Ultima.";
	public const string Tema = "Interfaz.Tema";
	public const string PrimerArranqueHecho = "PrimerArranque.Hecho";
	public const string PrimerArranquePaso = "PrimerArranque.Paso";
	public const string MinimizarAlCerrar = "Interfaz.MinimizarAlCerrar";
	public const string EmpezarAlAbrir = "Envio.EmpezarAlAbrir";
	public const string MantenerDespierto = "Envio.MantenerDespierto";
	public const string CopiasCarpeta = "Copias.Carpeta";
	public const string CopiasUltima = "Copias.Ultima";
	public const string TareaLicencia = "Tarea.Licencia";
	public const string TareaRebotes = "Tarea.Rebotes";
	public const string TareaInactivos = "Tarea.Inactivos";
	public const string TareaRespuestas = "Tarea.Respuestas";
	public const string PerfilIa = "Ia.Perfil";
	public const string LicenciaEstado = "Licencia.Estado";
	/// <summary>
	/// This key has no entry in PorDefecto, so indexing the table with it throws
	/// KeyNotFoundException, while TryGetValue returns false.
	/// </summary>
	public const string RegistroDatos = "Registro.Datos";

	/// <summary>
	/// The table is built with indexer initializers, so a key listed twice would keep its last
	/// value instead of throwing. Exposing it as IReadOnlyDictionary gives callers no Add or setter
	/// through this type. As an example, these defaults allow up to 20 sends per destination domain
	/// per hour between hours 8 and 17.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> PorDefecto = new Dictionary<string, string>
	{
		[MinimizarAlCerrar] = "1",
		[MantenerDespierto] = "1",

		//Ventana de envío.
		[HoraInicioEnvios] = "8",
		[HoraFinEnvios] = "17",

		//Cuota por dominio destino y hora.
		[MaxPorDominioHora] = "20",

		[UmbralRebotesBlandos] = "3",

		//Informe diario, desactivado por defecto.
		[InformeDiario] = "0",
		[InformeDiarioHora] = "20",

		//Inactividad.
		[InactivosEnvios] = "8",
		[InactivosDias] = "120",

		[RebotesPolitica] = "0",
		[RebotesAccion] = "3",
		[RebotesComprobarDominios] = "1",
		[RebotesLimpiarTodo] = "1",
		[RebotesDiasAtras] = "30",

		[RespuestasMinutos] = "15",

		[ApiUrlBase] = "https://api.servicio.example",
	};
}
