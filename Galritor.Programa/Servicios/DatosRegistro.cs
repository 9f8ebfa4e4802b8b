namespace Galritor.Programa.Servicios;

/// <summary>
/// Los datos que el cliente mete en el formulario de alta del traspaso.
/// </summary>
/// <param name="Email">El email del cliente.</param>
/// <param name="Nombre">El nombre y apellidos.</param>
/// <param name="Empresa">Empresa o sector.</param>
/// <param name="Pais">El país.</param>
/// <param name="Nif">El NIF/RIF.</param>
/// <param name="Comunicaciones">Si el cliente quiere recibir comunicaciones.</param>
/// <param name="CodigoTraspaso">
/// El código de traspaso, si el cliente lo ha tecleado.
/// </param>
public sealed record DatosRegistro(
	string Email,
	string Nombre,
	string Empresa,
	string Pais,
	string Nif,
	bool Comunicaciones,
	string? CodigoTraspaso = null);
