/*
 * Holds a map update's outcome: a backup path that may be null, and four counts.
 */
namespace Ixvitor.Core.Maps;

public sealed record MapUpdateResult(string? BackupPath, int Added, int Removed, int MadeRoom, int Dependencies);
