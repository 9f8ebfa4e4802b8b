namespace Galritor.Programa.Servicios;

/// <summary>Busca, descarga e instala las versiones nuevas del programa instalado.</summary>
public interface IActualizador
{
    bool Instalado { get; }
    Task<string?> BuscarAsync(string canal, CancellationToken ct = default);
    Task DescargarAsync(IProgress<int>? progreso, CancellationToken ct = default);
    void InstalarYReiniciar();
}

public enum EstadoActualizacion { NoInstalado, AlDia, Buscando, Descargando, Lista, Error }
