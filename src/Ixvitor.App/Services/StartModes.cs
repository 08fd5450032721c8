namespace Ixvitor.App.Services;

/// <summary>
/// Launch modes:
///   full   → the full desktop app.
///   demo   → demo mode.
/// </summary>
public static class StartModes
{
    public const string Demo = "demo";
    public const string Full = "full";
}
