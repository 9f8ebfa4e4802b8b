namespace Galritor.Programa;

/// <summary>Marca de los textos del programa (<c>TextosPrograma.resx</c>) para <c>IStringLocalizer</c>.</summary>
public sealed class TextosPrograma;
