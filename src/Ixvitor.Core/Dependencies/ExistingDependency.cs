namespace Ixvitor.Core.Dependencies;

/// <summary>
/// A dependency that already exists in SWIS. <see cref="AutoManaged"/> is SolarWinds' own flag; a dependency
/// is manual when it is neither auto-managed nor created by Ixvitor.
/// </summary>
public sealed record ExistingDependency(
    string Name,
    string? ParentUri,
    string? ChildUri,
    bool AutoManaged,
    string? Description,
    string Uri)
{
    /// <summary>
    /// Ordinal, case-sensitive prefix match; a null Description never counts as created by Ixvitor.
    /// </summary>
    public bool CreatedByIxvitor => Description?.StartsWith("Created by Ixvitor", StringComparison.Ordinal) == true;
    public bool IsManual => !CreatedByIxvitor && !AutoManaged;
}
