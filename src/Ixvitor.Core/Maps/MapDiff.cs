namespace Ixvitor.Core.Maps;

/// <summary>What differs between a map being saved and the map that's on the server.</summary>
public sealed record MapDiff(int Moved, int Added, int Removed, bool OtherChanges)
{
	public bool Any => Moved > 0 || Added > 0 || Removed > 0 || OtherChanges;

	public string Describe()
	{
		List<string> parts = [];
		if (Moved > 0) parts.Add($"{Moved} device(s) moved");
		if (Added > 0) parts.Add($"{Added} added");
		if (Removed > 0) parts.Add($"{Removed} removed");
		// Text for other changes shows only when no device count is listed. With nothing changed
		// at all, the result is an empty string.
		if (parts.Count == 0 && OtherChanges) parts.Add("labels, links or settings changed");
		return string.Join(", ", parts);
	}

	/// <summary>Compares two maps device by device, by Opid. Links and labels
	/// aren't individually listed - they're summed into OtherChanges.</summary>
	public static MapDiff Between(MapProject before, MapProject after)
	{
		// Duplicate Opids collapse to their first copy, so a device listed twice in Data counts
		// once and only that copy's position is compared.
		var oldDevices = MapData.Devices(before.Data).GroupBy(d => d.Opid).ToDictionary(g => g.Key, g => g.First());
		var newDevices = MapData.Devices(after.Data).GroupBy(d => d.Opid).ToDictionary(g => g.Key, g => g.First());

		int moved = newDevices.Values.Count(d =>
			oldDevices.TryGetValue(d.Opid, out var o) && (o.X != d.X || o.Y != d.Y));
		int added = newDevices.Keys.Count(k => !oldDevices.ContainsKey(k));
		int removed = oldDevices.Keys.Count(k => !newDevices.ContainsKey(k));

		// Links/labels/settings aren't enumerated individually - just whether anything else changed at all.
		bool otherChanges = moved + added + removed == 0 &&
			(before.RawData != after.RawData || before.CommitIdText != after.CommitIdText);

		return new MapDiff(moved, added, removed, otherChanges);
	}
}
