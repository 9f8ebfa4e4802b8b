namespace Galritor.Programa.Servicios;

/// <summary>Lo que el programa pide al escritorio donde corre: carpetas, diálogos, avisos, tema e imágenes.</summary>
public interface IEscritorio
{
    string Version { get; }
    string Windows { get; }
    string IdMaquina { get; }
    string CarpetaDatos { get; }
    bool ArrancaConWindows { get; set; }
    void AbrirEnlace(string url);
    Task<string?> GuardarComoAsync(string nombreSugerido, TipoFichero tipo);
    Task GuardarPdfAsync(string html, string ruta);
    Task<string?> ElegirFicheroAsync(TipoFichero tipo);
    Task<string?> ElegirCarpetaAsync();
    void Notificar(string titulo, string texto);
    void MantenerDespierto(bool activo);
    void AplicarTema(Tema tema);
    Task<ImagenPreparada?> PrepararImagenAsync(byte[] original);
    void Reiniciar();
}

/// <summary>Los tipos de fichero de los diálogos de abrir y guardar.</summary>
public enum TipoFichero { Tabla, Csv, Xlsx, Pdf, Texto, Copia, Zip }

/// <summary>El tema de color; el del sistema es el de por defecto.</summary>
public enum Tema { Sistema, Claro, Oscuro }
