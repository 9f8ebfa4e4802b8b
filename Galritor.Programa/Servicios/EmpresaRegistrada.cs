namespace Galritor.Programa.Servicios;

// Qué empresa se registró y con qué NIF. El ajuste solo recuerda lo último.
public sealed record EmpresaRegistrada(string Empresa, string Nif, string Pais);
