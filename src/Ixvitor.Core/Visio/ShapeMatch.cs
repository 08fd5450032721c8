/*
 * Pairs a drawing shape with its matched device and the rule used, and phrases that rule for
 * display.
 */
using Ixvitor.Core.Inventory;

namespace Ixvitor.Core.Visio;

/// <summary>One shape paired with the device it stands for.</summary>
public sealed record ShapeMatch(VisioShape Shape, NetworkNode? Node, MatchMethod Method, int Confidence)
{
    /// <summary>
    /// Confidence appears only for close-name matches; any other value reads as no match.
    /// </summary>
    public string Explanation => Method switch
    {
        MatchMethod.IpAddress => $"IP {Node.IpAddress} found in the shape",
        MatchMethod.ExactName => "Exact name match",
        MatchMethod.ShortName => "Name matches without the domain",
        MatchMethod.CloseName => $"Close name match ({Confidence}%)",
        MatchMethod.Manual => "Chosen by you",
        _ => "No match found",
    };
}
