/*
 * Connects the orchestrator to a remote HTTP API. ValidateLicense stores the base URL and license
 * key and posts a hardware fingerprint. After that, two dispatcher timers reuse the stored state:
 * one posts periodic status heartbeats, and the other posts to the same heartbeat endpoint and
 * runs any commands the response carries. Commands run on the main window's dispatcher and map to
 * window actions, a volume change, a display-mode switch or a test shot through the optional GSPro
 * service. Until ValidateLicense runs, every request uses an empty base URL and key. Stop halts
 * both timers.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Handles all communication with the GolfSimManager API.
    /// - License validation with Hardware ID
    /// - Heartbeat reporting
    /// - Remote command polling
    /// </summary>
    public class ApiService
    {
        // Reference to external services - set during initialization
        private GSProService? _gsproService;
        /// <summary>
        /// Its Dispatcher runs remote commands, and its methods perform the restart, reset, overlay
        /// message and force quit.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// One client serves all requests. A request that runs past 15 seconds throws, and the
        /// calling method's catch handles it.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Created in the constructor, so it ticks on the dispatcher of the thread that constructs
        /// the service. Only StartHeartbeat sets its interval and handler.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _heartbeatTimer;
        /// <summary>
        /// Same as the heartbeat timer, but configured only by StartCommandPolling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _commandPollTimer;

        /// <summary>
        /// Empty until ValidateLicense runs. Heartbeats and polls send whatever value is here at
        /// send time.
        /// </summary>
        private string _licenseKey = "";
        private string _apiBaseUrl = "";

        public ApiService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            
            _heartbeatTimer = new System.Windows.Threading.DispatcherTimer();
            _commandPollTimer = new System.Windows.Threading.DispatcherTimer();
        }

        /// <summary>
        /// Generates a unique Hardware ID from MAC + CPU + HDD serial.
        /// </summary>
        public static string GetHardwareId()
        {
            // An exception in any of the lookups below discards the parts gathered so far and
            // returns the fallback instead.
            try
            {
                // MAC Address
                string mac = "";
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Takes the first interface that is up, is not loopback and has a non-empty
                    // physical address. If no interface qualifies, mac stays empty and the ID
                    // begins with '-'.
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        mac = ni.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(mac)) break;
                    }
                }

                // CPU ID
                string cpuId = "";
                // Only the first processor returned by the WMI query is read.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        cpuId = obj["ProcessorId"]?.ToString() ?? "";
                        break;
                    }
                }

                // HDD Serial
                string hddSerial = "";
                // Only the disk at index 0 is queried, and its serial is trimmed.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        hddSerial = obj["SerialNumber"]?.ToString()?.Trim() ?? "";
                        break;
                    }
                }

                // Empty parts keep their place. For example, MAC 001122334455, CPU ABC and no disk
                // serial give "001122334455-ABC-".
                return $"{mac}-{cpuId}-{hddSerial}";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to generate hardware ID");
                return "FALLBACK-" + Environment.MachineName;
            }
        }

        /// <summary>
        /// Validates the license key with the server.
        /// </summary>
        public async Task<bool> ValidateLicense(string apiBaseUrl, string licenseKey)
        {
            // Stored before the request, so even a failed validation leaves these values for later
            // heartbeats and polls.
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _licenseKey = licenseKey;

            try
            {
                string hardwareId = GetHardwareId();
                string machineName = Environment.MachineName;

                var payload = JsonSerializer.Serialize(new
                {
                    license_key = licenseKey,
                    hardware_id = hardwareId,
                    machine_name = machineName
                });

                var response = await _http.PostAsync($"{_apiBaseUrl}/api/licenses/validate",
                    new StringContent(payload, Encoding.UTF8, "application/json"));

                // The body is parsed whatever the status code. A body that is not JSON throws, and
                // the catch returns false.
                var body = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());

                if (response.IsSuccessStatusCode)
                {
                    // Any 2xx status counts as valid, but the body must contain a "status" string,
                    // or GetProperty throws and the catch returns false.
                    var status = body.GetProperty("status").GetString() ?? "";
                    Log.Information("License validated: {Status}", status);
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // A 409 Conflict means the key is bound to another machine. Here "code" is
                    // required and "current_machine" is optional.
                    var code = body.GetProperty("code").GetString() ?? "";
                    var currentMachine = body.TryGetProperty("current_machine", out var cm) ? (cm.GetString() ?? "") : "";
                    Log.Warning("License linked to another PC: {Machine}. Code: {Code}", currentMachine, code);
                    return false;
                }
                else
                {
                    // For any other status, the server's "error" text is logged when present.
                    var error = body.TryGetProperty("error", out var errEl) ? (errEl.GetString() ?? "") : "Unknown error";
                    Log.Error("License validation failed: {Error}", error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "License validation request failed");
                return false;
            }
        }

        /// <summary>
        /// Starts sending heartbeats to the server every 30 seconds.
        /// </summary>
        public void StartHeartbeat(int intervalSeconds = 30)
        {
            _heartbeatTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            // Removing the handler before adding it keeps repeated calls from attaching it twice,
            // which would send two heartbeats per tick.
            _heartbeatTimer.Tick -= HeartbeatTick;
            _heartbeatTimer.Tick += HeartbeatTick;
            _heartbeatTimer.Start();
            Log.Information("Heartbeat started ({Interval}s)", intervalSeconds);
        }

        /// <summary>
        /// Starts polling for remote commands every 10 seconds.
        /// </summary>
        public void StartCommandPolling(int intervalSeconds = 10)
        {
            _commandPollTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            // Same unsubscribe-then-subscribe step, so repeated calls never attach the handler
            // twice and poll twice per tick.
            _commandPollTimer.Tick -= CommandPollTick;
            _commandPollTimer.Tick += CommandPollTick;
            _commandPollTimer.Start();
            Log.Information("Command polling started ({Interval}s)", intervalSeconds);
        }

        /// <summary>
        /// Event handlers must return void, so this is async void. SendHeartbeat catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void HeartbeatTick(object? sender, EventArgs e)
        {
            await SendHeartbeat("active");
        }

        public async Task SendHeartbeat(string status)
        {
            // Failures are only logged: a non-2xx status as a warning, exceptions at debug level.
            // The timer therefore keeps running.
            try
            {
                // When SetGSProService has not been called, the GSPro fields fall back to empty
                // text, "unknown", false or 0. last_shot_time uses the round-trip "o" format.
                var payload = JsonSerializer.Serialize(new
                {
                    license_key = _licenseKey,
                    status = status,
                    version = "1.0.0",
                    ip_address = GetLocalIp(),
                    player = _gsproService?.PlayerName ?? "",
                    course = _gsproService?.CourseName ?? "",
                    club = _gsproService?.CurrentClub ?? "",
                    gspro_state = _gsproService?.State ?? "unknown",
                    is_round_active = _gsproService?.RoundActive ?? false,
                    last_shot_time = _gsproService?.LastShotTime?.ToString("o") ?? "",
                    idle_minutes = _gsproService?.IdleMinutes ?? 0
                });

                var response = await _http.PostAsync($"{_apiBaseUrl}/api/bays/heartbeat",
                    new StringContent(payload, Encoding.UTF8, "application/json"));

                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Heartbeat failed: {StatusCode}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Heartbeat error: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Polls the server for remote commands (reset, volume, display, etc).
        /// </summary>
        private async void CommandPollTick(object? sender, EventArgs e)
        {
            try
            {
                // Posts to the heartbeat endpoint with only the basic fields. Remote commands come
                // back in that response.
                var payload = JsonSerializer.Serialize(new
                {
                    license_key = _licenseKey,
                    status = "active",
                    version = "1.0.0",
                    ip_address = GetLocalIp()
                });

                var response = await _http.PostAsync($"{_apiBaseUrl}/api/bays/heartbeat",
                    new StringContent(payload, Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    var body = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());

                    // Expects "commands" to be an array. Each element's "message" is itself a JSON
                    // string, which is parsed a second time to get "type" and an optional "value".
                    if (body.TryGetProperty("commands", out var commands) && commands.GetArrayLength() > 0)
                    {
                        foreach (var cmd in commands.EnumerateArray())
                        {
                            var cmdData = JsonSerializer.Deserialize<JsonElement>(cmd.GetProperty("message").GetString() ?? "");
                            var type = cmdData.GetProperty("type").GetString() ?? "";

                            Log.Warning("REMOTE COMMAND received: {Type}", type);

                            // Execute commands on the Dispatcher thread to prevent UI access errors
                            await _mainWindow.Dispatcher.InvokeAsync(async () =>
                            {
                                // A failing command is logged with its type. The next command in
                                // the array is still dispatched.
                                try 
                                {
                                    // A type not listed below matches no case and does nothing.
                                    switch (type)
                                    {
                                        case "restart":
                                            await _mainWindow.PerformPCRestart();
                                            break;
                                        case "display":
                                            // A missing or null value selects "extend".
                                            string mode = cmdData.TryGetProperty("value", out var v) ? v.GetString() ?? "extend" : "extend";
                                            SwitchDisplay(mode);
                                            break;
                                        case "message":
                                            // An empty or missing message shows nothing.
                                            string msg = cmdData.TryGetProperty("value", out var mv) ? mv.GetString() ?? "" : "";
                                            if (!string.IsNullOrEmpty(msg)) _mainWindow.ShowOverlayMessage(msg);
                                            break;
                                        case "force_quit":
                                            await _mainWindow.ForceQuitAll();
                                            break;
                                        case "volume":
                                            // The value goes through ToString, so both 50 and "50"
                                            // parse. With no value the level defaults to 50. A
                                            // value that is not an integer skips the volume
                                            // change.
                                            if (int.TryParse(cmdData.TryGetProperty("value", out var vol) ? vol.ToString() : "50", out int level)) SetSystemVolume(level);
                                            break;
                                        case "reset":
                                            await _mainWindow.PerformSoftReset();
                                            break;
                                        case "test_shot":
                                            // Skipped when no GSPro service has been set. The
                                            // three numbers are fixed arguments.
                                            if (_gsproService != null) await _gsproService.SendTestShot(150, 12, 2500);
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Failed to execute remote command: {Type}", type);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Command poll error: {Message}", ex.Message);
            }
        }

        public static void SetSystemVolume(int level)
        {
            try
            {
                // Maps a percentage onto the 0–65535 range and truncates. For example, 50 gives
                // 0.5 × 65535 = 32767.5, which becomes 32767. The level is not clamped, so values
                // outside 0–100 pass through scaled.
                int nirValue = (int)((level / 100.0) * 65535);
                // The process is started without waiting for it to exit, so the log below records
                // the request, not the outcome. If nircmd.exe cannot be started, the exception
                // lands in the catch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("nircmd.exe", $"setsysvolume {nirValue}")
                {
                    CreateNoWindow = true, UseShellExecute = false
                });
                Log.Information("Volume set to {Level}%", level);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to set volume. Install nircmd.exe for volume control.");
            }
        }

        public static void SwitchDisplay(string mode)
        {
            try
            {
                // "duplicate" maps to /clone. Any other unknown mode falls back to /extend, though
                // the log still shows the mode as received.
                string args = mode switch
                {
                    "extend" => "/extend",
                    "duplicate" => "/clone",
                    "internal" => "/internal",
                    _ => "/extend"
                };
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("DisplaySwitch.exe", args)
                {
                    CreateNoWindow = true, UseShellExecute = false
                });
                Log.Information("Display mode set to {Mode}", mode);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to switch display mode");
            }
        }

        private static string GetLocalIp()
        {
            try
            {
                // Returns the first IPv4 address of the first up, non-loopback interface that has
                // one, so IPv6-only interfaces are skipped. If none is found or an error occurs,
                // it returns an empty string.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                return addr.Address.ToString();
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Syncs status with GSPro service so heartbeat includes player/course/state info.
        /// </summary>
        public void SetGSProService(GSProService service)
        {
            // Heartbeats read this service's properties at send time, so they always report its
            // current values.
            _gsproService = service;
        }

        public void Stop()
        {
            // The Tick handlers stay attached, so calling a Start method again resumes the timer
            // with a single handler.
            _heartbeatTimer.Stop();
            _commandPollTimer.Stop();
        }
    }
}
