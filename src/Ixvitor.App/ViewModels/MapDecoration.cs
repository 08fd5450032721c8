namespace Ixvitor.App.ViewModels;

/// <summary>
/// A labelled decoration placed at a position on the map.
/// </summary>
/// <param name="X">X-coordinate of the decoration.</param>
/// <param name="Y">Y-coordinate of the decoration.</param>
/// <param name="Text">Label text of the decoration.</param>
public sealed record MapDecoration(int X, int Y, string Text);
