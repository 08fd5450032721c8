namespace Ixvitor.Core.Layout;

/// <summary>
/// One node's placed position and label.
/// </summary>
public sealed record Placement(int NodeId, string Opid, string Label, int X, int Y);

/// <summary>
/// These are mutable settings read by the layouts, and unset properties keep the defaults below.
/// With those defaults, a map 1600 wide aims for a height of 900. A fan-out of 30 nodes opens three
/// rows of 12, 12 and 6. Set UseShortNames before layout, because LabelFor reads it on every call.
/// </summary>
public sealed class LayoutOptions
{
    /// <summary>
    /// Place and draw each node's short name instead of its full caption.
    /// </summary>
    public bool UseShortNames { get; set; }

    /// <summary>The layout style.</summary>
    public LayoutStyle Style { get; set; }

    /// <summary>
    /// The name placed and drawn for a node — see <see cref="UseShortNames"/>.
    /// Layouts, overlap checks and the post-check must all use this one choice:
    /// measuring a caption and drawing a short name re-introduces overlaps.
    /// </summary>
    public string LabelFor(Inventory.NetworkNode n) => UseShortNames ? n.ShortName : n.Caption;

    /// <summary>
    /// Horizontal gap between adjacent label columns.
    /// </summary>
    public int MinColumnSpacing { get; set; } = 160;

    /// <summary>
    /// Vertical pitch between band rows.
    /// </summary>
    public int BandSpacing { get; set; } = 256;

    /// <summary>
    /// Columns in the endpoint grid.
    /// </summary>
    public int EndpointColumns { get; set; } = 4;

    /// <summary>
    /// Vertical pitch of endpoint-grid rows.
    /// </summary>
    public int EndpointRowSpacing { get; set; } = 128;

    /// <summary>
    /// Maximum nodes in one fan-out row before another row is opened.
    /// </summary>
    public int MaxFanOut { get; set; } = 12;

    /// <summary>
    /// Vertical pitch between fan-out rows.
    /// </summary>
    public int FanOutRowSpacing { get; set; } = 160;

    /// <summary>
    /// Target width-to-height aspect of the map.
    /// </summary>
    public double TargetAspect { get; set; } = 16.0 / 9;
}
