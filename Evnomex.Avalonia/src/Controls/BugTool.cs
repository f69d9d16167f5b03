namespace Evnomex.Avalonia.Controls;

/// <summary>The bug-report screenshot editor's tools.</summary>
public enum BugTool { Crop, Pen, Arrow, Text }
