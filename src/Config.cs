/*
 * Holds the orchestrator's fixed settings: executable paths, process and button names, delays,
 * timeouts, restart limits and Firestore locations. SimId, ApiBaseUrl and LicenseKey can be
 * changed at runtime. The Firestore field names are rebuilt from SimId on every read, so SimId
 * must be set before those names are used.
 */
using System.IO;

namespace GarraRex.Orchestrator;

public static class Config
{
    public const string UneekorLauncherPath = @"C:\Uneekor\Launcher\UneekorLauncher.exe";
    public const string GSProPath = @"C:\GSProV1\Core\GSP\GSPro.exe";

    public static string SimId { get; set; } = "1";
    public static string ApiBaseUrl { get; set; } = "http://localhost:3000";
    public static string LicenseKey { get; set; } = "";
    public static string ConfigDir
    {
        get
        {
            // Reading this path creates the folder under local application data if it is missing,
            // so every caller of ConfigFilePath gets a directory that exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }
    public static string ConfigFilePath => Path.Combine(ConfigDir, "appsettings.json");

    public const int BootSequenceDelay = 10000;
    public const int UneekorStabilizationDelay = 15000;
    public const int GSProStabilizationDelay = 15000;

    public const string CompanyName = "GarraRex";
    public const string LogPath = @"C:\Logs\GarraRex\";
    public const string ServiceName = "GarraRexSupervisor";

    public const string FirestoreCredentialsPath = @"C:\ProgramData\GolfSim\firebase_credentials.json";
    public const string FirestoreProjectId = "your-firebase-project-id";
    public const string FirestoreCollection = "a_sim";
    public const string FirestoreDocument = "reset";

    /// <summary>
    /// Built from SimId on each access; with SimId "1" this gives reset_sim1 and, on the next line,
    /// restart_pc1.
    /// </summary>
    public static string FirestoreResetField => $"reset_sim{SimId}";
    public static string FirestoreRestartField => $"restart_pc{SimId}";

    public const string UneekorLauncherProcess = "UneekorLauncher";
    public const string UneekorStartButtonName = "Start Now";

    public const int TargetMonitorIndex = 0;

    public const int GlobalBootTimeoutSeconds = 300;
    public const int GSProFreezeTimeoutSeconds = 120;
    public const int MaxGSProRelaunches = 3;
    public const int MaxFullStackRestarts = 3;
    /// <summary>
    /// 2 × 1024³ = 2,147,483,648 bytes; the 2L keeps the product from overflowing int.
    /// </summary>
    public const long MemoryCriticalBytes = 2L * 1024 * 1024 * 1024; // 2GB

    public const string AdminOverrideKeys = "Ctrl+Shift+U";
}
