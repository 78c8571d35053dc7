using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace MelriFen.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        var assembly = typeof(AboutWindow).Assembly;
        VersionText.Text = assembly.GetName().Version?.ToString(3) ?? "Unknown";
        CopyrightText.Text = (assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? "© Norbedex Analytics") + ". All rights reserved.";

        WebsiteText.Text = Services.AppInfo.Website;
        WebsiteLink.NavigateUri = new Uri(Services.AppInfo.Website);
        SupportText.Text = Services.AppInfo.SupportEmail;
        // Reads VersionText.Text, so the version line above must run first; the mail subject then
        // carries that version or Unknown.
        SupportLink.NavigateUri = new Uri("mailto:" + Services.AppInfo.SupportEmail
                                    + "?subject=Norbedex%20Scanner%20" + VersionText.Text);

        // Truthful description of this machine's license, if it has one.
        var license = Services.AppLicensing.Manager.Status;
        // With no licensee name the headline stands alone; otherwise the name is appended after
        // it.
        LicenseText.Text = string.IsNullOrEmpty(license.LicensedTo)
            ? license.Headline
            : license.Headline + " Licensed to " + license.LicensedTo + ".";

        // Deferred to SourceInitialized because the native window handle exists only from then on.
        SourceInitialized += (_, _) => Services.WindowStyling.RequestRoundedCorners(this);
    }

    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Services.WebViewHost.OpenExternally(e.Uri.OriginalString);
        // Marking the event handled stops the hyperlink's own navigation, so the target is opened
        // once.
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnOpenLicense(object sender, RoutedEventArgs e) => OpenInstalledFile("EULA.txt");
    private void OnOpenNotices(object sender, RoutedEventArgs e) => OpenInstalledFile("ThirdPartyNotices.txt");

    // Documents ship inside the install and are opened from disk.
    private void OpenInstalledFile(string name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name);
        // A missing file gets an information box naming it instead of an attempt to open it.
        if (File.Exists(path))
        {
            Services.WebViewHost.OpenExternally(path);
        }
        else
        {
            MessageBox.Show(this,
                name + " is missing from the installation. Reinstall MelriFen to restore it.",
                "MelriFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
