namespace Galritor.Core.Seguridad;

/// <summary>Protege los secretos que se guardan en la base (contraseñas de buzón, claves): cada sistema pone su implementación.</summary>
public interface IProtectorSecretos
{
    /// <summary>El texto protegido, listo para guardar.</summary>
    string Proteger(string textoPlano);

    /// <summary>El texto en claro de lo guardado; vacío si no puede recuperarse aquí.</summary>
    string Desproteger(string almacenado);
}
