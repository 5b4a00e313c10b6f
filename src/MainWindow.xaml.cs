using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarraRex.Orchestrator.Services;
using Serilog;

namespace GarraRex.Orchestrator;

/// <summary>
/// The kiosk window: boots the bay from the saved settings, starts the services that watch GSPro
/// and report to the server, and carries out their remote commands.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ControlPanelWindow _controlPanel;
    private readonly ApiService _apiService;
    private readonly GSProService _gsproService;
    private readonly KeyGesture _adminKeys = (KeyGesture)new KeyGestureConverter().ConvertFromString(Config.AdminOverrideKeys)!;
    private string _uneekorLauncher = Config.UneekorLauncherPath;
    private string _gsproExecutable = Config.GSProPath;
    private int _monitorIndex = Config.TargetMonitorIndex;
    private bool _stoppedByPanel;
    private bool _closed;

    public MainWindow(bool kioskMode, ControlPanelWindow controlPanel)
    {
        InitializeComponent();
        _controlPanel = controlPanel;
        _apiService = new ApiService(this);
        _gsproService = new GSProService(this);

        if (kioskMode)
        {
            // Not topmost: GSPro opens above this window.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }

        var logo = ControlPanelWindow.GetCustomLogoPathStatic();
        if (logo != null) ImgLogo.Source = ControlPanelWindow.LoadLogoImage(logo);
    }

    /// <summary>
    /// Boots the bay from the settings file that StartKioskMode has just saved. A settings step
    /// that fails is logged and ends the boot; a failed launch does not.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            TxtStatus.Text = "Starting...";
            using var settings = JsonDocument.Parse(File.ReadAllText(Config.ConfigFilePath));
            var root = settings.RootElement;
            var paths = root.GetProperty("Paths");
            var gs = root.GetProperty("GSProSettings");
            var display = root.GetProperty("Display");
            _uneekorLauncher = ExistingOr(paths.GetProperty("UneekorLauncher").GetString(), Config.UneekorLauncherPath);
            _gsproExecutable = ExistingOr(paths.GetProperty("GSProExecutable").GetString(), Config.GSProPath);
            if (display.TryGetProperty("MonitorIndex", out var mi)) _monitorIndex = mi.GetInt32();

            await Task.Delay(Config.BootSequenceDelay);

            var mode = display.GetProperty("Mode").GetString()!.ToLower();
            Log.Information("Boot: display mode {Mode}", mode);
            ApiService.SwitchDisplay(mode);

            Log.Information("Boot: applying GSPro settings");
            _gsproService.GSProInstallPath = paths.GetProperty("GSProPath").GetString() ?? "";
            _gsproService.ApplyConfig(JsonSerializer.SerializeToElement(new
            {
                resolution = gs.GetProperty("Resolution").GetString(),
                graphics_quality = gs.GetProperty("GraphicsQuality").GetString(),
                fullscreen = gs.GetProperty("Fullscreen").GetBoolean() ? 1 : 0,
                gspro_volume = gs.GetProperty("Volume").GetInt32(),
                launch_monitor_type = gs.GetProperty("LaunchMonitorType").GetString(),
                lock_settings = gs.GetProperty("LockSettings").GetBoolean() ? 1 : 0,
                block_downloads = gs.GetProperty("BlockDownloads").GetBoolean() ? 1 : 0
            }));
            var courses = gs.GetProperty("CourseWhitelist").EnumerateArray()
                .Select(c => JsonSerializer.SerializeToElement(new { course_name = c.GetString(), is_visible = 1 }))
                .ToArray();
            if (courses.Length > 0) _gsproService.ApplyCourseWhitelist(courses);

            await StartUneekor();
            await StartGSPro();

            // Kiosk mode was left during the boot: the services must not outlive the window.
            if (_closed) return;
            Log.Information("Boot: starting services");
            _gsproService.Start();
            // Heartbeats and polls go on whatever the validation returns; it logs its own result.
            await _apiService.ValidateLicense(Config.ApiBaseUrl, Config.LicenseKey);
            _apiService.SetGSProService(_gsproService);
            _apiService.StartHeartbeat();
            _apiService.StartCommandPolling();
            TxtStatus.Text = "Ready";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Boot sequence failed");
            TxtStatus.Text = "Boot failed: " + ex.Message;
        }
    }

    private static string ExistingOr(string? path, string fallback) => File.Exists(path) ? path : fallback;

    /// <summary>
    /// A launch that fails is logged and the boot or reset goes on, so the services still start
    /// and a remote reset can try again.
    /// </summary>
    private async Task StartUneekor()
    {
        if (Process.GetProcessesByName(Config.UneekorLauncherProcess).Length > 0) return;
        try
        {
            TxtStatus.Text = "Starting launch monitor...";
            Log.Information("Starting {Path}", _uneekorLauncher);
            Process.Start(_uneekorLauncher);
            await UiAutoClicker.AutoClickStartNow(Config.UneekorLauncherProcess, Config.UneekorStartButtonName);
            await Task.Delay(Config.UneekorStabilizationDelay);
        }
        catch (Exception ex) { Log.Error(ex, "Failed to start {Path}", _uneekorLauncher); }
    }

    private async Task StartGSPro()
    {
        if (Process.GetProcessesByName("GSPro").Length > 0) return;
        try
        {
            TxtStatus.Text = "Starting GSPro...";
            Log.Information("Starting {Path}", _gsproExecutable);
            var gspro = Process.Start(new ProcessStartInfo(_gsproExecutable)
            {
                WorkingDirectory = Path.GetDirectoryName(_gsproExecutable)
            })!;
            await Task.Delay(Config.GSProStabilizationDelay);
            gspro.Refresh();
            MonitorManager.PositionWindowOnMonitor(gspro.MainWindowHandle, _monitorIndex);
        }
        catch (Exception ex) { Log.Error(ex, "Failed to start {Path}", _gsproExecutable); }
    }

    public async Task ForceQuitAll()
    {
        Log.Warning("Force quitting GSPro and the launch monitor");
        foreach (var name in new[] { "GSPro", "GSPconnect", Config.UneekorLauncherProcess })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill(true);
                    await process.WaitForExitAsync();
                }
                catch (Exception ex) { Log.Warning(ex, "Failed to kill {Process}", name); }
            }
        }
    }

    /// <summary>
    /// Restarts the simulator software; the services keep running.
    /// </summary>
    public async Task PerformSoftReset()
    {
        Log.Warning("Soft reset");
        await ForceQuitAll();
        await StartUneekor();
        await StartGSPro();
        TxtStatus.Text = "Ready";
    }

    public Task PerformPCRestart()
    {
        Log.Warning("Restarting the PC");
        Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the text above GSPro for ten seconds.
    /// </summary>
    public void ShowOverlayMessage(string message)
    {
        var overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = new SolidColorBrush(Color.FromArgb(230, 10, 14, 23)),
            Topmost = true,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 36,
                MaxWidth = 1200,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(40)
            }
        };
        overlay.Show();

        var closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        closeTimer.Tick += (s, e) => { closeTimer.Stop(); overlay.Close(); };
        closeTimer.Start();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (_adminKeys.Matches(null, e))
        {
            Log.Warning("Admin override keys pressed: leaving kiosk mode");
            Close();
        }
    }

    /// <summary>
    /// Called by the panel, which then puts itself back in its stopped state.
    /// </summary>
    public void StopKioskMode()
    {
        _stoppedByPanel = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _closed = true;
        _apiService.Stop();
        _gsproService.Stop();
        // Closed by itself (the admin keys, Alt+F4), so the panel is told.
        if (!_stoppedByPanel) _controlPanel.OnKioskStopped();
    }
}
