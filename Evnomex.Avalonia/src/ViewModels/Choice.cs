namespace Evnomex.Avalonia.ViewModels;

/// <summary>One pickable value: a label shown to the user and the value it stands for.</summary>
public sealed record Choice<T>(string Label, T Value)
{
    /// <summary>
    /// Lets a plain list show the label when no item template is set.
    /// </summary>
    public override string ToString() => Label;
}
