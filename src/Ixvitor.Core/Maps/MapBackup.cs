namespace Ixvitor.Core.Maps;

/// <summary>One dated snapshot of a map, as stored on disk.</summary>
public sealed record MapBackup(string Path, DateTime Taken, string ProjectId,
	string DisplayName, int DeviceCount, string CommitId)
{
	/// <summary>
	/// System.IO is spelled out because the Path property shadows the class.
	/// </summary>
	public string FileName => System.IO.Path.GetFileName(Path);
}
