/*
 * Wraps a network event for display: passes through its text, shows its time on the local clock,
 * maps its kind to a label and fixes its age as text once, from the current time given at
 * construction.
 */
using Ixvitor.Core.Inventory;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// One event for display, with its age as "3 min ago".
/// </summary>
public sealed class EventRow(NetworkEvent e, string device, DateTime nowUtc)
{
    public NetworkEvent Event { get; } = e;
    public string Device { get; } = device;
    public string Summary => Event.Summary;
    public string Message => Event.Message;
    public bool IsProblem => Event.IsProblem;
    public string Time => Event.TimeUtc.ToLocalTime().ToString("h:mm:ss tt");
    /// <summary>
    /// Worked out once, so it does not advance while the row stays on screen; Time is re-read on
    /// each access.
    /// </summary>
    public string When { get; } = Ago(nowUtc - e.TimeUtc);
    /// <summary>
    /// Any kind not listed shows as "Message".
    /// </summary>
    public string Kind => Event.Kind switch
    {
        EventKind.Loop => "Loop",
        EventKind.RootChange => "Root change",
        EventKind.TopologyChange => "Topology change",
        EventKind.NeighborDown => "Neighbour down",
        EventKind.NeighborUp => "Neighbour up",
        EventKind.LinkDown => "Link down",
        EventKind.LinkUp => "Link up",
        EventKind.VrfDown => "VRF down",
        EventKind.VrfUp => "VRF up",
        EventKind.VpcFault => "vPC",
        EventKind.PortBlocked => "Port blocked",
        EventKind.Restart => "Restart",
        _ => "Message",
    };

    /// <summary>
    /// For example, 30 s gives "just now", 50 s gives "1 min ago" through Math.Max, and 90 min
    /// gives "1 h 30 min ago". A negative span also gives "just now".
    /// </summary>
    public static string Ago(TimeSpan t)
    {
        if (t.TotalSeconds < 45) return "just now";
        if (t.TotalMinutes < 60) return $"{Math.Max(1, (int)t.TotalMinutes)} min ago";
        return $"{(int)t.TotalHours} h {t.Minutes} min ago";
    }

    public override string ToString() => $"{Device}: {Summary}, {When}";
}
