/*
 * Backs the scan form: it gathers a source choice (SQL Server, Access database or Excel workbook)
 * and shared options, checks them and turns them into a source connector, then runs ScanService
 * with progress reporting and cancellation and hands the outcome to the callback. The shared
 * AppSettings object seeds the form in the constructor and in ApplySettings, and RememberChoices
 * writes the form back into it before each scan starts. Failures in listing databases and in
 * scanning appear in Error instead of propagating, and a blocked licence also raises
 * LicenseRequired.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MelriFen.App.Services;
using MelriFen.Connectors;
using MelriFen.Core;

namespace MelriFen.App.ViewModels;

public partial class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Shared with the rest of the app: read by the constructor and ApplySettings, and changed and
    /// saved by RememberChoices.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Called only when ScanService.RunAsync returns without throwing.
    /// </summary>
    private readonly Action<ScanOutcome> _onCompleted;

    public ScanViewModel(AppSettings settings, Action<ScanOutcome> onCompleted)
    {
        _settings = settings;
        _onCompleted = onCompleted;

        // Assigning the backing fields directly skips the generated setters, so no change
        // notifications fire while the object is still being built.
        _server = settings.LastServer;
        _database = settings.LastDatabase;
        _useWindowsAuth = settings.UseWindowsAuth;
        // Both flags are kept. BuildSqlConnectionString reads UseWindowsAuth, while
        // CreateConnector checks UseSqlAuth to require a login name.
        _useSqlAuth = !settings.UseWindowsAuth;
        _trustCertificate = settings.TrustCertificate;
        _accessProvider = settings.AccessProvider;

        // Runs last. _appliedFolder is still null here, so the folder comparison in ApplySettings
        // is unequal and the folder fields are always set on this first call.
        ApplySettings();
    }

    // --- Source type ----------------------------------------------------

    [ObservableProperty]
    private bool _isSql = true;

    /// <summary>
    /// CreateConnector tests IsSql, then IsAccess, and otherwise builds an Excel connector, so
    /// IsExcel itself is not read there.
    /// </summary>
    [ObservableProperty] private bool _isAccess;
    [ObservableProperty] private bool _isExcel;

    // --- SQL Server fields ----------------------------------------------

    [ObservableProperty] private string _server = "";
    [ObservableProperty] private string _database = "";
    [ObservableProperty] private bool _useWindowsAuth = true;
    [ObservableProperty] private bool _useSqlAuth;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private bool _trustCertificate = true;

    /// <summary>Never remembered between launches.</summary>
    public string Password { get; set; } = "";

    /// <summary>Databases found on the server once Load databases has been pressed.</summary>
    public ObservableCollection<string> Databases { get; } = new();

    // --- Access fields --------------------------------------------------

    [ObservableProperty] private string _accessPath = "";
    /// <summary>
    /// Only the starting value; the constructor replaces it with the saved provider.
    /// </summary>
    [ObservableProperty] private string _accessProvider = "Microsoft.ACE.OLEDB.12.0";

    public IReadOnlyList<string> AccessProviders { get; } =
    [
        "Microsoft.ACE.OLEDB.12.0",
        "Microsoft.ACE.OLEDB.16.0",
    ];

    // --- Excel fields ---------------------------------------------------

    [ObservableProperty] private string _excelPath = "";

    // --- Shared options -------------------------------------------------

    [ObservableProperty] private int _sampleSize = 1000;

    [ObservableProperty] private string _outputFolder = "";
    [ObservableProperty] private bool _rememberFolder;

    /// <summary>Shown under the folder box so the default is obvious.</summary>
    public string DefaultFolderHint =>
        $"Optional. If you leave this blank, reports are saved in {AppPaths.DefaultReportsFolder}. "
        + "To use your own folder every time, choose it and tick Remember this folder.";

    /// <summary>
    /// Shows progress text during a scan and is set back to empty when the scan ends by any route.
    /// </summary>
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string? _error;

    /// <summary>Raised when the licence doesn't allow a scan.</summary>
    public event EventHandler? LicenseRequired;

    // --- Applying saved settings ----------------------------------------

    private (bool Remember, string Folder)? _appliedFolder;

    /// <summary>
    /// SampleSize is always reloaded, but the folder fields change only when the saved (remember,
    /// folder) pair differs from the last one applied. Example: after (true, D:\Reports) is applied
    /// the user types E:\Other; calling again with the same saved pair keeps E:\Other, while a
    /// saved pair of (false, "") resets the tick and clears the box.
    /// </summary>
    public void ApplySettings()
    {
        SampleSize = _settings.SampleSize;

        var folder = (_settings.RememberOutputFolder, _settings.OutputFolder);
        if (_appliedFolder != folder)
        {
            _appliedFolder = folder;
            RememberFolder = _settings.RememberOutputFolder;
            OutputFolder = _settings.RememberOutputFolder ? _settings.OutputFolder : "";
        }
    }

    // --- Databases listing ----------------------------------------------

    [RelayCommand]
    private async Task LoadDatabasesAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Server))
        {
            Error = "Enter the server name first, for example SQLHOST or localhost\\SQLEXPRESS.";
            return;
        }

        try
        {
            // Connects to master so the list can load before any database is chosen; it uses the
            // current login fields, Password included.
            var names = await SqlServerBrowser.ListDatabasesAsync(BuildSqlConnectionString("master"));
            // Captured so the earlier choice can be kept if it is still on the server.
            var previous = Database;

            Databases.Clear();
            foreach (var name in names)
            {
                Databases.Add(name);
            }

            if (Databases.Count == 0)
            {
                Error = $"Connected to {Server}, but found no user databases you can open.";
                return;
            }

            // The match is case-sensitive. Example: previous Sales with a list of HR and Ops
            // selects HR; previous Ops stays Ops.
            if (!Databases.Contains(previous))
            {
                Database = Databases[0];
            }
        }
        catch (Exception e)
        {
            // If the listing call throws, Databases was not cleared and still holds the earlier
            // list.
            Error = "Couldn't connect to " + Server + ". " + e.Message;
        }
    }

    // --- Browse commands ------------------------------------------------

    [RelayCommand]
    private void BrowseAccess()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an Access database",
            Filter = "Access databases (*.accdb;*.mdb)|*.accdb;*.mdb",
        };

        // ShowDialog returns a nullable bool, and only true means a file was picked; cancelling
        // leaves the path unchanged.
        if (dialog.ShowDialog() == true)
        {
            AccessPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void BrowseExcel()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an Excel workbook",
            Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Legacy workbooks (*.xls)|*.xls",
        };

        if (dialog.ShowDialog() == true)
        {
            ExcelPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where reports are saved",
        };

        // Starts in the typed folder if it exists, then in the default reports folder, then in
        // Documents.
        dialog.InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder
            : Directory.Exists(AppPaths.DefaultReportsFolder) ? AppPaths.DefaultReportsFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
        }
    }

    // --- Scan -----------------------------------------------------------

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ScanAsync(CancellationToken token)
    {
        Error = null;

        // The licence is checked before any validation, so a blocked scan saves no settings.
        var gate = AppLicensing.Manager.Status;
        if (!gate.CanScan)
        {
            // Trim drops the joining space when Headline or Detail is empty.
            Error = $"{gate.Headline} {gate.Detail}".Trim();
            LicenseRequired?.Invoke(this, EventArgs.Empty);
            return;
        }

        ISourceConnector connector;
        try
        {
            // Validation problems come as InvalidOperationException and their text is shown as-is;
            // any other exception from here is not caught.
            connector = CreateConnector();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            return;
        }

        // Saved after validation but before scanning, so the form is remembered even if the scan
        // then fails or is cancelled.
        RememberChoices();

        // Progress<T> posts to the context it was created on, so updates raised during the scan
        // reach Status on the thread that created it.
        var progress = new Progress<string>(message => Status = message);
        Status = "Starting";

        try
        {
            var options = new ScanOptions { SampleSize = SampleSize, Progress = progress };

            // The raw folder box goes to EffectiveFolder, and scoring rules are reloaded from
            // ScoringStore for every scan.
            var outcome = await ScanService.RunAsync(
                connector, options, ScoringStore.Load(), AppSettings.EffectiveFolder(OutputFolder), token);

            Status = "";
            _onCompleted(outcome);
        }
        catch (OperationCanceledException)
        {
            Status = "";
            Error = "Scan cancelled. Nothing was saved.";
        }
        catch (Exception e)
        {
            Status = "";
            Error = Friendly(e);
        }
    }

    private ISourceConnector CreateConnector()
    {
        // Checked before the source-specific checks; there is no upper limit.
        if (SampleSize < 10)
        {
            throw new InvalidOperationException("Rows sampled per table must be at least 10.");
        }

        if (IsSql)
        {
            if (string.IsNullOrWhiteSpace(Server))
            {
                throw new InvalidOperationException(
                    "Enter the server name, for example SQLHOST or localhost\\SQLEXPRESS.");
            }

            if (string.IsNullOrWhiteSpace(Database))
            {
                throw new InvalidOperationException(
                    "Choose a database. Select Load databases to list the ones on this server.");
            }

            if (UseSqlAuth && string.IsNullOrWhiteSpace(UserName))
            {
                throw new InvalidOperationException("Enter a SQL login name, or switch to Windows authentication.");
            }

            // The database name is trimmed here, and the server name is trimmed inside the
            // builder.
            return new SqlServerConnector(BuildSqlConnectionString(Database.Trim()));
        }

        if (IsAccess)
        {
            if (!File.Exists(AccessPath))
            {
                throw new InvalidOperationException("Choose an Access database file (.accdb or .mdb).");
            }

            // An empty path fails File.Exists and so is caught by the check above.
            return new AccessConnector(AccessPath, AccessProvider);
        }

        if (!File.Exists(ExcelPath))
        {
            throw new InvalidOperationException("Choose an Excel workbook (.xlsx or .xlsm).");
        }

        return new ExcelConnector(ExcelPath);
    }

    /// <summary>Builds the connection string the SQL Server connector expects, from the form.</summary>
    private string BuildSqlConnectionString(string database)
    {
        // ConnectTimeout is in seconds, so a server that cannot be reached fails after about 15
        // seconds.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            InitialCatalog = database,
            TrustServerCertificate = TrustCertificate,
            ConnectTimeout = 15,
            ApplicationName = "MelriFen",
        };

        // Only UseWindowsAuth decides the mode here; with it off, the user name and password are
        // used even if blank.
        if (UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = UserName;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }

    /// <summary>Remembers host details and folder, but never the SQL password.</summary>
    private void RememberChoices()
    {
        _settings.LastServer = Server.Trim();
        _settings.LastDatabase = Database.Trim();
        _settings.UseWindowsAuth = UseWindowsAuth;
        _settings.TrustCertificate = TrustCertificate;
        _settings.AccessProvider = AccessProvider;
        _settings.SampleSize = SampleSize;

        // A blank box turns Remember off, so a remembered empty folder is never stored.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            RememberFolder = false;
        }

        _settings.RememberOutputFolder = RememberFolder;
        _settings.OutputFolder = RememberFolder ? OutputFolder.Trim() : "";

        // Remember the effective folder either way.
        _settings.AddReportFolder(AppSettings.EffectiveFolder(OutputFolder));
        // Records the pair just saved, so a later ApplySettings with the same settings leaves the
        // form as the user left it.
        _appliedFolder = (_settings.RememberOutputFolder, _settings.OutputFolder);

        try
        {
            // The in-memory settings have already changed even when saving to disk fails.
            _settings.Save();
        }
        catch (Exception)
        {
            // Remembering the form is a convenience; a locked settings file shouldn't block a scan.
        }
    }

    /// <summary>Turns low-level driver errors into something a user can act on.</summary>
    private static string Friendly(Exception ex)
    {
        // Matched on the message text, ignoring case, because the condition is detected only from
        // the driver's wording.
        if (ex.Message.Contains("provider is not registered", StringComparison.OrdinalIgnoreCase))
        {
            return "The Access Database Engine wasn't found for this 64-bit app. Try the "
                 + "16.0 provider, or install the 64-bit Microsoft Access Database Engine.";
        }

        // Also covers derived types such as FileNotFoundException.
        if (ex is IOException)
        {
            return "The file couldn't be opened. " + ex.Message;
        }

        return ex.Message;
    }
}
