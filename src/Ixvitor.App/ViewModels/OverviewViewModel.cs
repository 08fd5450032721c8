/*
 * Backs the overview page by showing the connected server and, on each refresh, loading server
 * info through the session's client. The reported version is stored in shared diagnostics and on
 * the session, and the node, link and map counts are formatted for display. Each value shows an
 * ellipsis until the first successful refresh replaces it. A refresh also starts the maps check,
 * and the three Go commands pass page changes to the navigate callback supplied by the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.ViewModels;

public sealed partial class OverviewViewModel : ObservableObject
{
	private readonly Session session;
	private readonly Action<Page> navigate;

	[ObservableProperty]
	private bool isLoading;
	[ObservableProperty]
	private string version;
	[ObservableProperty]
	private string nodes;
	[ObservableProperty]
	private string links;
	[ObservableProperty]
	private string maps;
	[ObservableProperty]
	private string? linksHint;

	public OverviewViewModel(Session session, Action<Page> navigate, MapsViewModel maps)
	{
		this.session = session;
		this.navigate = navigate;
		this.MapsCheck = maps;
		this.version = "…";
		this.nodes = "…";
		this.links = "…";
		this.maps = "…";
	}

	public MapsViewModel MapsCheck { get; }

	public string Server => $"{this.session.Address.Host}:{this.session.Address.Port}";

	public string ConnectedAt => $"Connected at {this.session.ConnectedAt:h:mm tt}";

	[RelayCommand]
	public async Task RefreshAsync()
	{
		this.IsLoading = true;
		try
		{
			ServerInfo info = await ServerInfo.LoadAsync(this.session.Client);
			Services.Diagnostics.SolarWindsVersion = info.Version;
			this.session.SolarWindsVersion = info.Version;
			this.Version = info.Version ?? "Unknown";
			this.Nodes = info.NodeCount?.ToString("N0") ?? "—";
			this.Links = info.LinkCount?.ToString("N0") ?? "—";
			this.Maps = info.MapCount?.ToString("N0") ?? "—";
			// The hint appears only when the link count is exactly zero; a null count clears it.
			this.LinksHint = info.LinkCount == 0
				? "No topology connections yet. Ixvitor uses them to arrange devices; enable topology polling on your switches."
				: null;
			AppLog.Instance.Info("Overview", $"SolarWinds {this.Version}: {this.Nodes} nodes, {this.Links} topology links, {this.Maps} maps.");
			// This call is not awaited, so IsLoading becomes false before the maps check finishes.
			_ = this.MapsCheck.ShowAsync();
		}
		catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
		{
			AppLog.Instance.Error("Overview", ex.Message);
		}
		finally
		{
			this.IsLoading = false;
		}
	}

	[RelayCommand]
	private void GoMaps()
		=> this.navigate(Page.Maps);

	[RelayCommand]
	private void GoBuild()
		=> this.navigate(Page.Build);

	[RelayCommand]
	private void GoVisio()
		=> this.navigate(Page.Visio);
}
