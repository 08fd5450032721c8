/*
 * Holds one ranked row of performance figures for display.
 */
namespace Ixvitor.App.ViewModels;

public sealed record PerfRow(
	int Rank,
	string Name,
	string Description,
	double Share,
	string Recent,
	string Total,
	string Calls,
	string Slowest)
{
	/// <summary>
	/// A Share of 0.005 gives 2, not 0.5.
	/// </summary>
	public double Bar => System.Math.Max(2, this.Share * 100);
	public string ShareText => $"{this.Share:P0}";
}
