/*
 * Wraps one ShapeMatch so the user can change its node. The constructor copies the match and
 * remembers the starting node. Picking a node with a different NodeId rewrites How and Confidence
 * as a user choice. ToMatch rebuilds a ShapeMatch, marked Manual whenever a node is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Visio;

namespace Ixvitor.App.ViewModels;

/// <summary>One shape in the diagram, with the device you've settled on for it.</summary>
public sealed partial class MatchRow : ObservableObject
{
    public MatchRow(ShapeMatch match, IReadOnlyList<NetworkNode> choices)
    {
        Shape = match.Shape;
        Choices = choices;
        _node = match.Node;
        _how = match.Explanation;
        _confidence = match.Confidence;
        _original = match.Node;
    }

    public VisioShape Shape { get; }

    /// <summary>What the shape says, for the left-hand column.</summary>
    public string ShapeText => Shape.DisplayText;

    public IReadOnlyList<NetworkNode> Choices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMatched))]
    private NetworkNode? _node;

    [ObservableProperty] private string _how;
    [ObservableProperty] private int _confidence;

    public bool IsMatched => Node is not null;

    public ShapeMatch ToMatch() => new(Shape, Node, Node is null ? MatchMethod.None : MatchMethod.Manual, Confidence);

    /// <summary>
    /// The node the match arrived with; it is set once and compared by NodeId on every change.
    /// </summary>
    private readonly NetworkNode? _original;

    partial void OnNodeChanged(NetworkNode? value)
    {
        // A null NodeId equals another null, so clearing a match that started empty also returns
        // here.
        if (value?.NodeId == _original?.NodeId) return;

        How = value is null ? "Skipped by you" : "Chosen by you";
        Confidence = value is null ? 0 : 100;
    }
}
