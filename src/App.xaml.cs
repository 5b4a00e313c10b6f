using System.IO;
using System.Windows;
using GarraRex.Orchestrator.Services;
using Serilog;

namespace GarraRex.Orchestrator;

public partial class App : Application
{
    /// <summary>
    /// Startup runs migration before reading the kiosk flag, so a legacy settings file copied on
    /// first run already decides kiosk start.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Debug level, so the UI tree that UiAutoClicker writes after a failed search is kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(Config.LogPath, "orchestrator-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        DispatcherUnhandledException += (s, args) =>
        {
            Log.Error(args.Exception, "Unhandled exception");
            // Marking the exception handled keeps the panel open after logging instead of ending
            // the process.
            args.Handled = true;
        };
        base.OnStartup(e);

        // Migrate config to user's app data folder on first run
        MigrateConfigIfNeeded();

        var controlPanel = new ControlPanelWindow();

        // Check if KioskOnStartup is enabled
        bool kioskOnStartup = false;
        // Missing file, bad JSON or a non-boolean KioskOnStartup all fall through to a plain
        // launch with kiosk start off.
        try
        {
            string configPath = Config.ConfigFilePath;
            if (File.Exists(configPath))
            {
                // The document is parsed directly here rather than through a settings loader, and
                // only Startup.KioskOnStartup is read.
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                if (json.RootElement.TryGetProperty("Startup", out var startup) &&
                    startup.TryGetProperty("KioskOnStartup", out var kiosk))
                {
                    kioskOnStartup = kiosk.GetBoolean();
                }
            }
        }
        catch { }

        if (kioskOnStartup)
        {
            // Show, then auto-start
            controlPanel.Show();
            // Auto-start runs only after the window is shown.
            controlPanel.AttemptAutoStart();
        }
        else
        {
            controlPanel.Show();
        }
    }

    private void MigrateConfigIfNeeded()
    {
        // If config exists in exe directory but not in user's app data, copy it
        string userConfigPath = Config.ConfigFilePath;
        // Copies only when the user file is absent, so an existing user file is never overwritten
        // by the legacy one.
        if (!File.Exists(userConfigPath))
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string legacyConfig = Path.Combine(exeDir, "appsettings.json");
            if (File.Exists(legacyConfig))
            {
                // The ConfigDir getter has already created this folder; this call does nothing if
                // it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(userConfigPath)!);
                File.Copy(legacyConfig, userConfigPath);
                // Don't delete the original - user can do that manually
            }
        }
    }
}
