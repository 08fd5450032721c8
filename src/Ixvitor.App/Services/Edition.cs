using System.ComponentModel;
using System.Diagnostics;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.Services;

/// <summary>Buying Ixvitor: the quote comes by mail from sales.</summary>
public static class Edition
{
    private const string SalesAddress = "sales@mapvendor.example";

    public static void RequestQuote()
    {
        try
        {
            // UseShellExecute hands the mailto: link to the default mail program; without it the
            // link would be started as a program and fail.
            Process.Start(new ProcessStartInfo($"mailto:{SalesAddress}?subject=Ixvitor%20quote") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No mail program is set up: the address is still worth having.
            AppLog.Instance.Warning("Edition", $"No mail program opened. For a quote, email {SalesAddress}.");
        }
    }
}
