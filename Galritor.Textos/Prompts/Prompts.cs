namespace Galritor.Textos.Prompts;

/// <summary>Identifica los textos de los prompts de IA.</summary>
public sealed class Prompts;
