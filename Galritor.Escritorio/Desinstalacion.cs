using Microsoft.Win32;
using System.IO;

namespace Galritor.Escritorio;

/// <summary>
/// Lo que se limpia al desinstalar, que no está en ninguna carpeta del instalador.
/// </summary>
/// <remarks>
/// La entrada de arranque de Windows vive en el registro y no en la carpeta del programa;
/// y, si el aviso está, también se quitan los datos de la cuenta.
/// </remarks>
public static class Desinstalacion
{
    /// <summary>Donde están los datos de la cuenta.</summary>
    public static string CarpetaDatos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galritor");

    /// <summary>
    /// Lo que no se borra solo con la carpeta. Se llama justo antes de desinstalar: sin esto quedaba el arranque junto al
    /// reloj apuntando a una ventanita que no existe y, con el aviso de dentro de <c>Galritor</c>, los datos de la cuenta.
    /// </summary>
    public static void Limpiar()
    {
        // Only the current user's Run entry is touched.
        try
        {
            using RegistryKey? clave = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // A missing key or value counts as done.
            clave?.DeleteValue("Galritor", throwOnMissingValue: false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // No se pudo: mejor se queda la entrada que se borren los datos.
        }

        // The data goes only if the marker file is there; otherwise the account data stays.
        if (!File.Exists(Path.Combine(CarpetaDatos, "borrar-al-desinstalar"))) return;
        // The marker goes too, since it lives in the deleted folder.
        try
        {
            // La carpeta entera, con todo lo que la cuenta guardó en el equipo.
            Directory.Delete(CarpetaDatos, recursive: true);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // Algún archivo abierto: mala suerte, no es para hacer ruido.
        }
    }
}
