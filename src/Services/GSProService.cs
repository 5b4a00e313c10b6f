/*
 * Tracks the live state of a locally running golf simulator and manages its files on disk. Start
 * starts two dispatcher timers and a background loop that connects a WebSocket to localhost, sends
 * a hello message and passes each received text message to ParseGSProMessage, which updates the
 * public status properties; when no connection can be made it retries every 15 seconds. In
 * parallel, a 10-second timer derives course name and state from the simulator window's title, and
 * a 60-second timer logs idle time since the last confirmed shot. ApplyConfig and
 * ApplyCourseWhitelist rewrite settings files, set read-only attributes and move course folders
 * under GSProInstallPath, which must be set beforehand. State is written by both the socket path
 * and the polling path and holds "disconnected", "connected", "ready", "menu" or "playing".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// GSPro integration. Uses GSPro's Connect API (WebSocket on port 921) to track
    /// player, club and shot times, with window title polling as a fallback.
    /// </summary>
    public class GSProService
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// A new instance replaces this on every connection attempt, and Stop sets it to null;
        /// IsConnected and SendMessage read its State.
        /// </summary>
        private ClientWebSocket? _ws;
        /// <summary>
        /// Created at the start of ConnectWebSocketLoop; cancelling it in Stop ends the pending
        /// connect, receive or retry delay.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// DispatcherTimer ticks run on the dispatcher of the thread that created the service, so
        /// PollWindowTitle and CheckIdleState execute there rather than on the socket loop's
        /// thread.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _windowTimer;
        private readonly System.Windows.Threading.DispatcherTimer _idleTimer;
        
        // Live status from GSPro
        public string PlayerName { get; private set; } = "";
        public string CourseName { get; private set; } = "";
        public string CurrentClub { get; private set; } = "";
        public bool RoundActive { get; private set; } = false;
        public DateTime? LastShotTime { get; private set; } = null;
        /// <summary>
        /// Whole minutes since the last code-200 message, truncated by the int cast (2 min 59 s
        /// gives 2); it stays 0 until a first shot is seen.
        /// </summary>
        public int IdleMinutes => LastShotTime.HasValue 
            ? (int)(DateTime.Now - LastShotTime.Value).TotalMinutes 
            : 0;
        /// <summary>
        /// A null socket compares unequal to Open, so this is false before the first connect and
        /// after Stop.
        /// </summary>
        public bool IsConnected => _ws?.State == WebSocketState.Open;
        public string State { get; private set; } = "disconnected";
        public string GSProInstallPath { get; set; } = "";

        /// <summary>
        /// Only builds and wires the timers; nothing polls or connects until Start is called.
        /// </summary>
        public GSProService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            _windowTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _windowTimer.Tick += (s, e) => PollWindowTitle();

            _idleTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            _idleTimer.Tick += (s, e) => CheckIdleState();
        }

        /// <summary>
        /// Returns at once; connection attempts keep running in the background until Stop cancels
        /// them.
        /// </summary>
        public void Start()
        {
            _windowTimer.Start();
            _idleTimer.Start();
            // Run WebSocket connection in background — NEVER block Start()
            _ = ConnectWebSocketLoop();
            Log.Information("GSProService started");
        }

        /// <summary>
        /// Course, player, club and round fields keep their last values here; only State is reset.
        /// </summary>
        public void Stop()
        {
            _windowTimer.Stop();
            _idleTimer.Stop();
            _cts?.Cancel();
            try { _ws?.Dispose(); } catch { }
            _ws = null;
            State = "disconnected";
            Log.Information("GSProService stopped");
        }

        /// <summary>
        /// Each pass creates a fresh socket, connects, sends the hello and then stays in
        /// ReceiveLoop until the server closes or an error occurs. The 15-second wait follows both
        /// a failed connect and a dropped connection. Cancellation during a connect or receive
        /// leaves through the OperationCanceledException catch.
        /// </summary>
        private async Task ConnectWebSocketLoop()
        {
            _cts = new CancellationTokenSource();
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    _ws = new ClientWebSocket();
                    var uri = new Uri("ws://localhost:921");
                    Log.Information("Connecting to GSPro Connect API at {Uri}...", uri);
                    await _ws.ConnectAsync(uri, _cts.Token);
                    Log.Information("Connected to GSPro Connect API");
                    State = "connected";

                    // Send connection message
                    var msg = JsonSerializer.Serialize(new
                    {
                        Name = "GolfSimPro-Orchestrator",
                        Units = "Yards",
                        Code = 1,
                    });
                    await SendMessage(msg);

                    // Start receive loop
                    await ReceiveLoop();
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Logged at Debug level because this path repeats every 15 seconds whenever
                    // nothing is listening on the port.
                    Log.Debug("GSPro Connect API not available: {Message}", ex.Message);
                    State = "disconnected";
                }

                // Retry every 15s if GSPro isn't running
                if (!_cts.Token.IsCancellationRequested)
                    await Task.Delay(15000, _cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the whole string as one complete text frame (endOfMessage true). A null or
        /// non-open socket makes this a no-op. _cts is non-null whenever the socket is open,
        /// because the socket is only opened inside ConnectWebSocketLoop after _cts is created.
        /// </summary>
        private async Task SendMessage(string message)
        {
            if (_ws?.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(message);
            await _ws.SendAsync(new ArraySegment<byte>(bytes), 
                WebSocketMessageType.Text, true, _cts!.Token);
        }

        private async Task ReceiveLoop()
        {
            // Reused for every receive; only the first result.Count bytes are decoded each time.
            var buffer = new byte[4096];
            while (_ws?.State == WebSocketState.Open && !_cts!.Token.IsCancellationRequested)
            {
                var result = await _ws.ReceiveAsync(
                    new ArraySegment<byte>(buffer), _cts.Token);
                // Breaking out returns control to ConnectWebSocketLoop, which waits 15 seconds and
                // reconnects with a new socket.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Log.Warning("GSPro Connect API closed connection");
                    State = "disconnected";
                    break;
                }
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    ParseGSProMessage(json);
                }
            }
        }

        /// <summary>
        /// The Player, Code and Status sections are checked independently, so one message can
        /// update several properties. A parse error or a wrongly typed value, such as a non-numeric
        /// Code, is caught and logged, and properties already updated earlier in the same message
        /// keep their new values.
        /// </summary>
        private void ParseGSProMessage(string json)
        {
            try
            {
                var elem = JsonDocument.Parse(json).RootElement;
                // GSPro sends events in this format:
                // {"Player":{"Handed":"RH","Club":"Driver","DistanceToTarget":0,"PlayerName":"..."},"Code":200}
                if (elem.TryGetProperty("Player", out var player))
                {
                    // A Player object without PlayerName clears the name to "", whereas a missing
                    // Club leaves CurrentClub at its previous value.
                    PlayerName = player.TryGetProperty("PlayerName", out var pn) ? pn.GetString() ?? "" : "";
                    if (player.TryGetProperty("Club", out var cl))
                        CurrentClub = cl.GetString() ?? "";
                    // Only the presence of Handed matters, not its value.
                    if (player.TryGetProperty("Handed", out var hd))
                        State = "ready";
                    // Any Player object marks a round active; only the process-not-found branch of
                    // PollWindowTitle clears this flag.
                    RoundActive = true;
                    Log.Debug("GSPro Player: {Player}, Club: {Club}", PlayerName, CurrentClub);
                }
                if (elem.TryGetProperty("Code", out var codeEl))
                {
                    int code = codeEl.GetInt32();
                    if (code == 200)
                    {
                        // 200 = shot sent to GSPro — reset idle timer
                        LastShotTime = DateTime.Now;
                        Log.Debug("GSPro shot confirmed at {Time}", LastShotTime);
                    }
                    else if (code == 201)
                    {
                        // 201 = new player/round info
                        if (elem.TryGetProperty("Player", out var p201) &&
                            p201.TryGetProperty("PlayerName", out var pn))
                            PlayerName = pn.GetString() ?? "";
                    }
                }
                if (elem.TryGetProperty("Status", out var statusEl))
                {
                    string status = statusEl.GetString() ?? "";
                    // Any other Status string leaves State unchanged.
                    if (status == "Ready") State = "ready";
                    else if (status == "NotReady") State = "menu";
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Failed to parse GSPro message: {Error}", ex.Message);
            }
        }

        // Fallback: window title polling when Connect API isn't available
        private void PollWindowTitle()
        {
            try
            {
                // The first name is preferred when processes with both names run, and only the
                // first process returned is inspected.
                var processes = Process.GetProcessesByName("GSPro");
                if (processes.Length == 0)
                    processes = Process.GetProcessesByName("GSPconnect");

                if (processes.Length > 0)
                {
                    string title = processes[0].MainWindowTitle;
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        // The course is the trimmed text after the first " - ", or else after the
                        // first " | ". For example, "Sim - Lakeside" gives "Lakeside". A title
                        // equal to "GSPro" in any case clears the course, and any other title
                        // without a separator is used whole.
                        string newCourse = title;
                        // Extract course name
                        if (newCourse.Contains(" - "))
                            newCourse = newCourse.Substring(newCourse.IndexOf(" - ") + 3).Trim();
                        else if (newCourse.Contains(" | "))
                            newCourse = newCourse.Substring(newCourse.IndexOf(" | ") + 3).Trim();
                        else if (newCourse.Equals("GSPro", StringComparison.OrdinalIgnoreCase))
                            newCourse = "";

                        // RoundActive is set when the course changes to a non-empty name but is
                        // not cleared when the course becomes empty; only a missing process resets
                        // it.
                        if (newCourse != CourseName)
                        {
                            CourseName = newCourse;
                            if (!string.IsNullOrEmpty(newCourse))
                            {
                                RoundActive = true;
                                Log.Information("GSPro course detected: {Course}", newCourse);
                            }
                        }

                        // Polling sets State only from "disconnected", so a "connected", "ready"
                        // or "menu" value set by the socket path is kept.
                        if (State == "disconnected" || State == "unknown")
                            State = string.IsNullOrEmpty(newCourse) ? "menu" : "playing";
                    }
                }
                else
                {
                    // The guard makes the reset and the log happen once each time the process
                    // disappears; it also overrides any State set by the socket path.
                    if (State != "disconnected")
                    {
                        State = "disconnected";
                        CourseName = "";
                        PlayerName = "";
                        RoundActive = false;
                        Log.Debug("GSPro process not found");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Window title poll error: {Error}", ex.Message);
            }
        }

        /// <summary>
        /// Only logs. While IdleMinutes is 0, either because no shot has been seen or because less
        /// than a minute has passed, nothing is logged.
        /// </summary>
        private void CheckIdleState()
        {
            if (IdleMinutes > 0 && RoundActive)
            {
                Log.Debug("GSPro idle for {Minutes} minutes", IdleMinutes);
            }
        }

        // Apply config: resolution, quality, settings lock, download block
        public void ApplyConfig(JsonElement config)
        {
            // Without an existing install folder, the whole config is ignored.
            if (string.IsNullOrEmpty(GSProInstallPath) || !Directory.Exists(GSProInstallPath))
            {
                Log.Warning("GSPro install path not set or not found: {Path}", GSProInstallPath);
                return;
            }

            try
            {
                // Missing keys fall back to the defaults shown. Flag keys count as on only when
                // they hold the integer 1. A non-integer flag or volume makes GetInt32 throw,
                // which is caught below, so none of the later steps run.
                string res = config.TryGetProperty("resolution", out var resEl) 
                    ? resEl.GetString() ?? "1920x1080" : "1920x1080";
                string quality = config.TryGetProperty("graphics_quality", out var qEl) 
                    ? qEl.GetString() ?? "Medium" : "Medium";
                bool fullscreen = config.TryGetProperty("fullscreen", out var fsEl) 
                    && fsEl.GetInt32() == 1;
                int volume = config.TryGetProperty("gspro_volume", out var volEl) 
                    ? volEl.GetInt32() : 50;
                string launchMonitor = config.TryGetProperty("launch_monitor_type", out var lmEl) 
                    ? lmEl.GetString() ?? "Uneekor" : "Uneekor";
                bool lockSettings = config.TryGetProperty("lock_settings", out var lockEl) 
                    && lockEl.GetInt32() == 1;
                // Settings are written before LockSettingsFiles runs; WriteGSProSettings also
                // clears read-only per file through UnlockFile, so a lock from an earlier call
                // does not block the rewrite.
                bool blockDownloads = config.TryGetProperty("block_downloads", out var blkEl) 
                    && blkEl.GetInt32() == 1;

                // Write GSPro config/preference files
                WriteGSProSettings(res, quality, fullscreen, volume, launchMonitor);

                // Lock settings files if required
                if (lockSettings)
                    LockSettingsFiles();

                // Block course downloads (GSPro auto-downloads new courses)
                if (blockDownloads)
                    BlockCourseDownloads();

                Log.Information("GSPro config applied: {Res}, {Quality}, Fullscreen={FS}, Lock={Lock}",
                    res, quality, fullscreen, lockSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply GSPro config");
            }
        }

        /// <summary>
        /// Searches three candidate directories, and in each one rewrites every file ending in
        /// ".json" whose lower-cased name contains "graphic", "display" or "setting". The existing
        /// content is replaced entirely with four properties. Volume is scaled from 0–100 to a
        /// fraction, so 50 becomes 0.5.
        /// </summary>
        private void WriteGSProSettings(string resolution, string quality, bool fullscreen,
            int volume, string launchMonitor)
        {
            // GSPro stores config in several possible locations depending on version
            var possibleConfigDirs = new[]
            {
                Path.Combine(GSProInstallPath, "Settings"),
                Path.Combine(GSProInstallPath, "Data", "Settings"),
                GSProInstallPath,
            };

            foreach (var configDir in possibleConfigDirs)
            {
                // The install root is also a candidate, so a matching file placed directly in it
                // is rewritten too.
                if (!Directory.Exists(configDir)) continue;

                // Look for XML/JSON config files
                var configFiles = Directory.GetFiles(configDir, "*.json")
                    .Concat(Directory.GetFiles(configDir, "*.xml"))
                    .ToArray();

                foreach (var file in configFiles)
                {
                    try
                    {
                        string content = File.ReadAllText(file);
                        string fn = Path.GetFileName(file).ToLower();

                        if (fn.Contains("graphic") || fn.Contains("display") || fn.Contains("setting"))
                        {
                            if (file.EndsWith(".json"))
                            {
                                // The parse result is only a validity check: invalid JSON throws,
                                // the catch below logs it, and the file is left untouched.
                                JsonDocument.Parse(content);
                                var updated = JsonSerializer.Serialize(new
                                {
                                    Resolution = resolution,
                                    Quality = quality,
                                    Fullscreen = fullscreen,
                                    Volume = volume / 100.0
                                }, new JsonSerializerOptions { WriteIndented = true });
                                
                                // Clears read-only first so that a file locked by an earlier
                                // LockSettingsFiles call can be overwritten.
                                UnlockFile(file);
                                File.WriteAllText(file, updated);
                                Log.Debug("Updated GSPro config: {File}", file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Could not update {File}: {Error}", file, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Marks every file directly inside the two settings folders read-only; subfolders are not
        /// entered, and a failure on one file is silently skipped.
        /// </summary>
        private void LockSettingsFiles()
        {
            var settingsDirs = new[]
            {
                Path.Combine(GSProInstallPath, "Settings"),
                Path.Combine(GSProInstallPath, "Data", "Settings"),
            };

            foreach (var dir in settingsDirs)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        fi.IsReadOnly = true;
                        Log.Debug("Locked: {File}", file);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Errors here, such as a missing file, are swallowed; a following write then reports its
        /// own failure.
        /// </summary>
        private void UnlockFile(string filePath)
        {
            try
            {
                var fi = new FileInfo(filePath);
                if (fi.IsReadOnly) fi.IsReadOnly = false;
            }
            catch { }
        }

        private void BlockCourseDownloads()
        {
            var courseDirs = new[]
            {
                Path.Combine(GSProInstallPath, "Courses"),
                Path.Combine(GSProInstallPath, "Data", "Courses"),
            };

            foreach (var dir in courseDirs)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // Make directory read-only to block new downloads
                    var di = new DirectoryInfo(dir);
                    // The |= keeps the folder's other attributes and adds ReadOnly to the folder
                    // itself, not to its contents.
                    di.Attributes |= System.IO.FileAttributes.ReadOnly;
                    Log.Information("Course downloads blocked: {Dir}", dir);
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not block course downloads: {Error}", ex.Message);
                }
            }
        }

        // Apply course whitelist — move courses not marked visible to hidden folder
        public void ApplyCourseWhitelist(JsonElement[] courses)
        {
            // For each course folder that exists, subfolders whose names are not in the visible
            // set move into a ".hidden" child, and hidden subfolders whose names are visible move
            // back. Names are compared without case. An empty input array hides every course
            // folder.
            var courseDirs = new[]
            {
                Path.Combine(GSProInstallPath, "Courses"),
                Path.Combine(GSProInstallPath, "Data", "Courses"),
            };

            foreach (var dir in courseDirs)
            {
                if (!Directory.Exists(dir)) continue;

                var hiddenDir = Path.Combine(dir, ".hidden");
                if (!Directory.Exists(hiddenDir))
                    Directory.CreateDirectory(hiddenDir);

                // Every entry with is_visible 1 must have course_name, or GetProperty throws out
                // of this method. For example, with
                // [{course_name:"Lakeside",is_visible:1},{course_name:"Dunes",is_visible:0}] and
                // folders Lakeside, Dunes and Ridge, Dunes and Ridge are hidden and Lakeside
                // stays.
                var visibleCourses = courses
                    .Where(c => c.TryGetProperty("is_visible", out var vis) && vis.GetInt32() == 1)
                    .Select(c => c.GetProperty("course_name").GetString() ?? "")
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Hide directories NOT in the whitelist
                foreach (var subDir in Directory.GetDirectories(dir))
                {
                    string dirName = Path.GetFileName(subDir);
                    // Skipped so the hidden folder is never moved into itself.
                    if (dirName == ".hidden") continue;
                    
                    if (!visibleCourses.Contains(dirName))
                    {
                        try
                        {
                            // An older hidden copy with the same name is deleted so that
                            // Directory.Move does not fail on an existing destination.
                            var dest = Path.Combine(hiddenDir, dirName);
                            if (Directory.Exists(dest))
                                Directory.Delete(dest, true);
                            Directory.Move(subDir, dest);
                            Log.Information("Course hidden: {Name}", dirName);
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("Could not hide course {Name}: {Error}", dirName, ex.Message);
                        }
                    }
                }

                // Restore courses that ARE in the whitelist
                if (Directory.Exists(hiddenDir))
                {
                    foreach (var subDir in Directory.GetDirectories(hiddenDir))
                    {
                        string dirName = Path.GetFileName(subDir);
                        if (visibleCourses.Contains(dirName))
                        {
                            try
                            {
                                var dest = Path.Combine(dir, dirName);
                                // When a same-named visible folder already exists, the hidden copy
                                // is left where it is.
                                if (!Directory.Exists(dest))
                                {
                                    Directory.Move(subDir, dest);
                                    Log.Information("Course shown: {Name}", dirName);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Debug("Could not show course {Name}: {Error}", dirName, ex.Message);
                            }
                        }
                    }
                }
            }
        }

        // Send a test shot via Connect API (emulator mode)
        public async Task SendTestShot(double ballSpeed = 150, double launchAngle = 12, double spinRate = 2500)
        {
            // Returns without sending when the socket isn't open.
            if (!IsConnected)
            {
                Log.Warning("Cannot send test shot: not connected to GSPro");
                return;
            }

            // Total spin is split 90/10 into back and side spin, so the default 2500 gives 2250
            // and 250; spin axis and horizontal launch are zero. ShotId is always "1".
            var shot = JsonSerializer.Serialize(new
            {
                Name = "GolfSimPro-Orchestrator",
                Units = "Yards",
                Code = 1,
                ShotId = "1",
                Club = new
                {
                    BallSpeed = ballSpeed,
                    SpinAxis = 0.0,
                    TotalSpin = spinRate,
                    BackSpin = spinRate * 0.9,
                    SideSpin = spinRate * 0.1,
                    HorizontalLaunchAngle = 0.0,
                    LaunchAngle = launchAngle,
                },
                Settings = new { IsBackspin = true, IsLeftHanded = false },
            });

            await SendMessage(shot);
            Log.Information("Test shot sent: Speed={Speed}, LA={LA}, Spin={Spin}",
                ballSpeed, launchAngle, spinRate);
        }
    }
}
