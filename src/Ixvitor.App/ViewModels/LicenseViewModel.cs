/*
 * Drives the license page by asking the license service to check the connected server, keeping the
 * resulting status, and deriving the page's headline, status kind, mode text, short fingerprint
 * and request code from it. Setting Status runs OnStatusChanged, which raises change notices for
 * those derived properties and rebuilds the Installed list from the local store. Importing,
 * refreshing online and removing each change the store first and then re-run CheckAsync.
 * StatusChanged is raised only when that check returns a status, so the shell is never told about
 * a failed check.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Ixvitor.Core.Health;
using Ixvitor.Core.Licensing;
using Ixvitor.Core.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// One license in this PC's license store, for the licenses list on the License page.
/// </summary>
public sealed record InstalledLicense(License License, bool CoversThisServer)
{
    public string Title => $"{License.Customer} · {License.TermText}";
    public string Detail =>
        $"{License.LicenseId} · until {License.ExpiresUtc:d} · {License.Quantity} SolarWinds instance(s)"
        + (CoversThisServer ? " · covers this server" : " · for another server");
}

/// The license page: the activation request code, importing a license file, and what license there is.
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly AppState state;
    private readonly LicenseService service;
    /// <summary>
    /// Tag attached to every log entry written from this view model.
    /// </summary>
    private const string Source = "License";

    /// <summary>
    /// Setting this generated property calls OnStatusChanged, which keeps the derived properties
    /// and the Installed list in step with it.
    /// </summary>
    [ObservableProperty]
    private LicenseStatus? status;

    [ObservableProperty]
    private string? requestCode;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private string? notice;

    [ObservableProperty]
    private bool isBusy;

    public LicenseViewModel(AppState state, LicenseService service)
    {
        this.state = state;
        this.service = service;
        Installed = [];
    }

    public ObservableCollection<InstalledLicense> Installed { get; }

    /// Raised when the license check is re-run, so the shell can go to the right page.
    public event Action<LicenseStatus>? StatusChanged;

    /// <summary>
    /// A null status, or any state not listed here, shows "Checking…".
    /// </summary>
    public string StateTitle => Status?.State switch
    {
        LicenseState.Valid => "Licensed",
        LicenseState.ExpiringSoon => "Licensed, ending soon",
        LicenseState.Unlicensed => "Not licensed",
        LicenseState.Expired => "License ended",
        LicenseState.WrongInstance => "Licensed for another server",
        LicenseState.Invalid => "License file not valid",
        LicenseState.Revoked => "License revoked",
        _ => "Checking…",
    };

    /// <summary>
    /// Only Valid and ExpiringSoon are not Bad; every other known state, including WrongInstance
    /// and Revoked, is shown as Bad, and no status at all is Muted.
    /// </summary>
    public StatusKind StateKind => Status?.State switch
    {
        LicenseState.Valid => StatusKind.Good,
        LicenseState.ExpiringSoon => StatusKind.Warning,
        null => StatusKind.Muted,
        _ => StatusKind.Bad,
    };

    public string ModeText => Status?.Mode switch
    {
        LicenseMode.Full => "Everything is available.",
        LicenseMode.ReadOnly => "Read-only: you can look at maps, checks and reports, but nothing is changed in SolarWinds.",
        LicenseMode.Locked => "Ixvitor is locked until a valid license is imported.",
        _ => "",
    };

    /// Runs the license check against the connected server. Null if we couldn't identify it.
    public async Task<LicenseStatus?> CheckAsync()
    {
        // IsBusy is cleared in the finally block, so it resets whether the check succeeds, fails
        // with a caught error, or throws something that propagates.
        IsBusy = true;
        Error = null;
        try
        {
            var result = await service.CheckAsync(state.Session.Client);
            Status = result;
            return Status;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or LicenseFormatException)
        {
            // Only connection, request and format errors are caught here; Status keeps its
            // previous value, so the derived properties still describe the last good check.
            Error = $"Couldn't identify this SolarWinds server for licensing ({ex.Message}).";
            AppLog.Instance.Error(Source, Error);
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnStatusChanged(LicenseStatus? value)
    {
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateKind));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(ShortFingerprint));
        // The request code is made automatically only the first time a status arrives; later
        // statuses leave it alone unless MakeRequest runs again.
        if (value is not null && RequestCode is null)
            RequestCode = new ActivationRequest(value.Fingerprint, value.ServerName).ToCode();
        // Rebuilding on every status change keeps each CoversThisServer flag in line with the
        // current fingerprint.
        ListInstalled();
    }

    private void ListInstalled()
    {
        Installed.Clear();
        foreach (var path in service.Store.ReadAll())
        {
            try
            {
                var license = License.FromFile(path, service.Keys);
                // Before any status exists, every license is listed as being for another server.
                Installed.Add(new InstalledLicense(license, Status is { } s && license.Covers(s.Fingerprint)));
            }
            catch (LicenseFormatException)
            {
                // A file in the store that no longer parses; not something to list.
            }
        }
    }

    /// This server's fingerprint, shortened for the page.
    public string ShortFingerprint =>
        Status is null ? "" : InstanceFingerprint.Short(Status.Fingerprint);

    [RelayCommand]
    private void MakeRequest()
    {
        Error = null;
        // The request code is built from the fingerprint and server name, which only a completed
        // check provides.
        if (Status is null)
        {
            Error = "Connect to SolarWinds first; the request code names this server.";
            return;
        }
        RequestCode = new ActivationRequest(Status.Fingerprint, Status.ServerName).ToCode();
        AppLog.Instance.Info(Source, $"Request code made for {Status.ServerName} ({InstanceFingerprint.Short(Status.Fingerprint)}).");
    }

    /// Imports a license that was typed or pasted.
    public async Task ImportAsync(string text)
    {
        Error = null;
        Notice = null;
        try
        {
            // The license is parsed and stored before the check, so the re-run check reads the new
            // file; a format error stops the import here and no check runs.
            var license = service.Store.Import(text, service.Keys);
            AppLog.Instance.Success(Source, $"Imported license {license.LicenseId} for {license.Customer}.");
            // CheckAsync handles its own failures and returns null, in which case Error already
            // holds the reason and no notice or StatusChanged follows.
            var result = await CheckAsync();
            if (result is not null)
            {
                // For a license that doesn't cover this server, each of its instances is named by
                // its label, or by its short fingerprint when it has no label.
                Notice = license.Covers(result.Fingerprint)
                    ? "Imported. " + result.Message
                    : $"Imported, but this license is for another SolarWinds server ({string.Join(", ", license.Instances.Select(i => i.Label ?? InstanceFingerprint.Short(i.Fingerprint)))})."
                      + $" This server is {result.ServerName}.";
                StatusChanged?.Invoke(result);
            }
        }
        catch (LicenseFormatException ex)
        {
            Error = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = $"Couldn't save the license ({ex.Message}).";
        }
    }

    /// Asks the activation server for anything newer for this server, and if there is, checks again.
    public async Task RefreshOnlineAsync(System.Net.Http.HttpClient http)
    {
        // No check runs when the service reports nothing newer; any exception from the service
        // reaches the caller.
        var refreshed = await service.RefreshOnlineAsync(http);
        if (refreshed)
        {
            var result = await CheckAsync();
            if (result is not null)
                StatusChanged?.Invoke(result);
        }
    }

    [RelayCommand]
    private async Task Remove(InstalledLicense? item)
    {
        // The command can be invoked with no selected item, and then nothing is removed.
        if (item is null) return;
        // Removal is by license id, and the re-run check then decides what the current status
        // becomes.
        service.Store.Remove(item.License.LicenseId);
        AppLog.Instance.Info(Source, $"Removed license {item.License.LicenseId} from this PC.");
        var result = await CheckAsync();
        if (result is not null)
            StatusChanged?.Invoke(result);
    }
}
