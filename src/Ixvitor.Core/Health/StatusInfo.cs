/*
 * Pairs a numeric status code with its display text. From falls back to Describe when the text is
 * blank, and Kind sorts the code into good, bad, warning or muted, whatever the text says.
 */
namespace Ixvitor.Core.Health;

/// <summary>
/// Orion's node status code with its display text.
/// </summary>
public sealed record StatusInfo(int Code, string Text)
{
    /// <summary>
    /// Any code not listed here, such as 0 or 9, falls to Muted.
    /// </summary>
    public StatusKind Kind => Code switch
    {
        1 => StatusKind.Good,                    // Up
        2 or 4 or 14 => StatusKind.Bad,          // Down / Shutdown / Critical
        3 or 5 or 6 or 15 or 16 or 17 or 19 => StatusKind.Warning,
        _ => StatusKind.Muted,
    };

    /// <summary>Always returns something displayable.</summary>
    public static StatusInfo From(int code, string? text) =>
        new(code, string.IsNullOrWhiteSpace(text) ? Describe(code) : text);

    /// <summary>
    /// Unlisted codes still get text: 7 gives "Status 7", so From never returns a blank label.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => "Unknown",
        1 => "Up",
        2 => "Down",
        3 => "Warning",
        4 => "Shutdown",
        9 => "Unmanaged",
        10 => "Unplugged",
        11 => "External",
        12 => "Unreachable",
        14 => "Critical",
        17 => "Undefined",
        27 => "Disabled",
        _ => $"Status {code}",
    };
}
