/*
 * Runs a custom entry point. The Velopack hook runs first and shows a message on first run. Legacy
 * data files are then migrated from the executable folder, and only then is the WPF application
 * built. The constructor tries to take a per-user named mutex and initialises endpoints and
 * localisation from the saved config. OnStartup continues only if it owns that mutex. It reads any
 * signed-in session, prepares the legal pack, requires EULA acceptance when needed, and then shows
 * the main window. The silent startup update check shares CheckForUpdatesAsync with manual checks.
 * Release notes saved before an update restart are shown once the new version runs.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace SymbolTracker;

public partial class App : Application
{
    /// <summary>
    /// Both the version display and every update check build an UpdateManager from this feed.
    /// </summary>
    private const string UpdateSourceUrl = "https://updates.example/releases";
    private readonly Mutex _singleInstanceMutex;
    /// <summary>
    /// True only when this process acquired the mutex. It decides both whether startup continues
    /// and whether OnExit releases the mutex.
    /// </summary>
    private readonly bool _ownsSingleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // Runs first in Main, before any data folder or UI setup, so installer hooks are handled
        // before the app starts.
        VelopackApp.Build()
            .OnFirstRun(_ =>
            {
                MessageBox.Show(
                    "Market Performance Tracker has been installed\n\n"
                    + "A shortcut has been added to your Desktop and Start Menu.\n\n"
                    + "You can delete the downloaded setup file.",
                    "Market Performance Tracker",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            })
            .Run();

        try
        {
            // AppContext.BaseDirectory is the executable's folder. If migration throws, Main
            // returns before App is constructed, so no window or mutex is ever created.
            AppDataPaths.InitializeAndMigrateLegacy(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Market Performance Tracker could not initialize its data folder.\n\n{ex.Message}",
                "Market Performance Tracker",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// The Global\ prefix makes the name visible across sessions. The user's SID, or the user name
    /// when there is no SID, limits the lock to one instance per user.
    /// </summary>
    private static string SingleInstanceMutexName =>
        $@"Global\SymbolTracker.Desktop.{(System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName)}";

    public App()
    {
        _singleInstanceMutex = new Mutex(false, SingleInstanceMutexName);
        try
        {
            // A zero timeout never blocks. It returns false when another process already holds the
            // mutex.
            _ownsSingleInstanceMutex = _singleInstanceMutex.WaitOne(0, false);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner exited without releasing it. The wait
            // still grants ownership to this process, so it counts as owned.
            _ownsSingleInstanceMutex = true;
        }

        GatewayEndpoints.Initialize(AppDataPaths.DataDirectory);
        // The language is read from config here so that even the "another instance" message below
        // is localised.
        Localization.LocalizationManager.Initialize(Localization.LocalizationManager.TryReadLanguageFromConfig(AppDataPaths.ConfigPath));
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
        if (!_ownsSingleInstanceMutex)
        {
            MessageBox.Show(
                Localization.LocalizationManager.Get("AnotherInstanceRunningBody"),
                Localization.LocalizationManager.Get("AnotherInstanceRunningTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        string dataDirectory = AppDataPaths.DataDirectory;
        GatewayEndpoints.Initialize(dataDirectory);
        string language = Localization.LocalizationManager.EffectiveCulture.TwoLetterISOLanguageName;
        // Computed before legal preparation and acceptance write anything. First launch means no
        // config file and no accepted EULA version.
        bool isFirstLaunch = !File.Exists(AppDataPaths.ConfigPath)
            && Legal.LegalAcceptanceStore.Load(dataDirectory).AcceptedEulaVersion is null;
        string? accountToken = null;
        string deviceKey = AccountDeviceStore.GetOrCreateDeviceKey();
        try
        {
            var session = AccountSessionStore.Load();
            // An anonymous session is treated like no session. Any failure while loading the
            // session is swallowed and leaves the token null.
            accountToken = string.Equals(session?.IdentityType, "anonymous", StringComparison.OrdinalIgnoreCase)
                ? null
                : session?.Token;
        }
        catch
        {
        }

        Legal.LegalStartupResult startup;
        try
        {
            // If the legal pack cannot be prepared, the app exits with code 1 rather than running
            // without it.
            startup = await Legal.LegalStartup.PrepareAsync(
                dataDirectory, language, accountToken, deviceKey);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Localization.LocalizationManager.Format("EulaDownloadFailedBody", ex.Message),
                Localization.LocalizationManager.Get("EulaDownloadFailedTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (startup.NeedsAcceptance)
        {
            // ShowDialog returns true only when the user accepts. Cancelling or closing the dialog
            // exits with code 1.
            if (new EulaWindow(startup.Pack).ShowDialog() != true)
            {
                Shutdown(1);
                return;
            }
            try
            {
                await Legal.LegalStartup.SyncAcceptanceToServerIfSignedInAsync(
                    dataDirectory, startup.Pack.RequiredEulaVersion,
                    accountToken, deviceKey, language);
            }
            catch (Exception)
            {
                try
                {
                    // If syncing to the server fails, acceptance is saved locally with its last
                    // argument false. The app exits only if this local save also fails.
                    Legal.LegalAcceptanceStore.SaveAcceptedEula(
                        dataDirectory, startup.Pack.RequiredEulaVersion, false);
                }
                catch (Exception saveEx)
                {
                    MessageBox.Show(
                        Localization.LocalizationManager.Format("EulaSaveFailedBody", saveEx.Message),
                        Localization.LocalizationManager.Get("EulaSaveFailedTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Shutdown(1);
                    return;
                }
            }
            // The new-user tips appear only on a first launch that also went through acceptance.
            if (isFirstLaunch)
            {
                MessageBox.Show(
                    Localization.LocalizationManager.Get("NewUserTipsBody"),
                    Localization.LocalizationManager.Get("NewUserTipsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        try
        {
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            // Awaited after Show, so update prompts are owned by the visible main window. With the
            // default notifyWhenCurrent false, this startup check stays silent unless an update is
            // found.
            await CheckForUpdatesAsync(mainWindow);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Symbol Tracker", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Falls back in order: the installed package version, then the assembly's informational
    /// version, then its three-part assembly version, and finally "Unknown".
    /// </summary>
    internal static string GetCurrentVersionDisplay()
    {
        try
        {
            string? version = new UpdateManager(UpdateSourceUrl).CurrentVersion?.ToFullString();
            if (!string.IsNullOrWhiteSpace(version))
                return version;
        }
        catch
        {
        }

        string? informationalVersion = typeof(App).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return informationalVersion;

        return typeof(App).Assembly.GetName().Version?.ToString(3) ?? "Unknown";
    }

    /// <summary>
    /// When notifyWhenCurrent is true, as in a user-requested check, every outcome gets a message
    /// box. When it is false, failures, "not installed" and "up to date" all return silently.
    /// </summary>
    internal static async Task CheckForUpdatesAsync(Window owner, bool notifyWhenCurrent = false)
    {
        UpdateManager updateManager;
        try
        {
            updateManager = new UpdateManager(UpdateSourceUrl);
        }
        catch (Exception ex)
        {
            if (notifyWhenCurrent)
            {
                MessageBox.Show(
                    owner,
                    Localization.LocalizationManager.Format("AppUpdateCheckFailedBody", ex.Message),
                    Localization.LocalizationManager.Get("UpdateTab"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return;
        }

        // When the app is not running from an installed package, there is nothing to update, so
        // the method stops here.
        if (!updateManager.IsInstalled)
        {
            if (notifyWhenCurrent)
            {
                MessageBox.Show(
                    owner,
                    Localization.LocalizationManager.Get("AppUpdateNotInstalledBody"),
                    Localization.LocalizationManager.Get("UpdateTab"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }
        string? currentVersion = updateManager.CurrentVersion?.ToFullString();
        if (!string.IsNullOrEmpty(currentVersion))
        {
            // Release notes stored before a previous update restart are shown only when their
            // version matches the version now running.
            PendingReleaseNotes? pending = PendingReleaseNotesStore.TryTake(currentVersion);
            if (pending is not null)
            {
                var popup = new ReleaseNotesWindow(pending.Version, pending.Markdown) { Owner = owner };
                popup.ShowDialog();
            }
        }

        UpdateInfo? update;
        try
        {
            update = await updateManager.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            if (notifyWhenCurrent)
            {
                MessageBox.Show(
                    owner,
                    Localization.LocalizationManager.Format("AppUpdateCheckFailedBody", ex.Message),
                    Localization.LocalizationManager.Get("UpdateTab"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return;
        }

        if (update is null)
        {
            if (notifyWhenCurrent)
            {
                MessageBox.Show(
                    owner,
                    Localization.LocalizationManager.Format("AppUpdateUpToDateBody", GetCurrentVersionDisplay()),
                    Localization.LocalizationManager.Get("UpdateTab"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        // Only an explicit Yes downloads and applies the update.
        if (MessageBox.Show(
                owner,
                Localization.LocalizationManager.Get("AppUpdateAvailableBody"),
                Localization.LocalizationManager.Get("AppUpdateAvailableTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await updateManager.DownloadUpdatesAsync(update);
            // The notes are saved before ApplyUpdatesAndRestart, because that call restarts the
            // process and nothing after it runs. The restarted version then shows them through
            // TryTake.
            PendingReleaseNotesStore.TrySave(
                update.TargetFullRelease.Version.ToFullString(),
                update.TargetFullRelease.NotesMarkdown);
            updateManager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                owner,
                Localization.LocalizationManager.Format("AppUpdateFailedBody", ex.Message),
                Localization.LocalizationManager.Get("AppUpdateFailedTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only an owned mutex is released. An ApplicationException, raised when the calling thread
        // does not own it, is ignored so that exit can complete.
        if (_ownsSingleInstanceMutex)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        // Disposed even when not owned, because the constructor always opens a handle.
        _singleInstanceMutex.Dispose();
        base.OnExit(e);
    }
}
