namespace Galritor.Programa.Servicios;

/// <summary>Lo que la revisión mira antes de enviar (<see cref="RevisionEnvio"/>).</summary>
public enum Requisito { Licencia, Quien, Campana, Mensajes, Quienes, Limite, Ficha, Seguridad, BuzonBien, Supresion, Pruebas }

/// <summary>Cómo está un buzón en el panel de inicio.</summary>
public enum SaludBuzon { Bien, Apagado, Sesion, Frenado }

/// <summary>En qué está una campaña.</summary>
public enum EstadoCampana { EnMarcha, Parada, PausadaPorFreno, Archivada }

/// <summary>Lo que se hace de una vez a los contactos elegidos.</summary>
public enum AccionMasiva { AnadirALista, QuitarDeLista, Etiquetar, QuitarEtiqueta, ApuntarACampana, SacarDeCampana, DarDeBaja }

/// <summary>Por qué se ordena la lista de contactos.</summary>
public enum OrdenContactos { Alta, Nombre, Email, Empresa, Actividad }

/// <summary>A quiénes se mira en el seguimiento de un correo.</summary>
public enum FiltroSeguimiento { Todos, Abrieron, HicieronClic, Bajas, Rebotes }

public enum FormatoExportacion { Csv, Xlsx }

public enum PeriodoResultados { Semana, Mes, Trimestre, Ano }
