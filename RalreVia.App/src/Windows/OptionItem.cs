namespace RalreVia.App.Windows;

/// <summary>One choice of a preferences combo box: shown by <see cref="Label"/>, selected by <see cref="Value"/>.</summary>
public sealed record OptionItem<T>(string Label, T Value);
