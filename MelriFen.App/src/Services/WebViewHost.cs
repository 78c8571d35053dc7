using System.Diagnostics;

namespace MelriFen.App.Services;

/// <summary>Hands links and documents to the programs the user has chosen for them.</summary>
public static class WebViewHost
{
    /// <summary>
    /// Shell execute lets the OS pick the handler: the default browser for a web address, the
    /// mail program for mailto:, the text editor for a .txt file.
    /// </summary>
    public static void OpenExternally(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
