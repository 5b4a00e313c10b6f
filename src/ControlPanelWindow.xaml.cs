/*
 * Runs the operator's settings window for a kiosk: it loads a JSON config file into form controls
 * and writes the whole form back to that file, the registry Run key and a settings endpoint on
 * each save. A license key and hardware id are posted to a validate endpoint at startup, on
 * demand, before every kiosk start and every five minutes while the kiosk runs; only a successful
 * response enables or keeps the kiosk. Starting the kiosk saves settings, creates a MainWindow
 * plus a FirestoreService bound to it, and OnKioskStopped undoes both. A 60-second timer polls a
 * notifications endpoint and shows a corner toast for newer entries.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Serilog;
using Microsoft.Win32;
using System.Windows.Input;
using GarraRex.Orchestrator.Services;

namespace GarraRex.Orchestrator;

public partial class ControlPanelWindow : Window
{
    /// <summary>
    /// Read once from Config.ConfigFilePath; LoadConfig, SaveAllSettings and nothing else touch
    /// this file.
    /// </summary>
    private readonly string _configPath;
    /// <summary>
    /// Folder for the custom logo; GetCustomLogoPathStatic builds the same path so the kiosk window
    /// finds the same file.
    /// </summary>
    private readonly string _logoDir;
    /// <summary>
    /// Paired by index with _pages: Nav1 selects Page0, Nav7 selects Page6, and Nav_Click relies on
    /// both arrays having the same length.
    /// </summary>
    private readonly Button[] _navButtons;
    private readonly StackPanel[] _pages;
    /// <summary>
    /// Parsed once in LoadConfig and kept so SaveAllSettings can copy back sections the form does
    /// not edit; null when no config file existed.
    /// </summary>
    private JsonDocument? _currentConfig;
    /// <summary>
    /// Non-null only between a successful StartKioskMode and OnKioskStopped.
    /// </summary>
    private MainWindow? _kioskWindow;
    /// <summary>
    /// Created with the kiosk window and stopped and dropped in OnKioskStopped, so no listener
    /// outlives the kiosk.
    /// </summary>
    private FirestoreService? _firestoreService;
    /// <summary>
    /// True while a kiosk window is up; Start_Click, the license timer and OnClosing all branch on
    /// it.
    /// </summary>
    private bool _kioskRunning;
    /// <summary>
    /// True only while StartKioskMode awaits the license check, so a second start request in that
    /// gap is ignored.
    /// </summary>
    private bool _kioskStarting;
    /// <summary>
    /// Rebuilt on each kiosk start and stopped in OnKioskStopped or when a check fails.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _licenseTimer;
    /// <summary>
    /// Set whenever a validate request succeeds.
    /// </summary>
    private bool _licenseValidated;
    /// <summary>
    /// Created once in the constructor and runs for the window's lifetime.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _notifTimer;
    /// <summary>
    /// Id of the newest notification seen; 0 means none seen yet, which suppresses a toast on the
    /// first poll.
    /// </summary>
    private int _lastNotifId;

    public ControlPanelWindow()
    {
        // Controls must exist before any field below reads or fills them.
        InitializeComponent();
        // Taken before LoadConfig because LoadConfig reads from this path.
        _configPath = Config.ConfigFilePath;
        _logoDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GolfSimPro");

        // Order must match the XAML Tag values on the nav buttons, which Nav_Click parses as
        // indexes.
        _navButtons = new[] { Nav1, Nav2, Nav3, Nav4, Nav5, Nav6, Nav7 };
        _pages = new[] { Page0, Page1, Page2, Page3, Page4, Page5, Page6 };

        // Hooked before LoadConfig, so the label shows the volume restored from config.
        SliderGSProVol.ValueChanged += (s, e) => TxtGSProVol.Text = ((int)e.NewValue).ToString();
        // Must run before AutoReconnect and the notification poll, since both read the API URL and
        // license key from the text boxes it fills.
        LoadConfig();
        PopulateMachineInfo();
        LoadLogo();
        // Not awaited; the window shows at once and the status updates when the request completes
        // or is dropped silently.
        _ = AutoReconnect();

        // Start stays disabled until a validate request succeeds in AutoReconnect, Validate_Click
        // or AttemptAutoStart.
        BtnStart.IsEnabled = false;
        // Polling starts even without a license key; each tick returns early until both URL and
        // key are set.
        StartNotificationPolling();
    }

    /// <summary>
    /// Missing sections or properties leave the XAML defaults in place. Any exception, such as
    /// invalid JSON or a property of the wrong JSON kind, is logged and stops the remaining fields,
    /// so controls filled before it keep their values and the display labels at the end are not
    /// updated.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            // With no file, _currentConfig stays null and every save uses the fixed fallbacks for
            // unedited sections.
            if (!File.Exists(_configPath)) return;
            var json = File.ReadAllText(_configPath);
            _currentConfig = JsonDocument.Parse(json);
            var root = _currentConfig.RootElement;

            // A present BaseUrl that is JSON null gives an empty box, while a missing BaseUrl
            // gives the local default URL.
            if (root.TryGetProperty("Api", out var api))
            {
                TxtApiUrl.Text = api.TryGetProperty("BaseUrl", out var url) ? url.GetString() ?? "" : "http://localhost:3000";
                TxtLicenseKey.Text = api.TryGetProperty("LicenseKey", out var key) ? key.GetString() ?? "" : "";
            }
            if (root.TryGetProperty("Bay", out var bay))
            {
                TxtBayId.Text = bay.TryGetProperty("Id", out var id) ? id.GetString() ?? "1" : "1";
            }
            if (root.TryGetProperty("Timezone", out var tz))
                SelectComboItem(CmbTimezone, tz.GetString() ?? "America/Toronto");

            if (root.TryGetProperty("Paths", out var paths))
            {
                TxtGSProPath.Text = paths.TryGetProperty("GSProPath", out var gsp) ? gsp.GetString() ?? "" : "";
                TxtUneekorPath.Text = paths.TryGetProperty("UneekorLauncher", out var ul) ? ul.GetString() ?? "" : "";
            }
            if (root.TryGetProperty("GSProSettings", out var gs))
            {
                SelectComboItem(CmbResolution, gs, "Resolution", "1920x1080");
                SelectComboItem(CmbQuality, gs, "GraphicsQuality", "High");
                SelectComboItem(CmbLaunchMonitor, gs, "LaunchMonitorType", "Uneekor");
                // GetInt32 throws on a non-integer such as 50.5, which aborts the rest of
                // LoadConfig through the catch.
                if (gs.TryGetProperty("Volume", out var vol)) SliderGSProVol.Value = vol.GetInt32();
                if (gs.TryGetProperty("Fullscreen", out var fs)) ChkFullscreen.IsChecked = fs.GetBoolean();
                if (gs.TryGetProperty("LockSettings", out var ls)) ChkLockSettings.IsChecked = ls.GetBoolean();
                if (gs.TryGetProperty("BlockDownloads", out var bd)) ChkBlockDownloads.IsChecked = bd.GetBoolean();
                // The kind check lets a non-array whitelist be skipped instead of throwing.
                if (gs.TryGetProperty("CourseWhitelist", out var cw) && cw.ValueKind == JsonValueKind.Array)
                {
                    // Items are appended, not replaced, so this relies on LoadConfig running once
                    // on a fresh window.
                    foreach (var c in cw.EnumerateArray()) LstCourses.Items.Add(c.GetString());
                }
            }
            if (root.TryGetProperty("Display", out var disp))
            {
                SelectComboItem(CmbDisplayMode, disp, "Mode", "Extend");
                // The index is matched as text, so MonitorIndex 1 selects the item whose content
                // is exactly "1".
                if (disp.TryGetProperty("MonitorIndex", out var mi)) SelectComboItem(CmbMonitor, mi.GetInt32().ToString());
            }
        if (root.TryGetProperty("Startup", out var startup))
            {
                if (startup.TryGetProperty("KioskOnStartup", out var kiosk)) ChkKioskOnStartup.IsChecked = kiosk.GetBoolean();
                if (startup.TryGetProperty("StartWithWindows", out var sww)) ChkStartWithWindows.IsChecked = sww.GetBoolean();
                // Sync quick-access checkbox with startup setting
                ChkAutoStart.IsChecked = ChkKioskOnStartup.IsChecked;
            }
            if (root.TryGetProperty("Schedules", out var sched))
            {
                if (sched.TryGetProperty("AutoResetEnabled", out var are)) ChkAutoReset.IsChecked = are.GetBoolean();
                // Times are stored as the combo box text, for example "04:00", and matched
                // exactly.
                if (sched.TryGetProperty("AutoResetTime", out var art)) SelectComboItem(CmbResetHour, art.GetString() ?? "04:00");
                if (sched.TryGetProperty("SleepEnabled", out var se)) ChkSleepEnabled.IsChecked = se.GetBoolean();
                if (sched.TryGetProperty("SleepTime", out var st)) SelectComboItem(CmbSleepHour, st.GetString() ?? "22:00");
                if (sched.TryGetProperty("SleepWakeTime", out var swt)) SelectComboItem(CmbSleepWakeHour, swt.GetString() ?? "08:00");
                if (sched.TryGetProperty("RestartEnabled", out var re)) ChkRestartEnabled.IsChecked = re.GetBoolean();
                if (sched.TryGetProperty("RestartTime", out var rt)) SelectComboItem(CmbRestartHour, rt.GetString() ?? "04:00");
                if (sched.TryGetProperty("ShutdownEnabled", out var sde)) ChkShutdownEnabled.IsChecked = sde.GetBoolean();
                if (sched.TryGetProperty("ShutdownTime", out var sdt)) SelectComboItem(CmbShutdownHour, sdt.GetString() ?? "23:00");
                if (sched.TryGetProperty("IdleTimeoutEnabled", out var ite)) ChkIdleTimeout.IsChecked = ite.GetBoolean();
                // Stored as display text including its unit, for example "30 min", not as a
                // number.
                if (sched.TryGetProperty("IdleTimeoutMinutes", out var itm)) SelectComboItem(CmbIdleMinutes, itm.GetString() ?? "30 min");
            }

            // Summary labels on the home page, refreshed again by UpdatePlanInfo and
            // SaveAllSettings.
            TxtLicenseDisplay.Text = TxtLicenseKey.Text;
            TxtBayDisplay.Text = "Bay " + TxtBayId.Text;
        }
        catch (Exception ex) { Log.Error(ex, "Failed to load config"); }
    }

    /// <summary>
    /// Falls back when the property is missing or JSON null; a non-string value throws and is
    /// caught by LoadConfig.
    /// </summary>
    private void SelectComboItem(ComboBox cmb, JsonElement parent, string prop, string fallback)
    {
        string val = parent.TryGetProperty(prop, out var p) ? p.GetString() ?? fallback : fallback;
        SelectComboItem(cmb, val);
    }

    /// <summary>
    /// Compares each item's Content text exactly and case-sensitively; with no match the current
    /// selection is left alone. Every item must be a ComboBoxItem or the cast in the loop throws.
    /// </summary>
    private void SelectComboItem(ComboBox cmb, string val)
    {
        foreach (ComboBoxItem item in cmb.Items)
            if (item.Content.ToString() == val) { cmb.SelectedItem = item; return; }
    }

    private void PopulateMachineInfo()
    {
        TxtMachineName.Text = Environment.MachineName;
        // Sent in every validate request together with the machine name.
        TxtHardwareId.Text = ApiService.GetHardwareId();
    }

    /// <summary>
    /// Silent version of Validate_Click used at startup: a missing URL or key, a failed response or
    /// any exception leaves the window disconnected with Start disabled and shows nothing. The body
    /// matches Validate_Click and CheckLicenseValid.
    /// </summary>
    private async Task AutoReconnect()
    {
        try
        {
            var apiUrl = TxtApiUrl.Text.Trim();
            var licenseKey = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(licenseKey)) return;

            // Ten-second timeout keeps an unreachable server from holding the connection status
            // pending for long.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonSerializer.Serialize(new { licenseKey, hardwareId = TxtHardwareId.Text, machineName = TxtMachineName.Text });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await http.PostAsync(apiUrl.TrimEnd('/') + "/api/licenses/validate", content);

            if (response.IsSuccessStatusCode)
            {
                // Same color the Start button uses when idle, here marking the connected state.
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                TxtConnectionStatus.Text = "Connected";
                TxtValidationStatus.Text = "✓ Connected";
                TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                _licenseValidated = true;
                BtnStart.IsEnabled = true;
                BtnDisconnect.Visibility = Visibility.Visible;

                // Plan details are extra: a failed info request leaves the plan fields as they
                // were but keeps the connected state.
                try
                {
                    var infoResp = await http.GetAsync(apiUrl.TrimEnd('/') + "/api/licenses/info?key=" + licenseKey);
                    if (infoResp.IsSuccessStatusCode)
                    {
                        var infoJson = await infoResp.Content.ReadAsStringAsync();
                        var info = JsonDocument.Parse(infoJson).RootElement;
                        UpdatePlanInfo(info);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Only the status indicators change; _licenseValidated and the Start button keep their values,
    /// and StartKioskMode checks the server again anyway.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        StatusDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        TxtConnectionStatus.Text = "Disconnected";
        TxtValidationStatus.Text = "Disconnected by user";
        TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        BtnDisconnect.Visibility = Visibility.Collapsed;
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the zero-based page index, e.g. Tag "2" shows Page2 and marks
        // Nav3 active; a non-numeric Tag throws.
        var index = int.Parse(((Button)sender).Tag.ToString()!);
        // Every page is hidden except the chosen one, so exactly one page and one active button
        // style remain.
        for (int i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            _navButtons[i].Style = (Style)FindResource(i == index ? "NavBtnActive" : "NavBtn");
        }
    }

    /// <summary>
    /// Interactive version of AutoReconnect that reports each outcome in TxtValidationStatus. The
    /// button is disabled for the request and re-enabled at the end on every path, because both the
    /// response branches and the catch fall through to the last line.
    /// </summary>
    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        var apiUrl = TxtApiUrl.Text.Trim();
        var licenseKey = TxtLicenseKey.Text.Trim();
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(licenseKey))
        {
            TxtValidationStatus.Text = "API URL and License Key are required.";
            TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            return;
        }
        // Prevents overlapping validate requests from repeated clicks.
        BtnValidate.IsEnabled = false;
        TxtValidationStatus.Text = "Validating...";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonSerializer.Serialize(new { licenseKey, hardwareId = TxtHardwareId.Text, machineName = TxtMachineName.Text });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await http.PostAsync(apiUrl.TrimEnd('/') + "/api/licenses/validate", content);

            if (response.IsSuccessStatusCode)
            {
                TxtValidationStatus.Text = "✓ License validated!";
                _licenseValidated = true;
                BtnStart.IsEnabled = true;
                TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                TxtConnectionStatus.Text = "Connected";
                BtnDisconnect.Visibility = Visibility.Visible;

                try
                {
                    var infoResp = await http.GetAsync(apiUrl.TrimEnd('/') + "/api/licenses/info?key=" + licenseKey);
                    if (infoResp.IsSuccessStatusCode)
                    {
                        var infoJson = await infoResp.Content.ReadAsStringAsync();
                        var info = JsonDocument.Parse(infoJson).RootElement;
                        UpdatePlanInfo(info);
                    }
                }
                catch { }
            }
            else
            {
                // The raw response body is shown, so the server's error text reaches the operator
                // as is.
                TxtValidationStatus.Text = "✗ " + await response.Content.ReadAsStringAsync();
                TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
        }
        catch (Exception ex)
        {
            // Network failures and the ten-second timeout land here.
            TxtValidationStatus.Text = "✗ " + ex.Message;
            TxtValidationStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
        BtnValidate.IsEnabled = true;
    }

    /// <summary>
    /// Each field is updated only if present, so a partial response leaves the other labels
    /// unchanged. A property of the wrong JSON kind throws out to the caller's empty catch.
    /// </summary>
    private void UpdatePlanInfo(JsonElement info)
    {
        if (info.TryGetProperty("plan_name", out var pn)) TxtPlanName.Text = pn.GetString() ?? "--";
        if (info.TryGetProperty("customer_name", out var cn)) TxtRegisteredTo.Text = cn.GetString() ?? "--";
        // ToString accepts a number or a string for the bay count.
        if (info.TryGetProperty("bays_allowed", out var ba)) TxtBaysAllowed.Text = ba.ToString();
        if (info.TryGetProperty("plan_start", out var ps)) TxtPlanStart.Text = ps.GetString() ?? "--";
        if (info.TryGetProperty("plan_expiry", out var pe))
        {
            var expiry = pe.GetString() ?? "--";
            TxtPlanExpiry.Text = expiry;
            // Parsed with the current culture; an unparseable expiry is still shown as text but
            // the remaining-days label is left unchanged.
            if (expiry != "--" && DateTime.TryParse(expiry, out var exp))
            {
                // A part of a day counts as a day, so an expiry 23 hours away shows 1 day remaining.
                var days = (int)Math.Ceiling((exp - DateTime.Now).TotalDays);
                // An expiry 5 hours past gives Ceiling(-0.2) = 0, which shows EXPIRED; 10.1 days
                // ahead gives 11 days remaining.
                TxtPlanStatus.Text = days > 0 ? $"({days} days remaining)" : "EXPIRED";
                // More than 30 days, 1 to 30 days and 0 or fewer each get their own color.
                TxtPlanStatus.Foreground = new SolidColorBrush(
                    days > 30 ? Color.FromRgb(16, 185, 129) :
                    days > 0 ? Color.FromRgb(250, 204, 21) :
                    Color.FromRgb(239, 68, 68));
            }
        }
        TxtLicenseDisplay.Text = TxtLicenseKey.Text;
        TxtBayDisplay.Text = "Bay " + TxtBayId.Text;
    }

    /// <summary>
    /// Every save button writes the complete form through SaveAllSettings; only the confirmation
    /// text differs.
    /// </summary>
    private void SaveConnection_Click(object sender, RoutedEventArgs e)
    {
        SaveAllSettings("Connection settings saved.");
    }

    private void BrowseGSPro_Click(object sender, RoutedEventArgs e)
    {
        // A Windows Forms folder picker, opened at the current path so the operator starts where
        // the setting points.
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select GSPro install folder",
            SelectedPath = TxtGSProPath.Text
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            TxtGSProPath.Text = dlg.SelectedPath;
    }

    private void BrowseUneekor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Executable|*.exe", Title = "Select Uneekor Launcher" };
        if (dlg.ShowDialog() == true) TxtUneekorPath.Text = dlg.FileName;
    }

    /// <summary>
    /// Finds the courses folder by trying base\Courses, then base\Core\Courses, then the first
    /// folder named Courses found anywhere below the base, and offers its subfolder names in a
    /// modal picker.
    /// </summary>
    private void LoadGSProCourses_Click(object sender, RoutedEventArgs e)
    {
        var gsproBase = TxtGSProPath.Text.Trim();
        if (string.IsNullOrEmpty(gsproBase)) { MessageBox.Show("Set GSPro path first."); return; }

        var coursesDir = Path.Combine(gsproBase, "Courses");
        if (!Directory.Exists(coursesDir)) coursesDir = Path.Combine(gsproBase, "Core", "Courses");
        if (!Directory.Exists(coursesDir) && Directory.Exists(gsproBase))
        {
            // Recursive search over the whole install folder; with several matches only the first
            // returned is used.
            var found = Directory.GetDirectories(gsproBase, "Courses", SearchOption.AllDirectories);
            if (found.Length > 0) coursesDir = found[0];
        }
        if (!Directory.Exists(coursesDir)) { MessageBox.Show("Courses folder not found."); return; }

        // Each subfolder name is a course; names starting with a dot are skipped and the rest are
        // sorted by name.
        var courses = Directory.GetDirectories(coursesDir)
            .Select(d => Path.GetFileName(d))
            .Where(n => !n.StartsWith("."))
            .OrderBy(n => n)
            .ToList();

        if (courses.Count == 0) { MessageBox.Show("No courses found."); return; }

        // Built in code rather than XAML; Owner makes it modal over and centered on this window.
        var win = new Window
        {
            Title = "Select Courses",
            Width = 450,
            Height = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = new SolidColorBrush(Color.FromRgb(10, 14, 23))
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = courses.Count + " courses found. Select to add:",
            Foreground = Brushes.White,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var list = new ListBox
        {
            Height = 340,
            SelectionMode = SelectionMode.Multiple,
            Background = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            Foreground = Brushes.White
        };
        foreach (var c in courses) list.Items.Add(c);
        panel.Children.Add(list);

        var addBtn = new Button
        {
            Content = "Add Selected",
            Height = 36,
            Margin = new Thickness(0, 10, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold
        };
        // Adds only names not already in the whitelist, so loading twice creates no duplicates;
        // closing the window by other means adds nothing.
        addBtn.Click += (s, e2) =>
        {
            foreach (string course in list.SelectedItems)
            {
                // Items.Contains compares strings exactly and case-sensitively.
                if (!LstCourses.Items.Contains(course)) LstCourses.Items.Add(course);
            }
            win.Close();
        };
        panel.Children.Add(addBtn);

        win.Content = panel;
        win.ShowDialog();
    }

    private void AddCourse_Click(object sender, RoutedEventArgs e)
    {
        // Empty input and exact duplicates are ignored, and the text box is cleared only when a
        // course is actually added.
        string c = TxtNewCourse.Text.Trim();
        if (!string.IsNullOrEmpty(c) && !LstCourses.Items.Contains(c))
        { LstCourses.Items.Add(c); TxtNewCourse.Text = ""; }
    }

    private void RemoveCourse_Click(object sender, RoutedEventArgs e)
    {
        // Only the single selected course is removed; nothing changes on disk until a save.
        if (LstCourses.SelectedItem != null) LstCourses.Items.Remove(LstCourses.SelectedItem);
    }

    private void SaveGSPro_Click(object sender, RoutedEventArgs e)
    {
        SaveAllSettings("GSPro settings saved.");
    }

    private void SaveDisplay_Click(object sender, RoutedEventArgs e)
    {
        SaveAllSettings("Display settings saved.");
    }

    private void SaveSchedules_Click(object sender, RoutedEventArgs e)
    {
        SaveAllSettings("Schedules saved.");
    }

    /// <summary>
    /// Counterpart of the copy in LoadConfig so the two checkboxes stay equal; only
    /// ChkKioskOnStartup is saved.
    /// </summary>
    private void AutoStart_Changed(object sender, RoutedEventArgs e)
    {
        // Sync with the startup settings
        ChkKioskOnStartup.IsChecked = ChkAutoStart.IsChecked;
    }

    private void UploadLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Select venue logo"
        };
        if (dlg.ShowDialog() == true)
        {
            // Created on demand, since the folder may not exist before the first upload.
            Directory.CreateDirectory(_logoDir);
            // The extension follows the source file, so the existing custom logo is removed first;
            // otherwise GetCustomLogoPath could go on returning an older one.
            if (GetCustomLogoPath() is string old) File.Delete(old);
            var dest = Path.Combine(_logoDir, "custom_logo" + Path.GetExtension(dlg.FileName));
            // Overwrite covers re-uploading a file with the same extension.
            File.Copy(dlg.FileName, dest, true);
            // Refreshes the preview from disk so it shows exactly the file GetCustomLogoPath now
            // finds.
            LoadLogo();
        }
    }

    /// <summary>
    /// With no custom logo this only clears the preview.
    /// </summary>
    private void ResetLogo_Click(object sender, RoutedEventArgs e)
    {
        var custom = GetCustomLogoPath();
        if (custom != null && File.Exists(custom)) File.Delete(custom);
        LoadLogo();
    }

    /// <summary>
    /// Only the preview image is set. When no custom logo exists, the preview is cleared.
    /// </summary>
    private void LoadLogo()
    {
        // Any load failure, such as a corrupt image, is swallowed and leaves the previous preview.
        try
        {
            var custom = GetCustomLogoPath();
            if (custom != null && File.Exists(custom))
            {
                ImgLogoPreview.Source = LoadLogoImage(custom);
            }
            else ImgLogoPreview.Source = null;
        }
        catch { }
    }

    /// <summary>
    /// Also used by the kiosk window to show the same logo.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapImage LoadLogoImage(string path)
    {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        // Uri needs an absolute path, which GetCustomLogoPath supplies by returning full paths
        // from Directory.GetFiles.
        img.UriSource = new Uri(path);
        // OnLoad reads the whole image during EndInit and releases the file, so the logo can later
        // be deleted or overwritten by UploadLogo and ResetLogo.
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.EndInit();
        return img;
    }

    /// <summary>
    /// Matches custom_logo with any extension; if several exist, the first returned is used.
    /// </summary>
    private string? GetCustomLogoPath()
    {
        if (!Directory.Exists(_logoDir)) return null;
        var files = Directory.GetFiles(_logoDir, "custom_logo.*");
        return files.Length > 0 ? files[0] : null;
    }

    /// <summary>
    /// Static so callers without a panel instance can find the logo; it must build the same folder
    /// as _logoDir.
    /// </summary>
    public static string? GetCustomLogoPathStatic()
    {
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GolfSimPro");
        if (!Directory.Exists(dir)) return null;
        var files = Directory.GetFiles(dir, "custom_logo.*");
        return files.Length > 0 ? files[0] : null;
    }

    private void SaveStartup_Click(object sender, RoutedEventArgs e)
    {
        SaveAllSettings("Startup settings saved.");
    }

    /// <summary>
    /// Opened with the shell so the default browser handles the URL; a failure to launch is
    /// ignored.
    /// </summary>
    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        var apiUrl = TxtApiUrl.Text.Trim().TrimEnd('/');
        var url = apiUrl + "/dashboard/login.html";
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // ====== KIOSK CONTROL ======

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles: it stops a running kiosk and starts one otherwise.
        if (_kioskRunning) { StopKioskMode(); return; }
        StartKioskMode();
    }

    /// <summary>
    /// async void: exceptions after the await are not observed by the caller. The license is
    /// checked against the server on every start, regardless of _licenseValidated. A call while
    /// that check is pending or the kiosk runs does nothing, so only one kiosk window is started.
    /// </summary>
    public async void StartKioskMode()
    {
        // Also makes repeated calls from Start_Click and AttemptAutoStart harmless while a start
        // is in progress.
        if (_kioskStarting || _kioskRunning) return;
        // Validate license before allowing kiosk
        _kioskStarting = true;
        var licenseValid = await CheckLicenseValid();
        _kioskStarting = false;
        if (!licenseValid)
        {
            MessageBox.Show("Cannot start Kiosk.\nLicense is invalid, expired, or deleted.",
                "License Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Brings the panel back from the minimized state AttemptAutoStart leaves it in, so the
            // operator sees the message context.
            Show(); WindowState = WindowState.Normal;
            return;
        }

        // Writes the file and Config values from the form first, silently, so they match what the
        // operator sees before the kiosk window is created.
        SaveAllSettings(null);
        _kioskWindow = new MainWindow(true, this);
        // The service is handed the kiosk window; StartAsync is not awaited, so its failures do
        // not block or cancel the kiosk.
        _firestoreService = new FirestoreService(_kioskWindow);
        _ = _firestoreService.StartAsync();
        _kioskWindow.Show();
        _kioskRunning = true;
        // The first periodic recheck comes five minutes after start.
        StartLicenseTimer();
        BtnStart.Content = "■  STOP KIOSK";
        BtnStart.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        // Keep control panel open so user can change settings even while kiosk runs
    }

    public void StopKioskMode()
    {
        // Errors from the kiosk window's own shutdown are ignored so OnKioskStopped always runs
        // and resets this panel.
        if (_kioskWindow != null) { try { _kioskWindow.StopKioskMode(); } catch { } _kioskWindow = null; }
        OnKioskStopped();
    }

    /// <summary>
    /// Also called by the kiosk window when it stops on its own. It stops the Firestore listener,
    /// resets the button and brings the panel back to the front.
    /// </summary>
    public void OnKioskStopped()
    {
        // Each step is null-safe, so calling this twice or before any kiosk start does no harm.
        _licenseTimer?.Stop();
        _firestoreService?.Stop();
        _firestoreService = null;
        _kioskRunning = false;
        _kioskWindow = null;
        BtnStart.Content = "▶  START KIOSK";
        BtnStart.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Same request as Validate_Click but with no UI changes; a missing URL or key, a non-success
    /// status, the ten-second timeout or any exception all give false.
    /// </summary>
    private async Task<bool> CheckLicenseValid()
    {
        try
        {
            var apiUrl = TxtApiUrl.Text.Trim();
            var licenseKey = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(licenseKey)) return false;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonSerializer.Serialize(new { licenseKey, hardwareId = TxtHardwareId.Text, machineName = TxtMachineName.Text });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await http.PostAsync(apiUrl.TrimEnd('/') + "/api/licenses/validate", content);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private void StartLicenseTimer()
    {
        // A DispatcherTimer ticks on the UI thread, so the handler can read the text boxes and
        // touch the window directly.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _licenseTimer.Tick += async (s, e) => {
            try
            {
                // Guards a tick that arrives after the kiosk was stopped.
                if (!_kioskRunning) return;
                var valid = await CheckLicenseValid();
                if (!valid)
                {
                    // Stopped before the message box, so no further ticks queue up while the box
                    // is open.
                    _licenseTimer?.Stop();
                    Dispatcher.Invoke(() => {
                        MessageBox.Show("License is no longer valid.", "License Invalid");
                        StopKioskMode();
                    });
                }
            }
            catch { }
        };
        _licenseTimer.Start();
    }

    // ====== SAVE ALL SETTINGS (core function) ======

    private void SaveAllSettings(string? successMessage)
    {
        try
        {
            var courseList = new List<string>();
            foreach (var c in LstCourses.Items) courseList.Add(c.ToString()!);
            // Values that no control on this form edits are written back as the loaded file holds
            // them. The fixed values below are used only where it has none.
            var loaded = _currentConfig?.RootElement ?? default;
            // Returns the loaded JsonElement itself, which the serializer writes back unchanged,
            // or the fallback when the parent is not an object or lacks the property.
            object Kept(JsonElement parent, string name, object fallback) =>
                parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) ? value : fallback;

            // Anonymous property names become JSON keys unchanged, matching the names LoadConfig
            // reads.
            var root = new
            {
                Bay = new { Id = TxtBayId.Text.Trim() },
                Timezone = (CmbTimezone.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "America/Toronto",
                Api = new { BaseUrl = TxtApiUrl.Text.Trim(), LicenseKey = TxtLicenseKey.Text.Trim(), SyncIntervalSeconds = 30, HeartbeatIntervalSeconds = 10 },
                Paths = new
                {
                    GSProPath = TxtGSProPath.Text.Trim(),
                    UneekorLauncher = TxtUneekorPath.Text.Trim(),
                    GSProExecutable = Path.Combine(TxtGSProPath.Text.Trim(), "Core", "GSP", "GSPro.exe"),
                    GSPConnectExecutable = Path.Combine(TxtGSProPath.Text.Trim(), "Core", "GSPC", "GSPconnect.exe")
                },
                GSProSettings = new
                {
                    Resolution = (CmbResolution.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080",
                    GraphicsQuality = (CmbQuality.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "High",
                    LaunchMonitorType = (CmbLaunchMonitor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Uneekor",
                    Volume = (int)SliderGSProVol.Value,
                    Fullscreen = ChkFullscreen.IsChecked ?? false,
                    LockSettings = ChkLockSettings.IsChecked ?? false,
                    BlockDownloads = ChkBlockDownloads.IsChecked ?? false,
                    CourseWhitelist = courseList
                },
                Display = new { Mode = (CmbDisplayMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Extend", MonitorIndex = int.Parse((CmbMonitor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "0"), BrowserZoom = Kept((JsonElement)Kept(loaded, "Display", default(JsonElement)), "BrowserZoom", 100) },
                Startup = new { KioskOnStartup = ChkKioskOnStartup.IsChecked ?? false, StartWithWindows = ChkStartWithWindows.IsChecked ?? false },
                Schedules = new
                {
                    AutoResetEnabled = ChkAutoReset.IsChecked ?? false,
                    AutoResetTime = (CmbResetHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "04:00",
                    SleepEnabled = ChkSleepEnabled.IsChecked ?? false,
                    SleepTime = (CmbSleepHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "22:00",
                    SleepWakeTime = (CmbSleepWakeHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "08:00",
                    RestartEnabled = ChkRestartEnabled.IsChecked ?? false,
                    RestartTime = (CmbRestartHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "04:00",
                    ShutdownEnabled = ChkShutdownEnabled.IsChecked ?? false,
                    ShutdownTime = (CmbShutdownHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "23:00",
                    IdleTimeoutEnabled = ChkIdleTimeout.IsChecked ?? false,
                    IdleTimeoutMinutes = (CmbIdleMinutes.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "30 min"
                },
                Session = Kept(loaded, "Session", new { IdleTimeoutMinutes = 10, TrialMinutes = 60, WarningMinutes = 15, ExtendMinutes = 60, ExtendWarningMinutes = 90 }),
                Reset = Kept(loaded, "Reset", new { GSProShutdownDelayMs = 5050, UneekorShutdownDelayMs = 921 }),
                Security = Kept(loaded, "Security", new { EmergencyExitHotkey = Config.AdminOverrideKeys }),
                Watchdog = Kept(loaded, "Watchdog", new
                {
                    ResetTime = "04:00",
                    PingIntervalMs = 180000,
                    GSProStaleThresholdMs = 900000,
                    GSProStaleStrikes = 3,
                    UneekorStaleStrikes = 3,
                    UneekorMaxLogSizeMB = 2048,
                    GlobalRestartHours = 24,
                    ApiKey = "YOUR_WATCHDOG_API_KEY"
                })
            };
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(root, opts);
            // The file is replaced entirely, so any keys not built above are dropped.
            File.WriteAllText(_configPath, json, Encoding.UTF8);

            // The static Config values are updated only after the file write succeeded.
            Config.SimId = TxtBayId.Text.Trim();
            Config.ApiBaseUrl = TxtApiUrl.Text.Trim();
            Config.LicenseKey = TxtLicenseKey.Text.Trim();
            TxtLicenseDisplay.Text = TxtLicenseKey.Text;
            TxtBayDisplay.Text = "Bay " + TxtBayId.Text;

            // The Run key makes Windows launch this executable at sign-in under the
            // Config.CompanyName value name.
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is quoted so folders with spaces still launch correctly.
                if (ChkStartWithWindows.IsChecked == true) run.SetValue(Config.CompanyName, $"\"{Environment.ProcessPath}\"");
                else run.DeleteValue(Config.CompanyName, false);
            }

            // Sync all settings to server
            _ = SyncSettingsToServer();

            // Null skips the message for silent saves.
            if (successMessage != null)
                MessageBox.Show(successMessage, "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to save: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the same form values as SaveAllSettings, except the course whitelist, Display,
    /// Startup, Session, Reset and Api are left out. Security and Watchdog here are built from
    /// fixed values, not from the loaded file. The body is built before the first await, so it
    /// reflects the form at save time.
    /// </summary>
    private async Task SyncSettingsToServer()
    {
        try
        {
            var apiUrl = TxtApiUrl.Text.Trim();
            var licenseKey = TxtLicenseKey.Text.Trim();
            // Without a URL and key there is no server to sync to, so the save stays local.
            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(licenseKey)) return;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonSerializer.Serialize(new
            {
                LicenseKey = licenseKey,
                SettingsType = "orchestrator",
                Settings = new
                {
                    SimId = TxtBayId.Text.Trim(),
                    MachineName = TxtMachineName.Text.Trim(),
                    Timezone = (CmbTimezone.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                    Paths = new
                    {
                        GSProPath = TxtGSProPath.Text.Trim(),
                        UneekorLauncher = TxtUneekorPath.Text.Trim()
                    },
                    GSProSettings = new
                    {
                        Resolution = (CmbResolution.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080",
                        GraphicsQuality = (CmbQuality.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "High",
                        LaunchMonitorType = (CmbLaunchMonitor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Uneekor",
                        Volume = (int)SliderGSProVol.Value,
                        Fullscreen = ChkFullscreen.IsChecked ?? false,
                        LockSettings = ChkLockSettings.IsChecked ?? false,
                        BlockDownloads = ChkBlockDownloads.IsChecked ?? false
                    },
                    Schedules = new
                    {
                        AutoResetEnabled = ChkAutoReset.IsChecked ?? false,
                        AutoResetTime = (CmbResetHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "04:00",
                        SleepEnabled = ChkSleepEnabled.IsChecked ?? false,
                        SleepTime = (CmbSleepHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "22:00",
                        SleepWakeTime = (CmbSleepWakeHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "08:00",
                        RestartEnabled = ChkRestartEnabled.IsChecked ?? false,
                        RestartTime = (CmbRestartHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "04:00",
                        ShutdownEnabled = ChkShutdownEnabled.IsChecked ?? false,
                        ShutdownTime = (CmbShutdownHour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "23:00",
                        IdleTimeoutEnabled = ChkIdleTimeout.IsChecked ?? false,
                        IdleTimeoutMinutes = (CmbIdleMinutes.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "30 min"
                    },
                    Security = new { EmergencyExitHotkey = Config.AdminOverrideKeys },
                    Watchdog = new
                    {
                        ResetTime = "04:00",
                        PingIntervalMs = 180000,
                        GSProStaleThresholdMs = 900000,
                        GSProStaleStrikes = 3,
                        UneekorStaleStrikes = 3,
                        UneekorMaxLogSizeMB = 2048,
                        GlobalRestartHours = 24,
                        ApiKey = "YOUR_WATCHDOG_API_KEY"
                    }
                }
            });
            var response = await http.PutAsync(apiUrl.TrimEnd('/') + "/api/orchestrator/settings",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // A non-success status is neither logged nor reported.
            if (response.IsSuccessStatusCode)
            {
                Log.Information("Settings synced to server successfully");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the local save already succeeded.
            Log.Warning("Failed to sync settings to server: {Error}", ex.Message);
        }
    }


    private void StartNotificationPolling()
    {
        _notifTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _notifTimer.Tick += async (s, e) => await CheckNotifications();
        _notifTimer.Start();
        // Checks once at once instead of waiting a full minute for the first tick.
        _ = CheckNotifications();
    }

    /// <summary>
    /// Expects a JSON array whose first element is the newest notification. The first successful
    /// poll only records its id; later polls show one toast when the id is larger. E.g. first poll
    /// sees 12 and stores it, a later poll sees 14 and shows it, then stores 14.
    /// </summary>
    private async Task CheckNotifications()
    {
        try
        {
            var apiUrl = TxtApiUrl.Text.Trim();
            var licenseKey = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(licenseKey)) return;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.GetAsync(apiUrl.TrimEnd('/') + "/api/notifications/by-license?key=" + licenseKey);
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;

            // An empty array leaves _lastNotifId unchanged; a root that is not an array throws and
            // is swallowed.
            if (arr.GetArrayLength() == 0) return;

            var latest = arr[0];
            // A missing or non-integer id throws, so the stored id is not updated on that poll.
            var id = latest.GetProperty("id").GetInt32();

            // Only the newest item is shown, even if several arrived since the last poll.
            if (id > _lastNotifId && _lastNotifId > 0)
            {
                var title = latest.TryGetProperty("title", out var t) ? t.GetString() ?? "Notification" : "Notification";
                var message = latest.GetProperty("message").GetString() ?? "";

                // The continuation already runs on the UI thread, so Invoke here calls the toast
                // directly.
                Dispatcher.Invoke(() => ShowNotificationToast(title, message));
            }

            // Stored whether or not a toast was shown, so a lower id after deletions becomes the
            // new baseline.
            _lastNotifId = id;
        }
        catch { }
    }

    /// <summary>
    /// Borderless topmost popup in the bottom-right of the work area that closes on a click or
    /// after eight seconds.
    /// </summary>
    private void ShowNotificationToast(string title, string message)
    {
        var toast = new Window
        {
            Width = 340, Height = 120,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = new SolidColorBrush(Color.FromArgb(240, 30, 41, 59)),
            Topmost = true,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual
        };

        var screen = SystemParameters.WorkArea;
        // Offsets 10 pixels beyond the 340 by 120 size leave a margin from the screen edge and
        // taskbar.
        toast.Left = screen.Right - 350;
        toast.Top = screen.Bottom - 130;

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16)
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "🔔 " + title,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        border.Child = panel;
        toast.Content = border;
        toast.MouseDown += (s, e) => toast.Close();

        toast.Show();

        var closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        // The timer stops itself after one tick; the close is wrapped because a click may already
        // have closed the toast.
        closeTimer.Tick += (s, e) => { closeTimer.Stop(); try { toast.Close(); } catch { } };
        closeTimer.Start();
    }

    /// <summary>
    /// Called for start-on-launch: it checks the license first and only then starts, so
    /// StartKioskMode checks a second time. On failure the panel is restored and the operator is
    /// told to enter a valid key.
    /// </summary>
    public async void AttemptAutoStart()
    {
        var licenseValid = await CheckLicenseValid();
        if (licenseValid)
        {
            _licenseValidated = true;
            BtnStart.IsEnabled = true;
            // Minimized before the kiosk window opens, so the panel stays off screen behind the
            // kiosk.
            WindowState = WindowState.Minimized; // minimize to taskbar
            StartKioskMode();
        }
        else
        {
            WindowState = WindowState.Normal;
            MessageBox.Show(
                "Auto-start cancelled: License key is missing, invalid, or expired.\nPlease enter a valid license key and try again.",
                "License Required", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shutdown ends the whole application, including the notification timer, when the panel closes
    /// with no kiosk running.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While the kiosk runs, closing only minimizes; otherwise the whole app exits
        if (_kioskRunning) { e.Cancel = true; WindowState = WindowState.Minimized; return; }
        base.OnClosing(e);
        Application.Current.Shutdown();
    }
}
