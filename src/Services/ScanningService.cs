/*
 * Scans folders for media files whose checksums appear in a loaded hash set, records the matches
 * and reports them. A scan starts with GetCancellationToken. ScanFilesSpecificDrive then loads
 * hashes through GetChecksumData, from the encrypted default DLL, an uploaded text, CSV or SQLite
 * file, or encrypted .txt files under the data folder. It walks folders recursively by file
 * signature or by extension, pushes each checked path to SignalR clients, and writes result.json
 * and scanstatus.json. AddScanDetail separately stores machine and network details in
 * scandetails.json, and SendEmail merges that file with result.json into a CSV sent through Amazon
 * SES. Static fields carry the uploaded file path, the generated AES key and the current
 * cancellation source across instances, while instance lists hold one scan's results.
 */
using api;
using api.Extensions;
using api.Models;
using Amazon;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using CsvHelper;
using CryptographyHelperLibrary;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace api.Services
{
    public class ScanningService
    {
        /// <summary>
        /// Every connected client receives each path the scan is about to hash, sent under the
        /// method name "send". The SessionId in the payload is the guid passed to the scan, so a
        /// client can tell which scan a message belongs to.
        /// </summary>
        private readonly IHubContext<MessageHub> _messageHubContext;
        /// <summary>
        /// Holds the sender address, the AWS region name and the access key pair. SendEmail builds
        /// the SES client from these, and BuildMimeMessage writes the sender into the From header.
        /// </summary>
        private readonly EmailSettings _emailSettings;
        /// <summary>
        /// WebRootPath is the first place SendEmail looks for the email template and the logo. A
        /// production folder under the data path is the fallback.
        /// </summary>
        private readonly IWebHostEnvironment _webHostEnvironment;
        /// <summary>
        /// SaveFilePath sets this field, and GetChecksumData and GetChecksumFileCount read it.
        /// Because it is static, a path chosen in one request is still seen by a later request
        /// served by another instance. An empty value means no custom hash file is chosen.
        /// </summary>
        private static string _externalFilePath = string.Empty;
        /// <summary>
        /// Size in bits for the key made by GenerateKey and for the decryptors in Decrypt and
        /// LoadFromDefaultDll, so 32-byte keys throughout; the block size stays 128 bits in every
        /// place.
        /// </summary>
        private static readonly int AESKeySize = 256;
        /// <summary>
        /// Encrypt sets this value from GenerateKey, as base64 of "ivBase64,keyBase64" text, and
        /// Decrypt splits it the same way. It is static, so a key made during one request is still
        /// there for later decryption in the same process.
        /// </summary>
        private static string _aesEncryptionKey = string.Empty;
        
        // Track which hash source we're using (for correct MD5 calculation method)
        private bool _usingCustomHashes = false;

        // Media file extensions for quick scan
        private readonly string[] _mediaExtensions = new string[]
        {
            // Video formats
            ".flv", ".mp4", ".m3u8", ".ts", ".3gp", ".mov", ".avi", ".wmv",
            // GIF (animated images - dual classification)
            ".gif",
            // Image formats  
            ".jpg", ".jpeg", ".png", ".svg", ".tiff", ".tif", ".webp", ".bmp", ".ico", ".avif", ".tga", ".pcx", ".ppm", ".dds"
        };

        /// <summary>
        /// Email settings are unwrapped once through Value, so later calls read a plain settings
        /// object. The hub and host environment are kept for progress messages and for locating the
        /// template files.
        /// </summary>
        public ScanningService(
            IHubContext<MessageHub> messageHubContext,
            IOptions<EmailSettings> emailSettings,
            IWebHostEnvironment webHostEnvironment)
        {
            _messageHubContext = messageHubContext;
            _emailSettings = emailSettings.Value;
            _webHostEnvironment = webHostEnvironment;
        }

        /// <summary>
        /// Every JSON and text file the service writes lives in this folder. The
        /// "resources/api/bin/dist/win" path below it holds the encrypted .txt hash files and the
        /// production wwwroot.
        /// </summary>
        private readonly string _filePathData = DataPathHelper.GetDataPath();
        /// <summary>
        /// Full paths of matched files, which ScanFilesSpecificDrive returns. _objListResult
        /// receives the same matches as Result records, and only that list is serialized to
        /// result.json. The two lists are always appended together.
        /// </summary>
        private readonly List<string> _infectedFiles = new();
        /// <summary>
        /// The set compares case-insensitively, so a hash loaded in uppercase still matches a
        /// lowercase checksum. Duplicate lines in a hash source collapse into one entry, and each
        /// lookup stays a constant-time set check however large the database is.
        /// </summary>
        private HashSet<string> _checksumList = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Result> _objListResult = new();
        /// <summary>
        /// GetGeoLocationAsync creates a new watcher on each call. Watcher_StatusChanged reads its
        /// Position once the status becomes Ready.
        /// </summary>
        private GeoCoordinateWatcher? _watcher;
        /// <summary>
        /// Zero in either coordinate means no location is known. The geolocation methods fall back
        /// to 0 on failure, and SendEmail prints "Not Available" for a 0.
        /// </summary>
        private double _lat = 0;
        private double _lon = 0;
        /// <summary>
        /// GetIPAddress stores the local IPv4 address it returns here, or "Unknown".
        /// </summary>
        private string _ipAddress = string.Empty;
        private string _geoLocation = string.Empty;
        private string _fileContents = string.Empty;
        private readonly List<Task> _tasks = new();
        /// <summary>
        /// Collects exception messages from the drive loop and the folder walk. It is cleared at
        /// the start of each scan, so it only covers the latest scan.
        /// </summary>
        private readonly List<string> _errorLogs = new();
        private readonly List<string> _scannedFiles = new();
        /// <summary>
        /// Static like _externalFilePath, so the cancel request's instance reaches the running
        /// scan's token source.
        /// </summary>
        private static CancellationTokenSource? _currentScanCancellation;

        /// <summary>
        /// Call this before ScanFilesSpecificDrive and pass it the token it returns. The previous
        /// source is cancelled first, so a scan still running from an earlier request stops at its
        /// next folder. CancelCurrentScan later cancels the source created here.
        /// </summary>
        public CancellationToken GetCancellationToken()
        {
            // Cancel any existing scan before creating a new cancellation token
            _currentScanCancellation?.Cancel();
            _currentScanCancellation?.Dispose();
            // The new source replaces the static field, so a later CancelCurrentScan reaches this
            // scan, not the one just cancelled.
            _currentScanCancellation = new CancellationTokenSource();
            return _currentScanCancellation.Token;
        }

        /// <summary>
        /// Only the flag is set. The walk notices it at the next folder it enters, so the batch of
        /// files being hashed at that moment finishes first. When no scan has been started, the
        /// null-conditional makes this a no-op.
        /// </summary>
        public void CancelCurrentScan()
        {
            try
            {
                _currentScanCancellation?.Cancel();
            }
            catch (Exception ex)
            {
                // An exception from Cancel, including one thrown by a registered callback, is
                // logged here and not passed to the caller.
                LogError("CancelCurrentScan", ex);
            }
        }

        /// <summary>
        /// Starts the location watcher, then gathers the local IP, MAC address, OS name, local
        /// timestamp, public IP and coordinates, and writes them to scandetails.json for SendEmail.
        /// The coordinates are whatever _lat and _lon hold at that moment. They stay 0 unless
        /// Watcher_StatusChanged has already stored a position.
        /// </summary>
        public async Task AddScanDetail()
        {
            try
            {
                // This is awaited before the details object is built, so the watcher is started
                // before the coordinates are read.
                await GetGeoLocationAsync();
                // The "/" separators and the "tt" AM/PM marker in the date format follow the
                // current culture, so the stored text can differ from machine to machine.
                ScanDetails scanDetails = new ScanDetails
                {
                    IpAddress = GetIPAddress(),
                    MacAddress = GetMACAddress(),
                    OperatingSystem = GetOperatingSystemName(),
                    ScanDate = DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt"),
                    ExternalIPAddress = await GetExternalIPAddress(),
                    GeoLat = _lat == 0 ? 0 : _lat,
                    GeoLon =_lon == 0 ? 0: _lon
                };

                // WriteAllText replaces any earlier file, so scandetails.json only ever describes
                // the latest call.
                string jsonScanDetail = JsonConvert.SerializeObject(scanDetails, Formatting.Indented);
                File.WriteAllText(Path.Combine(_filePathData, "scandetails.json"), jsonScanDetail);
            }
            catch (Exception ex)
            {
                // A failure in any step is logged here and the file is not written, so an earlier
                // scandetails.json, if any, stays in place.
                LogError("AddScanDetail", ex);
            }
        }

        /// <summary>
        /// Subscribes the status and position handlers and sets a 50 metre movement threshold
        /// before starting the watcher. The coordinates are stored later, by the status handler. If
        /// creating or starting the watcher throws, both coordinates are reset to 0.
        /// </summary>
        public async Task GetGeoLocationAsync()
{
    try
    {
        _watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);

        // Both handlers are attached before StartAsync, so a status change raised while starting
        // is not missed.
        _watcher.StatusChanged += Watcher_StatusChanged;
        _watcher.PositionChanged += Watcher_PositionChanged;

        // 50 metres of movement are needed before PositionChanged fires again. The coordinates are
        // actually read in Watcher_StatusChanged.
        _watcher.MovementThreshold = 50;
        await _watcher.StartAsync();
    }
    catch (Exception ex)
    {
        LogError("GetGeoLocation", ex);

        _lat = 0;
        _lon = 0;
    }
}

/// <summary>
/// A Ready status copies the watcher's current position rounded to six decimal places, for example
/// 40.7127753 to 40.712775. NoData or Disabled resets both values to 0, and any other status leaves
/// the last values in place.
/// </summary>
public void Watcher_StatusChanged(object? sender, GeoPositionStatusChangedEventArgs e)
{
    try
    {
        if (e.Status == GeoPositionStatus.Ready && _watcher != null)
        {
            // The _watcher null check above keeps a status event from reading a position when no
            // watcher is stored.
            _lat = Math.Round(_watcher.Position.Location.Latitude, 6);
            _lon = Math.Round(_watcher.Position.Location.Longitude, 6);
        }
        else if (e.Status == GeoPositionStatus.NoData || e.Status == GeoPositionStatus.Disabled)
        {
            // Provide fallback location when GPS is unavailable
            _lat = 0;
            _lon = 0;
        }
    }
    catch (Exception ex)
    {
        LogError("Watcher_StatusChanged", ex);

        _lat = 0;
        _lon = 0;
    }
}


        private static void Watcher_PositionChanged(object? sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            var location = e.Position.Location;
        }

        /// <summary>
        /// Resolves this machine's own host name and returns the first IPv4 address in the list,
        /// skipping IPv6 entries. It returns "Unknown" when no IPv4 address exists or when
        /// resolution throws.
        /// </summary>
        public string GetIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress? ip = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                _ipAddress = ip?.ToString() ?? "Unknown";
                return _ipAddress;
            }
            catch (Exception ex)
            {
                LogError("GetIPAddress", ex);
                return "Unknown";
            }
        }

        /// <summary>
        /// Takes the physical address of the first adapter, in GetAllNetworkInterfaces order, whose
        /// address text is not empty. Once one is found, later adapters are ignored. Adapters
        /// without a hardware address, such as loopback, give an empty string and are passed over.
        /// The result is hex digits with no separators, and an empty string if no adapter has an
        /// address.
        /// </summary>
        public string GetMACAddress()
        {
            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                string macAddress = string.Empty;
                foreach (NetworkInterface adapter in networkInterfaces)
                {
                    if (string.IsNullOrEmpty(macAddress))
                    {
                        macAddress = adapter.GetPhysicalAddress().ToString();
                    }
                }
                return macAddress;
            }
            catch (Exception ex)
            {
                LogError("GetMACAddress", ex);
                return "Unknown";
            }
        }

        /// <summary>
        /// Windows 10 and 11 both report major version 10, so the build number tells them apart.
        /// For example, 10.0.22631 gives "Microsoft Windows 11 (10.0.22631)" and 10.0.19045 gives
        /// Windows 10. Every other case, including any exception, returns
        /// RuntimeInformation.OSDescription.
        /// </summary>
        public string GetOperatingSystemName()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var version = Environment.OSVersion.Version;
                    // Windows 11 is build 22000 or higher
                    if (version.Major == 10 && version.Build >= 22000)
                    {
                        return $"Microsoft Windows 11 ({version.Major}.{version.Minor}.{version.Build})";
                    }
                    else if (version.Major == 10)
                    {
                        return $"Microsoft Windows 10 ({version.Major}.{version.Minor}.{version.Build})";
                    }

                    return RuntimeInformation.OSDescription;
                }
                return RuntimeInformation.OSDescription;
            }
            catch
            {
                return RuntimeInformation.OSDescription;
            }
        }

        /// <summary>
        /// Asks a public echo service for this machine's public address, which it returns as plain
        /// text. The request has a 5 second timeout and the result is trimmed of surrounding
        /// whitespace. On any failure the text "Not Available" is returned, and SendEmail copies
        /// that text into the report as is.
        /// </summary>
        public async Task<string> GetExternalIPAddress()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    string ipAddress = await client.GetStringAsync("https://api.ipify.org");
                    return ipAddress.Trim();
                }
            }
            catch (Exception ex)
            {
                LogError("GetExternalIPAddress", ex);
                return "Not Available";
            }
        }

        /// <summary>
        /// True when GetChecksumFileCount sees the custom file or at least one .txt file in the
        /// default folder. The default hash DLL is not part of this check.
        /// </summary>
        public bool CheckHashFiles()
        {
            return GetChecksumFileCount() > 0;
        }

        /// <summary>
        /// Removes the disclaimer flag, the last results, the status, the scan details and the
        /// updater folder, then runs DeleteInstallationFile. Removing userpermissions.txt makes
        /// CheckUserDisclaimer return false again. Any exception returns false, but files already
        /// deleted stay deleted.
        /// </summary>
        public bool DeleteHashFiles()
        {
            try
            {
                // LogError only writes to the console, and here it marks entry into the method.
                LogError("DeleteHashes", new Exception("Enter"));

                // Delete individual files from DataPath
                string[] filesToDelete = new[]
                {
                    Path.Combine(_filePathData, "userpermissions.txt"),
                    Path.Combine(_filePathData, "result.json"),
                    Path.Combine(_filePathData, "scanstatus.json"),
                    Path.Combine(_filePathData, "scandetails.json")
                };

                foreach (var file in filesToDelete)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }

                // Delete cap-updater folder from DataPath
                string capUpdaterPath = Path.Combine(_filePathData, "cap-updater");
                DirectoryInfo capUpdaterDir = new DirectoryInfo(capUpdaterPath);
                // Files marked read-only stop a recursive Delete, so SetAttributesNormal clears
                // every file's attributes before the folder is removed.
                if (capUpdaterDir.Exists)
                {
                    SetAttributesNormal(capUpdaterDir);
                    capUpdaterDir.Delete(true);
                }

                // Delete export folder from installation directory
                DeleteInstallationFile();

                return true;
            }
            catch (Exception ex)
            {
                LogError("DeleteHashes", ex);
                return false;
            }
        }

        /// <summary>
        /// Tries six install folders in turn, three under LocalAppData\Programs and three under
        /// roaming AppData. Each folder has its own try block and its own log tag, so a locked
        /// folder does not stop the rest and the log shows which location failed. The two folders
        /// named Cache are removed only for a legacy install.
        /// </summary>
        public void DeleteCAPFolder()
        {
            try
            {
                LogError("DeleteCAPFolder_Disabled", new Exception("Backend uninstall disabled - Electron handles uninstall after user confirmation"));
                
                // CAP installs to multiple possible locations:
                // %LocalAppData%\Programs\CAP
                // %LocalAppData%\Programs\Cache  
                // %LocalAppData%\Programs\Catch A Predator
                // %AppData%\CAP
                // %AppData%\Cache
                // %AppData%\Catch A Predator

                // 1. NSIS CAP folder
                string localAppDataCAP = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "CAP");
                
                // Each block follows the same pattern: clear the file attributes, then delete the
                // folder recursively. A failure is caught per folder.
                if (Directory.Exists(localAppDataCAP))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(localAppDataCAP);
                        SetAttributesNormal(dir);
                        Directory.Delete(localAppDataCAP, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_CAP_Failed", ex);
                    }
                }

                // 2. Legacy Cache folder
                string localAppDataCache = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Cache");
                // Other programs use folders named Cache too, so both Cache folders are taken as
                // this program's only when they come from the legacy install, which is told by its
                // uninstaller as in LaunchNSISUninstaller.
                bool isLegacyInstall = File.Exists(Path.Combine(localAppDataCache, "Uninstall Cache.exe"));
                
                if (isLegacyInstall && Directory.Exists(localAppDataCache))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(localAppDataCache);
                        SetAttributesNormal(dir);
                        Directory.Delete(localAppDataCache, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_LegacyCache_Failed", ex);
                    }
                }

                // 3. NSIS Catch A Predator folder
                string localAppData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Catch A Predator");
                
                if (Directory.Exists(localAppData))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(localAppData);
                        SetAttributesNormal(dir);
                        Directory.Delete(localAppData, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_OldFolder_Failed", ex);
                    }
                }

                // 4. Old CAP folder (fallback)
                string appDataCAP = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CAP");
                
                if (Directory.Exists(appDataCAP))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(appDataCAP);
                        SetAttributesNormal(dir);
                        Directory.Delete(appDataCAP, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_RoamingCAP_Failed", ex);
                    }
                }

                // 5. Old Cache folder (fallback)
                string appDataCache = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Cache");
                
                // isLegacyInstall is computed once, before step 2 deletes the local Cache folder
                // and its uninstaller. This roaming check therefore still sees the result of the
                // earlier test.
                if (isLegacyInstall && Directory.Exists(appDataCache))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(appDataCache);
                        SetAttributesNormal(dir);
                        Directory.Delete(appDataCache, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_RoamingLegacy_Failed", ex);
                    }
                }

                // 6. Very old Catch A Predator folder (fallback)
                string appDataCatchAPredator = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Catch A Predator");
                
                if (Directory.Exists(appDataCatchAPredator))
                {
                    try
                    {
                        DirectoryInfo dir = new DirectoryInfo(appDataCatchAPredator);
                        SetAttributesNormal(dir);
                        Directory.Delete(appDataCatchAPredator, true);
                    }
                    catch (Exception ex)
                    {
                        LogError("DeleteCAPFolder_OldRoaming_Failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the per-folder blocks, such as in
                // GetFolderPath or in the legacy uninstaller check.
                LogError("DeleteCAPFolder_Error", ex);
            }
        }

        /// <summary>
        /// Picks one uninstaller: the one in the primary Programs folder if it exists, otherwise
        /// the legacy one, otherwise the older one. When the primary uninstaller is missing and
        /// both others exist, the legacy one wins because it is checked first. The chosen
        /// uninstaller is started with the silent "/S" switch, and the cleanup script is then
        /// queued for the matching folder.
        /// </summary>
        private void LaunchNSISUninstaller()
        {
            try
            {
                string localPrograms = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs");

                // Check paths in priority order
                // 1. NSIS CAP folder
                string nsisFolder = Path.Combine(localPrograms, "CAP");
                string legacyFolder = Path.Combine(localPrograms, "Cache");
                string oldNsisFolder = Path.Combine(localPrograms, "Catch A Predator");

                string uninstallerPath = Path.Combine(nsisFolder, "Uninstall CAP.exe");
                string legacyUninstaller = Path.Combine(legacyFolder, "Uninstall Cache.exe");
                string oldUninstaller = Path.Combine(oldNsisFolder, "Uninstall Catch A Predator.exe");

                 string selectedFolder = nsisFolder;

                // Check NSIS first (priority)
                if (!File.Exists(uninstallerPath) && File.Exists(legacyUninstaller))
                {
                    selectedFolder = legacyFolder;
                    uninstallerPath = legacyUninstaller;
                }
                else if (!File.Exists(uninstallerPath) && File.Exists(oldUninstaller))
                {
                    selectedFolder = oldNsisFolder;
                    uninstallerPath = oldUninstaller;
                }

                if (File.Exists(uninstallerPath))
                {
                    // Informational messages use LogError too, with an Exception carrying the
                    // text, since console output is the only log.
                    LogError("LaunchNSISUninstaller", new Exception($"Launching NSIS uninstaller: {uninstallerPath}"));

                    // Launch NSIS uninstaller in silent mode
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = uninstallerPath,
                        Arguments = "/S",
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // Process.Start returns without waiting for the uninstaller, which keeps
                    // running alongside this process. The cleanup script below uses its own fixed
                    // wait, not the uninstaller's exit. With UseShellExecute on, WindowStyle
                    // Hidden hides the window, because CreateNoWindow only takes effect without
                    // the shell.
                    System.Diagnostics.Process.Start(psi);

                    LogError("LaunchNSISUninstaller_Started", new Exception("NSIS uninstaller launched successfully"));

                     // Create a background script to remove the folder after NSIS completes
                     // This prevents "Error opening file for writing" errors from NSIS
                     CreateFolderCleanupScript(selectedFolder);
                }
                else
                {
                    LogError("LaunchNSISUninstaller_NotFound", new Exception($"Uninstaller not found at: {uninstallerPath}"));
                }
            }
            catch (Exception ex)
            {
                LogError("LaunchNSISUninstaller_Failed", ex);
            }
        }

        /// <summary>
        /// Writes a batch file with a fixed name to the temp folder, so a second call overwrites
        /// the first, and runs it through a hidden cmd. The folder is removed only after 15 + 3 + 2
        /// = 20 seconds of waits. The path is placed in double quotes, so folders with spaces work.
        /// The last line is a batch idiom: "(goto)" leaves the script's batch context, so deleting
        /// its own running file does not end in an error.
        /// </summary>
        private void CreateFolderCleanupScript(string folderPath)
        {
            try
            {
                // Create a batch script that:
                // 1. Waits 15 seconds for NSIS uninstaller to fully close all file handles
                // 2. Restarts Explorer FIRST (user sees UI immediately)
                // 3. THEN removes any remaining folder contents (NSIS should have deleted it, this is backup)
                // 4. Removes itself
                
                string tempDir = Path.GetTempPath();
                string scriptPath = Path.Combine(tempDir, "CAP_FolderCleanup.bat");
                
                string batchContent = 
                    "@echo off\r\n" +
                    "REM Wait 15 seconds for NSIS uninstaller to complete\r\n" +
                    "timeout /t 15 /nobreak >nul\r\n" +
                    "\r\n" +
                    "REM NUCLEAR OPTION: Kill ALL Explorer.exe processes to release folder locks\r\n" +
                    "taskkill /F /IM explorer.exe >nul 2>&1\r\n" +
                    "\r\n" +
                    "REM Wait for Explorer processes to fully terminate\r\n" +
                    "timeout /t 3 /nobreak >nul\r\n" +
                    "\r\n" +
                    "REM Restart Explorer so user has their taskbar/desktop back\r\n" +
                    "start explorer.exe\r\n" +
                    "\r\n" +
                    "REM Wait a moment for Explorer to start (but not open windows yet)\r\n" +
                    "timeout /t 2 /nobreak >nul\r\n" +
                    "\r\n" +
                    "REM NOW delete the folder - Explorer is fresh with no locks on this folder\r\n" +
                    $"rd /s /q \"{folderPath}\"\r\n" +
                    "\r\n" +
                    "REM Self-delete this script\r\n" +
                    "(goto) 2>nul & del \"%~f0\"\r\n";
                
                // The script is written before anything is launched. If the write throws, the
                // catch logs it and nothing starts.
                File.WriteAllText(scriptPath, batchContent);
                
                LogError("CreateFolderCleanupScript", new Exception($"Created nuclear cleanup script (kills Explorer): {scriptPath}"));
                
                // Launch the script in background with SW_HIDE (completely invisible, no window)
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{scriptPath}\"",
                    CreateNoWindow = true,  // Hide window completely
                    UseShellExecute = false,  // Don't show shell window
                    WindowStyle = ProcessWindowStyle.Hidden  // SW_HIDE - completely invisible
                };
                
                // UseShellExecute false with CreateNoWindow true keeps the cmd console hidden.
                // "/c" makes cmd exit when the script ends, and this method does not wait for it.
                System.Diagnostics.Process.Start(psi);
                
                LogError("CreateFolderCleanupScript_Started", new Exception("Nuclear cleanup script started - will kill/restart Explorer"));
            }
            catch (Exception ex)
            {
                LogError("CreateFolderCleanupScript_Failed", ex);
            }
        }

        /// <summary>
        /// Walks depth-first: subfolders are handled before the files of the current folder. Each
        /// file is set to Normal, which clears ReadOnly, Hidden and System, so a recursive
        /// Directory.Delete does not fail on a read-only file. The folders' own attributes are not
        /// changed. An unreadable subfolder throws out of this method, and every caller shown
        /// catches that.
        /// </summary>
        public void SetAttributesNormal(DirectoryInfo dir)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                SetAttributesNormal(subDir);
            }
            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
            }
        }

        /// <summary>
        /// Runs Encrypt first, then on Windows looks through the value names of the Compatibility
        /// Assistant Store key. Those names are paths of programs that have been run. Any name
        /// containing one of the three setup names is treated as a file path and deleted if the
        /// file exists. Each failure is ignored, and the method returns true once it finishes.
        /// </summary>
        public bool DeleteInstallationFile()
        {
            Encrypt();

            // The registry is Windows-only, so other systems return right after Encrypt.
            if (!OperatingSystem.IsWindows())
                return true;

            RegistryKey rkCurrentUser = Registry.CurrentUser;

            using RegistryKey? rk = rkCurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store");
            if (rk != null)
            {
                foreach (string keyName in rk.GetValueNames())
                {
                    try
                    {
                        if (keyName.Contains("CAP-Setup") || keyName.Contains("Cache-Setup") || keyName.Contains("Catch A Predator-Setup"))
                        {
                            try
                            {
                                if (File.Exists(keyName))
                                {
                                    File.Delete(keyName);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the list of roots, loads the hash set, walks the roots by signature or by
        /// extension, and then replaces result.json and sets a success status. Hash-loading errors
        /// surface as InvalidOperationException, and other errors write a connectivity status and
        /// rethrow. scanType "quickScan" selects the extension walk, "customScan" searches
        /// fileFolderName alone, and anything else uses the signature walk over the roots.
        /// </summary>
        public async Task<List<string>> ScanFilesSpecificDrive(string fileFolderName, bool scanAllDrives, string guid, CancellationToken cancellationToken, string scanType, bool useDefaultHashes = false)
        {
            List<string> directories = new List<string>();
            _errorLogs.Clear();
            _scannedFiles.Clear();

            if (scanAllDrives)
            {
                // Drives are filtered by comparing the enum name with "Network", so removable,
                // optical and fixed drives all stay. Each drive's Name is a root such as "C:\".
                var drives = DriveInfo.GetDrives().Where(x => x.DriveType.ToString() != "Network").ToArray();
                foreach (var drive in drives)
                {
                    try
                    {
                        directories.Add(drive.Name);
                    }
                    catch (Exception ex)
                    {
                        _errorLogs.Add(ex.Message);
                        LogError("fullscan directory", ex);
                        Console.WriteLine("Access Denied");
                    }
                }
            }
            else
            {
                // Without scanAllDrives, the single given folder is the only root.
                directories.Add(fileFolderName);
            }

            // Cancellation is checked before the walk starts, by the walk at each folder, and once
            // more after it, so a cancelled scan returns an empty list and leaves result.json as
            // it was.
            if (cancellationToken.IsCancellationRequested)
                return new List<string>();

            try
            {
                // Load checksums - either from custom file or default database
                _checksumList.Clear();
                // GetChecksumData also sets _usingCustomHashes, which the file hashing reads
                // later, so hashes must be loaded before any folder is searched. Empty entries,
                // such as the blank lines Decrypt returns, are dropped before they reach the set.
                List<string> hashList = GetChecksumData(useDefaultHashes);
                foreach (var hash in hashList)
                {
                    if (!string.IsNullOrEmpty(hash))
                        _checksumList.Add(hash);
                }

                LogError("ScanFilesSpecificDrive", new Exception($"Loaded {_checksumList.Count} hashes. Using custom hashes: {_usingCustomHashes}"));

                // An empty hash set would make every scan report no matches, so the scan stops
                // here. The throw reaches the controller, which answers 400 with its message, and
                // scanstatus.json keeps the message written here.
                if (_checksumList.Count == 0)
                {
                    File.WriteAllText(Path.Combine(_filePathData, "scanstatus.json"), "No hashes loaded. Please verify hash file or default hash database.");
                    throw new InvalidOperationException("No hashes were loaded. Please check your hash file or default hash database.");
                }

                // In a custom scan, fileFolderName is searched directly and the directories list
                // is ignored. The service is scoped, so each request's result lists start empty
                // whether or not the path contains ":\".
                if (scanType == "customScan")
                {
                    if (fileFolderName.Contains(":\\"))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(fileFolderName);
                        await SearchDirectoryBySignature(directoryInfo, guid, cancellationToken);
                    }
                    else
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(fileFolderName);
                        _infectedFiles.Clear();
                        _objListResult.Clear();
                        if (cancellationToken.IsCancellationRequested)
                            return new List<string>();
                        await SearchDirectoryBySignature(dirInfo, guid, cancellationToken);
                    }
                }
                else
                {
                    _infectedFiles.Clear();
                    _objListResult.Clear();
                    if (cancellationToken.IsCancellationRequested)
                        return new List<string>();
                    
                    foreach (var directoryPath in directories)
                    {
                        // Errors are caught per root, so one unreadable drive is logged and the
                        // loop goes on to the next.
                        try
                        {
                            var dirInfo = new System.IO.DirectoryInfo(directoryPath);
                            string usersPath = @"C:\Users";
                            try
                            {
                                // The test only matches the exact text "C:\Users" with no trailing
                                // slash, so it applies when that folder is the given root in a
                                // full scan. Each top-level folder of the current user's profile
                                // is then searched by signature before the normal walk of the
                                // whole folder below.
                                if (directoryPath == usersPath && scanType == "fullScan")
                                {
                                    var userDirectoryList = new List<string>();
                                    string currentUser = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                                    var userDirectories = GetDirectories(currentUser);
                                    if (userDirectories != null)
                                        userDirectoryList.AddRange(userDirectories);
                                    foreach (var directory in userDirectoryList)
                                    {
                                        var directoryInfo = new DirectoryInfo(directory);
                                        await SearchDirectoryBySignature(directoryInfo, guid, cancellationToken);
                                    }
                                }
                                // "quickScan" filters by the media extension list, and every other
                                // type, "fullScan" included, uses the signature checks.
                                if (scanType == "quickScan")
                                {
                                    await SearchDirectoryByExtension(dirInfo, guid, cancellationToken);
                                }
                                else
                                {
                                    await SearchDirectoryBySignature(dirInfo, guid, cancellationToken);
                                }
                            }
                            catch (Exception ex)
                            {
                                _errorLogs.Add(ex.Message);
                                LogError("Scanning", ex);
                                Console.WriteLine("Access Denied");
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorLogs.Add(ex.Message);
                            LogError("Scanning", ex);
                            Console.WriteLine("Access Denied");
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Hash-loading errors already carry a user-facing message, so they go up unchanged
                // and scanstatus.json keeps whatever was written before, such as the "No hashes"
                // text.
                throw;
            }
            catch (Exception)
            {
                // Any other failure overwrites the status with a fixed connectivity message before
                // rethrowing.
                File.WriteAllText(Path.Combine(_filePathData, "scanstatus.json"), "Download of configurational data is failed. Please verify your internet connectivity...");
                throw;
            }

            if (cancellationToken.IsCancellationRequested)
                return new List<string>();

            // A scan that failed has rethrown above, so result.json and the success status are
            // written only for a scan that ran, and the last report stays otherwise.
            string jsonResult = JsonConvert.SerializeObject(_objListResult);
            // The old file is removed and a new one written with the current matches. A scan with
            // no matches writes "[]", and SendEmail then reports "No suspected files found".
            if (File.Exists(Path.Combine(_filePathData, "result.json")))
            {
                File.Delete(Path.Combine(_filePathData, "result.json"));
            }

            File.WriteAllText(Path.Combine(_filePathData, "result.json"), jsonResult);
            File.WriteAllText(Path.Combine(_filePathData, "scanstatus.json"), "Scan Successful..!");

            // Callers receive the service's own list object, not a copy.
            return _infectedFiles;
        }

        /// <summary>
        /// Checks for cancellation at every folder, so a cancel takes effect at the next folder
        /// boundary. The files of one folder are hashed on a thread-pool thread, and that work is
        /// awaited before recursing, so folders are processed one at a time and the result lists
        /// are never appended from two threads. An error reading a folder or listing its subfolders
        /// skips that folder's whole subtree.
        /// </summary>
        private async Task SearchDirectoryBySignature(DirectoryInfo dirInfo, string guid, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            try
            {
                FileInfo[] fileInfo = dirInfo.GetFiles("*.*");
                if (fileInfo.Any())
                {
                    // Task.Run with an async lambda returns the inner task, so this await also
                    // waits for every SendAsync and every hash inside AddFilesToListBySignature.
                    await Task.Run(() => AddFilesToListBySignature(dirInfo, guid));
                }
                DirectoryInfo[] subDirInfo = dirInfo.GetDirectories();
                foreach (var directory in subDirInfo)
                {
                    await SearchDirectoryBySignature(directory, guid, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _errorLogs.Add(ex.Message);
                LogError("SearchDirectoryBySignature", ex);
            }
        }

        /// <summary>
        /// Hashing starts only when the folder holds at least one file whose lowercased extension
        /// is in _mediaExtensions. For example, "clip.MP4" gives ".mp4" and qualifies. Subfolders
        /// are visited whether or not this folder qualified.
        /// </summary>
        private async Task SearchDirectoryByExtension(DirectoryInfo dirInfo, string guid, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            try
            {
                FileInfo[] fileInfo = dirInfo.GetFiles("*.*");
                if (fileInfo.Any(f => _mediaExtensions.Contains(f.Extension.ToLower())))
                {
                    await Task.Run(() => AddFilesToListByExtension(dirInfo, guid));
                }
                DirectoryInfo[] subDirInfo = dirInfo.GetDirectories();
                foreach (var directory in subDirInfo)
                {
                    await SearchDirectoryByExtension(directory, guid, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _errorLogs.Add(ex.Message);
                LogError("SearchDirectoryByExtension", ex);
            }
        }

        /// <summary>
        /// Skips any folder whose full path contains "OneDrive", compared case-sensitively. Every
        /// subfolder's path contains the same text, so the whole tree below it is skipped as well.
        /// FileSignatureDetector decides which files are checked. Each checked path is sent to
        /// clients, and the file is hashed in the format of the loaded list. An exception from any
        /// file, such as one that cannot be opened, ends this folder and the walk goes on to the
        /// next folder.
        /// </summary>
        private async Task AddFilesToListBySignature(DirectoryInfo directoryInfo, string guid)
        {
            try
            {
                if (!directoryInfo.FullName.Contains("OneDrive"))
                {
                    FileInfo[] listOfFilesInDirectory = directoryInfo.GetFiles("*.*");

                    foreach (FileInfo fileInfo in listOfFilesInDirectory)
                    {
                        if (FileSignatureDetector.ShouldCheckFileSignature(fileInfo))
                        {
                            if (FileSignatureDetector.IsSupportedMediaFile(fileInfo))
                            {
                                // The send is awaited for each file, so the scan proceeds at the
                                // pace of hub delivery.
                                await _messageHubContext.Clients.All.SendAsync("send", new { SessionId = guid, Message = fileInfo.FullName });

                                // Calculate the checksum based on hash source:
                                // - Custom hashes (user uploaded): Plain MD5 of file bytes
                                // - Default hashes: checksum from the cryptography helper library
                                string md5Hash;
                                // Custom lists hold plain hex MD5 values, while the default lists
                                // hold the helper library's checksum format. Hashing with the
                                // wrong method would match nothing.
                                if (_usingCustomHashes)
                                {
                                    // User's custom hashes need Plain MD5 without salt or base64
                                    md5Hash = CalculatePlainMD5Checksum(fileInfo);
                                }
                                else
                                {
                                    md5Hash = CryptographyHelper.CalculateChecksum(fileInfo);
                                }

                                if (_checksumList.Contains(md5Hash))
                                {
                                    _infectedFiles.Add(fileInfo.FullName);
                                    _objListResult.Add(new Result
                                    {
                                        FileName = fileInfo.Name,
                                        FilePath = fileInfo.FullName
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _errorLogs.Add(ex.Message);
                LogError("AddFilesToListBySignature", ex);
            }
        }

        /// <summary>
        /// Selects files by extension alone, with no signature check, using the same lowercased
        /// comparison as SearchDirectoryByExtension. A ".gif" file counts because it is in the
        /// list. The OneDrive skip, the progress message and the hash choice work as in
        /// AddFilesToListBySignature.
        /// </summary>
        private async Task AddFilesToListByExtension(DirectoryInfo directoryInfo, string guid)
        {
            try
            {
                if (!directoryInfo.FullName.Contains("OneDrive"))
                {
                    var mediaFiles = directoryInfo.GetFiles("*.*").Where(f => _mediaExtensions.Contains(f.Extension.ToLower()));

                    foreach (FileInfo fileInfo in mediaFiles)
                    {
                        await _messageHubContext.Clients.All.SendAsync("send", new { SessionId = guid, Message = fileInfo.FullName });

                        // Calculate the checksum based on hash source:
                        // - Custom hashes (user uploaded): Plain MD5 of file bytes
                        // - Default hashes: checksum from the cryptography helper library
                        string md5Hash;
                        if (_usingCustomHashes)
                        {
                            // User's custom hashes need Plain MD5 without salt or base64
                            md5Hash = CalculatePlainMD5Checksum(fileInfo);
                        }
                        else
                        {
                            md5Hash = CryptographyHelper.CalculateChecksum(fileInfo);
                        }

                        if (_checksumList.Contains(md5Hash))
                        {
                            _infectedFiles.Add(fileInfo.FullName);
                            _objListResult.Add(new Result
                            {
                                FileName = fileInfo.Name,
                                FilePath = fileInfo.FullName
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _errorLogs.Add(ex.Message);
                LogError("AddFilesToListByExtension", ex);
            }
        }

        /// <summary>
        /// Returns only the immediate subfolders of path, not the whole tree. Any failure gives
        /// null, which the full-scan caller checks before adding the folders.
        /// </summary>
        private string[]? GetDirectories(string path)
        {
            try
            {
                // Get all directories within the current directory
                return Directory.GetDirectories(path);
            }
            catch (UnauthorizedAccessException)
            {
                // Handle unauthorized access exception
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only an existing file whose lowercased extension is one of the five listed, for
        /// example "hashes.CSV" gives ".csv", and stores it in the static path. A null path fails
        /// File.Exists, clears the stored path and returns false. A missing file or a wrong
        /// extension returns false and keeps the previous path.
        /// </summary>
        public bool SaveFilePath(string filePath)
        {
            bool isSaved = false;

            if (File.Exists(filePath))
            {
                string fileExtension = Path.GetExtension(filePath).ToLower();
                string[] allowedExtensions = { ".txt", ".csv", ".db", ".sqlite", ".sqlite3" };
                
                if (allowedExtensions.Contains(fileExtension))
                {
                    _externalFilePath = filePath;
                    isSaved = true;
                }
            }
            else if(filePath == null)
            {
                _externalFilePath = string.Empty;
            }
            return isSaved;
        }

        /// <summary>
        /// Returns the stored custom hash path, or an empty string when none is chosen.
        /// </summary>
        public string GetFileDetail()
        {
            return _externalFilePath;
        }

        /// <summary>
        /// The existence of userpermissions.txt is the only signal that the disclaimer was
        /// accepted, whatever the file contains.
        /// </summary>
        public bool CheckUserDisclaimer()
        {
            string userpermissions = Path.Combine(_filePathData, "userpermissions.txt");
            if (File.Exists(userpermissions))
            {
                string userdisclaimer = File.ReadAllText(userpermissions);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes "Yes" only when the file is missing, so an existing file is left untouched. The
        /// method returns true either way, while a write error propagates to the caller.
        /// </summary>
        public bool SaveUserDisclaimer()
        {
            string userpermissions = Path.Combine(_filePathData, "userpermissions.txt");
            if (!File.Exists(userpermissions))
            {
                File.WriteAllText(userpermissions, "Yes");
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Works on the .txt files under the same folder GetChecksumData decrypts from. If the
        /// first file found does not have "predator" in its path, a new key is generated. Each file
        /// is then replaced by a "predator&lt;guid&gt;.txt" file holding the helper library's data,
        /// AES-CBC encrypted and shuffled. Returns false only when an exception is caught.
        /// </summary>
        internal bool Encrypt()
        {
            string rootFolder = Path.Combine(_filePathData, "resources", "api", "bin", "dist", "win");
            
            try
            {
                if (Directory.Exists(rootFolder))
                {
                    String[] filePaths = Directory.GetFiles(rootFolder, "*.txt", SearchOption.AllDirectories);
                    // An empty folder makes FirstOrDefault return null, and "null == false" is
                    // false, so nothing is done. Only the first path is tested, and GetFiles does
                    // not promise any order. The file paths are captured before any new file is
                    // written, so files created in this loop are not processed again.
                    if (filePaths.FirstOrDefault()?.Contains("predator") == false)
                    {
                        // One key is shared by every file written in this run and kept in the
                        // static field, so Decrypt in the same process can read those files.
                        _aesEncryptionKey = GenerateKey(AESKeySize);
                        foreach (String filePath in filePaths)
                        {
                            using (var cryptoProvider = Aes.Create())
                            {
                                cryptoProvider.KeySize = AESKeySize;
                                cryptoProvider.BlockSize = 128;
                                cryptoProvider.Mode = CipherMode.CBC;
                                cryptoProvider.Padding = PaddingMode.PKCS7;

                                // The key text is base64 of "ivBase64,keyBase64", and base64 never
                                // contains a comma, so splitting at it always yields the two
                                // parts. Part 0 becomes the 16-byte IV and part 1 the 32-byte key.
                                cryptoProvider.IV = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(_aesEncryptionKey)).Split(',')[0]);
                                cryptoProvider.Key = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(_aesEncryptionKey)).Split(',')[1]);

                                // Every iteration encrypts the same helper data, not the contents
                                // of filePath. Each original .txt is replaced by one encrypted copy
                                // of that data.
                                byte[] data = CryptographyHelper.GetDataFile();

                                using (MemoryStream memoryStream = new MemoryStream(data))
                                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(), CryptoStreamMode.Read))
                                {
                                    using (MemoryStream byteStream = new MemoryStream())
                                    {
                                        int byteVal;
                                        // Reading the CryptoStream to its end includes the final
                                        // padded block. PKCS7 always pads to the next multiple of
                                        // 16, so 100 bytes of data become 112 and 96 bytes also
                                        // become 112.
                                        while ((byteVal = cryptoStream.ReadByte()) != -1)
                                        {
                                            byteStream.WriteByte((byte)byteVal);
                                        }

                                        byte[] encryptedBytes = byteStream.ToArray();
                                        // Decrypt calls DeShuffle with the same seed, and the two
                                        // must match for the data to decrypt.
                                        byte[] shuffledBytes = ShuffleFileContent.Shuffle(encryptedBytes, 1234567890);
                                        File.WriteAllBytes(Path.Combine(rootFolder, "predator" + Guid.NewGuid().ToString() + ".txt"), shuffledBytes);
                                    }
                                }
                                // The original is deleted only after its replacement has been
                                // written, so a failure partway leaves the original in place.
                                File.Delete(filePath);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError("EncryptData", ex);
                return false;
            }
        }

        /// <summary>
        /// Generates a random IV and key, base64-encodes each, joins them with a comma and
        /// base64-encodes the UTF-8 text. For a 256-bit key, the 24-character IV text, the comma
        /// and the 44-character key text make 69 bytes, which become a 92-character string.
        /// </summary>
        internal string GenerateKey(int iKeySize)
        {
            using (var cryptoProvider = Aes.Create())
            {
                cryptoProvider.KeySize = iKeySize;
                cryptoProvider.BlockSize = 128;
                cryptoProvider.Mode = CipherMode.CBC;
                cryptoProvider.Padding = PaddingMode.PKCS7;
                cryptoProvider.GenerateIV();
                var objIvText = Convert.ToBase64String(cryptoProvider.IV);
                cryptoProvider.GenerateKey();
                var objKeyText = Convert.ToBase64String(cryptoProvider.Key);
                var objCompleteKey = objIvText + "," + objKeyText;
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(objCompleteKey));
            }
        }

        /// <summary>
        /// Reads the whole file, undoes the shuffle with the seed Encrypt used, decrypts with the
        /// key stored by Encrypt, and splits the text into lines. Any exception is swallowed and
        /// null is returned, which GetChecksumData skips. A file longer than Int32.MaxValue bytes
        /// makes Convert.ToInt32 throw and also yields null.
        /// </summary>
        internal string[]? Decrypt(string inputFilePath)
        {
            string[]? decryptedTextData = null;

            try
            {
                using (FileStream sourceStream = new FileStream(inputFilePath, FileMode.Open))
                {
                    int fileLength = Convert.ToInt32(sourceStream.Length);
                    var encryptedData = new byte[fileLength];
                    sourceStream.Read(encryptedData, 0, fileLength);

                    byte[] deShuffledData = ShuffleFileContent.DeShuffle(encryptedData, 1234567890);

                    using (var cryptoProvider = Aes.Create())
                    {
                        cryptoProvider.KeySize = AESKeySize;
                        cryptoProvider.BlockSize = 128;
                        cryptoProvider.Mode = CipherMode.CBC;
                        cryptoProvider.Padding = PaddingMode.PKCS7;

                        cryptoProvider.IV = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(_aesEncryptionKey)).Split(',')[0]);
                        cryptoProvider.Key = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(_aesEncryptionKey)).Split(',')[1]);

                        using (MemoryStream memoryStream = new MemoryStream(deShuffledData))
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            MemoryStream byteStream = new MemoryStream();
                            int byteVal;
                            while ((byteVal = cryptoStream.ReadByte()) != -1)
                            {
                                byteStream.WriteByte((byte)byteVal);
                            }

                            // ASCII decoding turns any byte above 127 into '?'. Splitting on
                            // Environment.NewLine keeps empty entries, and ScanFilesSpecificDrive
                            // drops those later. On Windows the separator is "\r\n", so lines
                            // separated only by "\n" stay joined.
                            decryptedTextData = Encoding.ASCII.GetString(byteStream.ToArray()).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                        }
                    }
                    sourceStream.Close();
                }
            }
            catch (Exception)
            {
            }

            return decryptedTextData;
        }

        /// <summary>
        /// Gets checksum data from either uploaded custom file or default system database
        /// </summary>
        /// <param name="useDefaultHashes">If true, load from default system database ; if false, use uploaded custom file</param>
        internal List<string> GetChecksumData(bool useDefaultHashes = false)
        {
            // Sources are tried in a fixed order: the default DLL when useDefaultHashes is set,
            // otherwise the custom file if a path is stored, otherwise the encrypted .txt folder.
            // With none of these, an empty list is returned, and the scan then stops on its
            // no-hashes check. Each branch that loads data sets _usingCustomHashes to match the
            // checksum format its hashes use.
            string rootFolder = Path.Combine(_filePathData, "resources", "api", "bin", "dist", "win");
            List<string> checksumHashDataList = new List<string>();

            try
            {
                if (useDefaultHashes)
                {
                    // Default mode
                    _usingCustomHashes = false; 
                    
                    // User wants to use default system hashes
                    
                    try
                    {
                        // LoadFromDefaultDll signals a missing database with FileNotFoundException
                        // and a bad one with InvalidDataException. Both become
                        // InvalidOperationException with a message for the user, which
                        // ScanFilesSpecificDrive passes up unchanged.
                        checksumHashDataList.AddRange(LoadFromDefaultDll());
                        
                        if (checksumHashDataList.Count == 0)
                        {
                            LogError("GetChecksumData", new Exception("Default hash DLL loaded but contains no hashes"));
                        }
                    }
                    catch (FileNotFoundException ex)
                    {
                        string msg = "Default hash database not available. Please use 'Custom Hashes' and upload a hash file, or ensure the application is properly installed.";
                        LogError("GetChecksumData", ex);
                        // Throw exception so frontend knows the real problem instead of silently falling back
                        throw new InvalidOperationException(msg, ex);
                    }
                    catch (InvalidDataException ex)
                    {
                        string msg = "Default hash database is corrupted. Please use 'Custom Hashes' and upload a hash file.";
                        LogError("GetChecksumData", ex);
                        throw new InvalidOperationException(msg, ex);
                    }
                }
                else if (_externalFilePath != string.Empty)
                {
                    // Custom mode - files are hashed with CalculatePlainMD5Checksum
                    _usingCustomHashes = true;
                    // Load from external file (TXT, CSV, or SQLite)
                    string fileExtension = Path.GetExtension(_externalFilePath).ToLower();
                    
                    // _externalFilePath is set only by SaveFilePath, which admits these same five
                    // extensions. An unmatched extension would add nothing.
                    switch (fileExtension)
                    {
                        case ".txt":
                            checksumHashDataList.AddRange(LoadFromTextFile(_externalFilePath));
                            break;
                        case ".csv":
                            checksumHashDataList.AddRange(LoadFromCsvFile(_externalFilePath));
                            break;
                        case ".db":
                        case ".sqlite":
                        case ".sqlite3":
                            checksumHashDataList.AddRange(LoadFromSqliteFile(_externalFilePath));
                            break;
                    }
                }
                else if (Directory.Exists(rootFolder))
                {
                    // Load from encrypted default files
                    _usingCustomHashes = false;

                    // Every .txt file is decrypted on its own, so one unreadable file returns null
                    // and is skipped while the others still load.
                    String[] filePaths = Directory.GetFiles(rootFolder, "*.txt", SearchOption.AllDirectories);
                    foreach (String filePath in filePaths)
                    {
                        var checksums = Decrypt(filePath);
                        if (checksums != null)
                        {
                            checksumHashDataList.AddRange(checksums);
                        }
                    }
                }

                LogError("GetChecksumData", new Exception($"Loaded {checksumHashDataList.Count} hashes. Custom mode: {_usingCustomHashes}"));
                return checksumHashDataList;
            }
            catch (InvalidOperationException)
            {
                // Re-throw our custom exceptions with meaningful messages
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable custom file or a bad SQLite file, is
                // wrapped so callers only ever see InvalidOperationException.
                LogError("GetChecksumData", ex);
                throw new InvalidOperationException("Failed to load hash database. Please check application logs.", ex);
            }
        }

        /// <summary>
        /// Loads hashes from the embedded default DLL (encrypted hash database)
        /// </summary>
        private List<string> LoadFromDefaultDll()
        {
            // Looks for the encrypted database at four candidate paths under
            // AppContext.BaseDirectory, in fixed order, and the first existing file wins. It
            // decrypts the file with the key held by the helper library, decodes it as UTF-8,
            // splits it into lines, trims them and drops blanks. It throws FileNotFoundException
            // when no candidate exists and InvalidDataException when decryption fails or returns
            // nothing.
            var hashes = new List<string>();

            try
            {
                // AppContext.BaseDirectory points to the location of the running executable,
                // regardless of how or where the process was started.
                string baseDir = AppContext.BaseDirectory;

                // Null means no candidate has been found yet. Each later check runs only while the
                // value is still null, which gives the priority order.
                string dllPath = null!;

                // PRIORITY 1: Check refs/ subdirectory
                string refsDllPath = Path.Combine(baseDir, "refs", "System.Web.Mvc.dll");
                if (File.Exists(refsDllPath))
                {
                    dllPath = refsDllPath;
                }

                // PRIORITY 2: Check refs/ CAPDefaultHashes
                if (dllPath == null)
                {
                    string refsCapDllPath = Path.Combine(baseDir, "refs", "CAPDefaultHashes.dll");
                    if (File.Exists(refsCapDllPath))
                    {
                        dllPath = refsCapDllPath;
                    }
                }

                // PRIORITY 3: Check root (legacy)
                if (dllPath == null)
                {
                    string rootDllPath = Path.Combine(baseDir, "System.Web.Mvc.dll");
                    if (File.Exists(rootDllPath))
                    {
                        dllPath = rootDllPath;
                    }
                }

                // PRIORITY 4: Check root CAPDefaultHashes (legacy)
                if (dllPath == null)
                {
                    string rootCapDllPath = Path.Combine(baseDir, "CAPDefaultHashes.dll");
                    if (File.Exists(rootCapDllPath))
                    {
                        dllPath = rootCapDllPath;
                    }
                }

                if (dllPath == null || !File.Exists(dllPath))
                {
                    string errorMsg = $"Default hash database not found. Checked: System.Web.Mvc.dll and CAPDefaultHashes.dll in both refs/ and root folders. " +
                                     $"For local development, place System.Web.Mvc.dll at the api folder, or use 'Custom Hashes' with an uploaded hash file.";
                    LogError("LoadFromDefaultDll", new FileNotFoundException(errorMsg));
                    throw new FileNotFoundException(errorMsg);
                }

                // Read the Hashes DLL Properly
                byte[]? decryptedData = null;
                
                // Decryption errors, such as the padding error a wrong key produces, become
                // InvalidDataException. GetChecksumData then reports a corrupted database rather
                // than a missing one.
                try
                {
                    // Decrypt the embedded hash database
                    using (var cryptoProvider = new AesManaged())
                    {
                        cryptoProvider.KeySize = AESKeySize;
                        cryptoProvider.BlockSize = 128;
                        cryptoProvider.Mode = CipherMode.CBC;
                        cryptoProvider.Padding = PaddingMode.PKCS7;

                        // Use the key from CryptographyHelper (base64 of "iv,key")
                        string encodedKey = CryptographyHelper.iCompleteEncodedKey;
                        // The key has the same "iv,key" layout that GenerateKey produces.
                        string decodedKey = Encoding.UTF8.GetString(Convert.FromBase64String(encodedKey));
                        string[] keyParts = decodedKey.Split(',');

                        cryptoProvider.IV = Convert.FromBase64String(keyParts[0]);
                        cryptoProvider.Key = Convert.FromBase64String(keyParts[1]);

                        using (FileStream sourceStream = new FileStream(dllPath, FileMode.Open))
                        using (CryptoStream cryptoStream = new CryptoStream(sourceStream, cryptoProvider.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (MemoryStream byteStream = new MemoryStream())
                            {
                                int byteVal;
                                while ((byteVal = cryptoStream.ReadByte()) != -1)
                                {
                                    byteStream.WriteByte((byte)byteVal);
                                }
                                decryptedData = byteStream.ToArray();
                            }
                        }
                    }
                }
                catch (Exception decryptEx)
                {
                    string errorMsg = $"Default hash database exists but could not be decrypted. The file may be corrupted. Error: {decryptEx.Message}";
                    LogError("LoadFromDefaultDll", new InvalidDataException(errorMsg, decryptEx));
                    throw new InvalidDataException(errorMsg, decryptEx);
                }

                // Check if decryption produced data
                if (decryptedData == null || decryptedData.Length == 0)
                {
                    string errorMsg = "Default hash database exists but decryption returned empty data. The file may be corrupted.";
                    LogError("LoadFromDefaultDll", new InvalidDataException(errorMsg));
                    throw new InvalidDataException(errorMsg);
                }

                string decryptedText = Encoding.UTF8.GetString(decryptedData);
                // Trimming each line removes stray spaces and carriage returns, so "abc \r" is
                // stored as "abc", and whitespace-only lines are dropped.
                string[] lines = decryptedText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                
                // Process hashes - trim whitespace
                foreach (var line in lines)
                {
                    if (!string.IsNullOrEmpty(line.Trim()))
                    {
                       hashes.Add(line.Trim());
                    }
                }

                return hashes;
            }
            catch (Exception ex)
            {
                LogError("LoadFromDefaultDll", ex);
                // Every failure is logged here once more and then rethrown with its original type,
                // which GetChecksumData relies on to choose its message.
                throw;
            }
        }
        
        /// <summary>
        /// Calculates the Plain MD5 checksum of a file's raw bytes as lowercase hex
        /// </summary>
        private string CalculatePlainMD5Checksum(FileInfo fileInfo)
        {
            // Streams the file through MD5, so the whole file is never held in memory. Each of the
            // 16 hash bytes becomes two lowercase hex digits, giving 32 characters. An empty file,
            // for example, gives d41d8cd98f00b204e9800998ecf8427e.
            using (var stream = File.OpenRead(fileInfo.FullName))
            {
                using (HashAlgorithm hasher = MD5.Create())
                {
                    byte[] hash = hasher.ComputeHash(stream);
                    StringBuilder checksum = new StringBuilder();
                    foreach (byte c in hash)
                    {
                        checksum.Append(c.ToString("x2"));
                    }
                    return checksum.ToString();
                }
            }
        }

        /// <summary>
        /// Loads hashes from a TXT file (one hash per line or MD5 format: hash  *filename)
        /// </summary>
        private List<string> LoadFromTextFile(string filePath)
        {
            // Opens the file with FileShare.Read, so other readers can still open it, and splits
            // on CR and LF with empty lines removed. Each line has all whitespace removed and is
            // lowercased, and then every non-hex character is dropped. For "D41D...427E
            // *empty.txt", 32 hash digits plus the 'e' of "empty" give 33 characters, so the third
            // branch keeps the first 32, which is exactly the hash.
            var hashes = new List<string>();
            
            // Read file with shared read access to avoid locking issues
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Read all bytes and convert to text
                var memoryStream = new MemoryStream();
                fileStream.CopyTo(memoryStream);
                
                // Convert to UTF8 text
                string textContent = Encoding.UTF8.GetString(memoryStream.ToArray());
                
                // Split by lines
                string[] lines = textContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int validHashCount = 0;
                int invalidHashCount = 0;

                foreach (var line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Aggressively normalize: remove ALL whitespace
                        string normalizedLine = Regex.Replace(line.Trim(), @"\s+", "").ToLower();

                        // Remove any non-hex characters
                        string cleanedHash = Regex.Replace(normalizedLine, @"[^0-9a-f]", "");

                        // Always accept MD5 hashes
                        if (cleanedHash.Length == 32)
                        {
                            hashes.Add(cleanedHash);
                            validHashCount++;
                        }
                        else if (normalizedLine.Length == 32 && Regex.IsMatch(normalizedLine, @"^[0-9a-f]{32}$"))
                        {
                            hashes.Add(normalizedLine);
                            validHashCount++;
                        }
                        else if (cleanedHash.Length > 32 && !Regex.IsMatch(line.Trim(), @"^[0-9a-fA-F]+$"))
                        {
                            // A hash followed by other text is cut to its first 32 characters. A
                            // longer value of hex digits alone is a SHA-1 or SHA-256 hash, which
                            // no MD5 checksum matches, so it is not loaded.
                            hashes.Add(cleanedHash.Substring(0, 32));
                            validHashCount++;
                        }
                        else
                        {
                            invalidHashCount++;
                            // Only the first five invalid lines are logged one by one, each cut to
                            // 50 characters. The totals are logged once at the end.
                            if (invalidHashCount <= 5)
                            {
                                LogError("LoadFromTextFile", new Exception($"Invalid hash format (length: {cleanedHash.Length}): {line.Trim().Substring(0, Math.Min(50, line.Trim().Length))}"));
                            }
                        }
                    }
                }
                
                if (invalidHashCount > 0)
                {
                    LogError("LoadFromTextFile", new Exception($"Loaded {validHashCount} valid hashes, {invalidHashCount} invalid entries skipped"));
                }
            }
            
            return hashes;
        }

        /// <summary>
        /// Loads hashes from a CSV file
        /// </summary>
        private List<string> LoadFromCsvFile(string filePath)
        {
            // For a row such as "photo.jpg,D41D...427E", the second field is 32 hex digits, so it
            // alone is kept and then lowercased. A header row such as "filename,md5" has no such
            // field. It keeps only a few hex letters, falls short of 32 and is skipped.
            // StreamReader detects a byte-order mark, and reads UTF-8 otherwise.
            var hashes = new List<string>();
            // Each line is read with no CSV parsing. A row with a field of 32 hex digits, such as
            // "name,hash", is reduced to that field, so letters a–f in the name stay out of the
            // hash. Other rows are reduced to their hex characters as a whole.
            using (var reader = new StreamReader(filePath))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Split(',').Select(f => f.Trim().Trim('"')).FirstOrDefault(f => Regex.IsMatch(f, @"^[0-9a-fA-F]{32}$")) ?? line;
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Aggressively normalize: remove ALL whitespace
                        string normalizedLine = Regex.Replace(line.Trim(), @"\s+", "").ToLower();

                        // Remove any non-hex characters
                        string cleanedHash = Regex.Replace(normalizedLine, @"[^0-9a-f]", "");

                        // Always accept MD5 hashes
                        if (cleanedHash.Length == 32)
                        {
                            hashes.Add(cleanedHash);
                        }
                        else if (normalizedLine.Length == 32 && Regex.IsMatch(normalizedLine, @"^[0-9a-f]{32}$"))
                        {
                            hashes.Add(normalizedLine);
                        }
                        else if (cleanedHash.Length > 32 && !Regex.IsMatch(line.Trim(), @"^[0-9a-fA-F]+$"))
                        {
                            // A hash followed by other text is cut to its first 32 characters. A
                            // longer value of hex digits alone is a SHA-1 or SHA-256 hash, which
                            // no MD5 checksum matches, so it is not loaded.
                            hashes.Add(cleanedHash.Substring(0, 32));
                        }
                        else if (hashes.Count < 5)
                        {
                            // Unlike the text loader, this limit counts valid hashes. Invalid rows
                            // are logged only until five hashes have loaded, and later invalid
                            // rows are skipped silently.
                            LogError("LoadFromCsvFile", new Exception($"Invalid hash format (length: {cleanedHash.Length}): {line.Trim().Substring(0, Math.Min(50, line.Trim().Length))}"));
                        }
                    }
                }
            }
            return hashes;
        }

        /// <summary>
        /// Loads hashes from an SQLite database file
        /// </summary>
        private List<string> LoadFromSqliteFile(string filePath)
        {
            // Opens the file read-only and tries four table and column queries in order. The first
            // query that yields at least one hash ends the search. A query that fails, for example
            // on a missing table or column, moves on to the next one. Values are cleaned the same
            // way as text lines.
            var hashes = new List<string>();
            
            string connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();
            
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                
                // Try common table and column names for hash databases
                string[] possibleQueries = new[]
                {
                    "SELECT hash FROM hashes",
                    "SELECT checksum FROM checksums",
                    "SELECT md5 FROM files",
                    "SELECT sha256 FROM files"
                };
                
                foreach (var query in possibleQueries)
                {
                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = query;
                            
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Handle text hashes (MD5, SHA1, SHA256) - GetString returns string
                                    string hashString = reader.GetString(0);
                                    // GetString throws on a NULL or non-text value. The catch
                                    // below then moves on to the next query, and the rows already
                                    // added from this query stay in the list.
                                    if (!string.IsNullOrWhiteSpace(hashString))
                                    {
                                        // Aggressively normalize: remove ALL whitespace
                                        string normalizedHash = Regex.Replace(hashString.Trim(), @"\s+", "").ToLower();

                                        // Remove any non-hex characters
                                        string cleanedHash = Regex.Replace(normalizedHash, @"[^0-9a-f]", "");

                                        // Always accept MD5 hashes
                                        if (cleanedHash.Length == 32)
                                        {
                                            hashes.Add(cleanedHash);
                                        }
                                        else if (normalizedHash.Length == 32 && Regex.IsMatch(normalizedHash, @"^[0-9a-f]{32}$"))
                                        {
                                            hashes.Add(normalizedHash);
                                        }
                                        else if (cleanedHash.Length > 32 && !Regex.IsMatch(hashString.Trim(), @"^[0-9a-fA-F]+$"))
                                        {
                                            // A hash followed by other text is cut to its first 32
                                            // characters. A longer value of hex digits alone is a
                                            // SHA-1 or SHA-256 hash, which no MD5 checksum matches,
                                            // so it is not loaded.
                                            hashes.Add(cleanedHash.Substring(0, 32));
                                        }
                                        else if (hashes.Count < 5)
                                        {
                                            LogError("LoadFromSqliteFile", new Exception($"Invalid hash format (length: {cleanedHash.Length}): {hashString.Trim().Substring(0, Math.Min(50, hashString.Trim().Length))}"));
                                        }
                                    }
                                }
                            }
                        }
                        
                        // The loop stops only once the list is non-empty, so a table that exists
                        // but has no usable rows still lets the later queries run.
                        if (hashes.Count > 0)
                            break; // Success, stop trying other queries
                    }
                    catch
                    {
                        // Try next query
                        continue;
                    }
                }
            }
            
            return hashes;
        }

        /// <summary>
        /// Gets the count of hash files available (for UI display)
        /// </summary>
        internal int GetChecksumFileCount()
        {
            // Returns 1 when the custom file exists, otherwise the number of .txt files in the
            // default folder. If a custom path is stored but the file has since been removed,
            // targetPath is that file path, Directory.Exists fails and the count is 0. The default
            // DLL is not counted.
            List<string>? filePaths = null;
            int fileCount = 0;
            
            string targetPath = _externalFilePath != string.Empty 
                ? _externalFilePath 
                : Path.Combine(_filePathData, "resources", "api", "bin", "dist", "win");
            
            if (File.Exists(_externalFilePath))
            {
                // Custom file mode - always count as 1 file
                fileCount = 1;
            }
            else if (Directory.Exists(targetPath))
            {
                // Default hash mode - count the encrypted hash files
                filePaths = Directory.GetFiles(targetPath, "*.txt", SearchOption.AllDirectories).ToList();
                fileCount = filePaths.Count();
            }

            return fileCount;
        }

        /// <summary>
        /// Loads scandetails.json and result.json where present, with empty defaults otherwise, and
        /// writes them as a one-column CSV to the temp folder. It then fills an HTML template,
        /// sends everything as a raw MIME message through SES, and deletes the temp file. Returns
        /// true once the send succeeds, and false after logging any exception.
        /// </summary>
        public async Task<bool> SendEmail(string emailId)
        {
            try
            {
                ScanDetails scanDetails = new ScanDetails();
                List<Result> reports = new List<Result>();

                if (File.Exists(Path.Combine(_filePathData, "scandetails.json")))
                {
                    scanDetails = JsonConvert.DeserializeObject<ScanDetails>(File.ReadAllText(Path.Combine(_filePathData, "scandetails.json"))) ?? new ScanDetails();
                }

                if (File.Exists(Path.Combine(_filePathData, "result.json")))
                {
                    reports = JsonConvert.DeserializeObject<List<Result>>(File.ReadAllText(Path.Combine(_filePathData, "result.json"))) ?? new List<Result>();
                }

                if (scanDetails != null)
                {
                    // The timestamp uses dashes and a 24-hour clock, so the file name avoids '/'
                    // and ':', which Windows file names cannot contain.
                    string currentDateTimeString = DateTime.Now.ToString("MM-dd-yyyy_HH-mm-ss") + "-CAP.csv";
                    string tempFolderPath = Path.GetTempPath();
                    
                    // Build CSV content in memory
                    using (var memoryStream = new MemoryStream())
                    using (var streamWriter = new StreamWriter(memoryStream))
                    using (var csvWriter = new CsvWriter(streamWriter, CultureInfo.InvariantCulture, leaveOpen: false))
                    {
                        // Each WriteField followed by NextRecord makes a one-field row. CsvHelper
                        // quotes a field that contains a comma or a quote, such as an OS
                        // description with a comma in it.
                        csvWriter.WriteField($"Name of Tool:CATCH-A-PREDATOR");
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Version of Tool:V-2");
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Database Version:V-3");
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Date and Time of Scan:" + scanDetails.ScanDate);
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Internal IP Address:" + scanDetails.IpAddress);
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"External IP Address:" + scanDetails.ExternalIPAddress);
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"MAC Address:" + scanDetails.MacAddress);
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Operating System:" + scanDetails.OperatingSystem);
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"GEO Location Info");
                        csvWriter.NextRecord();
                        // The 0 checks match the 0 fallback used when no location is known. A real
                        // coordinate is formatted with the current culture.
                        csvWriter.WriteField($"Latitude:" + (scanDetails.GeoLat == 0 ? "Not Available" : scanDetails.GeoLat.ToString()));
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"Longitude:" + (scanDetails.GeoLon == 0 ? "Not Available" : scanDetails.GeoLon.ToString()));
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"For Additional Info:");
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"1. National Center for Missing and Exploited Children (NCMEC): https://www.missingkids.org/gethelpnow/cybertipline");
                        csvWriter.NextRecord();
                        csvWriter.WriteField($"2. International Association of Internet Hotlines (INHOPE): http://88.208.218.79/gns/report-here.aspx");
                        csvWriter.NextRecord();
                        // With no matches, or with result.json missing, a single row saying no
                        // suspected files were found replaces the table.
                        if (reports?.Count > 0)
                        {
                            csvWriter.WriteField("File Name");
                            csvWriter.WriteField("File Location");
                            csvWriter.NextRecord();
                            foreach (var report in reports)
                            {
                                csvWriter.WriteField(report.FileName);
                                csvWriter.WriteField(report.FilePath);
                                csvWriter.NextRecord();
                            }
                        }
                        else
                        {
                            csvWriter.WriteField("No suspected files found");
                            csvWriter.NextRecord();
                        }
                        
                        // The flush pushes the StreamWriter's buffered text into memoryStream
                        // before ToArray reads it.
                        streamWriter.Flush();
                        string csvContent = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                        
                        // Save attachment to temp folder for AWS SDK
                        if (File.Exists(Path.Combine(tempFolderPath, currentDateTimeString)))
                        {
                            File.Delete(Path.Combine(tempFolderPath, currentDateTimeString));
                        }
                        // The CSV is written to disk because BuildMimeMessage reads the attachment
                        // from a path. If the send throws, the delete after it does not run.
                        File.WriteAllText(Path.Combine(tempFolderPath, currentDateTimeString), csvContent);
                    }

                    // Read email template - try multiple locations (dev and production paths)
                    string emailTemplate = string.Empty;
                    // The template is looked for in WebRootPath first, then under the production
                    // wwwroot. When neither file exists, the HTML body is left empty.
                    string emailTemplatePath = Path.Combine(_webHostEnvironment.WebRootPath, "EmailTemplate.html");
                    if (!File.Exists(emailTemplatePath))
                    {
                        string productionPath = Path.Combine(_filePathData, "resources", "api", "bin", "dist", "win", "wwwroot");
                        emailTemplatePath = Path.Combine(productionPath, "EmailTemplate.html");
                    }
                    if (File.Exists(emailTemplatePath))
                    {
                        emailTemplate = File.ReadAllText(emailTemplatePath);
                    }
                    
                    // Create SES client with AWS Access Key
                    var sesConfig = new AmazonSimpleEmailServiceConfig
                    {
                        RegionEndpoint = RegionEndpoint.GetBySystemName(_emailSettings.AwsRegion)
                    };

                    // The region name from settings, for example "us-east-1", is resolved with
                    // GetBySystemName. The client is disposed once this block ends.
                    using (var sesClient = new AmazonSimpleEmailServiceClient(
                        _emailSettings.AwsAccessKeyId,
                        _emailSettings.AwsSecretAccessKey,
                        sesConfig))
                    {
                        // Get logo path (try dev path first, then production path)
                        string logoPath = Path.Combine(_webHostEnvironment.WebRootPath, "catch-a-predator-logo.png");
                        if (!File.Exists(logoPath))
                        {
                            string productionPath = Path.Combine(_filePathData, "resources", "api", "bin", "dist", "win", "wwwroot");
                            logoPath = Path.Combine(productionPath, "catch-a-predator-logo.png");
                        }

                        // Build MIME message with inline logo and CSV attachment
                        string rawMessage = BuildMimeMessage(emailId, emailTemplate, Path.Combine(tempFolderPath, currentDateTimeString), logoPath);

                        var sendRequest = new SendRawEmailRequest
                        {
                            RawMessage = new RawMessage
                            {
                                Data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(rawMessage))
                            }
                        };

                        // The temp file is deleted only after SES accepts the message, and the
                        // returned MessageId is logged.
                        var response = await sesClient.SendRawEmailAsync(sendRequest);
                        
                        // Cleanup temp file
                        File.Delete(Path.Combine(tempFolderPath, currentDateTimeString));
                        
                        LogError("SendEmail", new Exception($"Email sent successfully. MessageId: {response.MessageId}"));
                        return true;
                    }
                }
                 LogError("SendEmail", new Exception($"Scan details not found"));
                return false;
            }
            catch (Exception ex)
            {
                LogError("SendEmail", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a multipart/mixed message. It holds a multipart/related part with the HTML body
        /// and, when the file exists, the logo inline under Content-ID &lt;logo&gt;, followed by
        /// the CSV attachment when that file exists. Each boundary contains a new GUID in "N" form,
        /// 32 hex digits, so the body cannot contain it by chance. AppendLine uses
        /// Environment.NewLine, which on Windows is the CRLF that MIME requires.
        /// </summary>
        private string BuildMimeMessage(string toEmail, string htmlBody, string attachmentPath, string logoPath)
        {
            string boundary = $"----=_Part_{Guid.NewGuid():N}";
            string imageBoundary = $"----=_Part_{Guid.NewGuid():N}";

            // The recipient is placed on a header line, so a CR or LF in it would end the To
            // header and start another. A null address passes this check and leaves the To value
            // empty.
            if (toEmail != null && toEmail.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("Recipient address must be a single line.", nameof(toEmail));
            }
            
            var mime = new StringBuilder();
            
            // MIME header
            mime.AppendLine($"From:<{_emailSettings.FromEmail}>");
            mime.AppendLine($"To: {toEmail}");
            mime.AppendLine($"Subject: CATCH-A-PREDATOR REPORT");
            mime.AppendLine($"MIME-Version: 1.0");
            mime.AppendLine($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
            mime.AppendLine();
            
            // HTML body part (related multipart for inline images)
            mime.AppendLine($"--{boundary}");
            mime.AppendLine($"Content-Type: multipart/related; boundary=\"{imageBoundary}\"");
            mime.AppendLine();
            
            // HTML content
            mime.AppendLine($"--{imageBoundary}");
            mime.AppendLine($"Content-Type: text/html; charset=utf-8");
            mime.AppendLine($"Content-Transfer-Encoding: 7bit");
            mime.AppendLine();
            mime.AppendLine(htmlBody);
            mime.AppendLine();
            
            // Inline logo image
            if (File.Exists(logoPath))
            {
                byte[] logoBytes = File.ReadAllBytes(logoPath);
                string logoBase64 = Convert.ToBase64String(logoBytes);
                
                mime.AppendLine($"--{imageBoundary}");
                mime.AppendLine($"Content-Type: image/png; name=\"catch-a-predator-logo.png\"");
                mime.AppendLine($"Content-Transfer-Encoding: base64");
                mime.AppendLine($"Content-ID: <logo>");
                mime.AppendLine($"Content-Disposition: inline; filename=\"catch-a-predator-logo.png\"");
                mime.AppendLine();
                
                // Split base64 into 76-character lines
                for (int i = 0; i < logoBase64.Length; i += 76)
                {
                    int length = Math.Min(76, logoBase64.Length - i);
                    mime.AppendLine(logoBase64.Substring(i, length));
                }
                mime.AppendLine();
            }
            
            // End image multipart
            mime.AppendLine($"--{imageBoundary}--");
            mime.AppendLine();
            
            // CSV attachment
            if (File.Exists(attachmentPath))
            {
                // The attachment is always named "CAP-Report.csv", whatever the temp file's
                // timestamped name.
                string csvContent = File.ReadAllText(attachmentPath);
                byte[] csvBytes = System.Text.Encoding.UTF8.GetBytes(csvContent);
                string csvBase64 = Convert.ToBase64String(csvBytes);
                
                mime.AppendLine($"--{boundary}");
                mime.AppendLine($"Content-Type: text/csv; name=\"CAP-Report.csv\"");
                mime.AppendLine($"Content-Transfer-Encoding: base64");
                mime.AppendLine($"Content-Disposition: attachment; filename=\"CAP-Report.csv\"");
                mime.AppendLine();
                
                // Split base64 into 76-character lines
                for (int i = 0; i < csvBase64.Length; i += 76)
                {
                    int length = Math.Min(76, csvBase64.Length - i);
                    mime.AppendLine(csvBase64.Substring(i, length));
                }
                mime.AppendLine();
            }
            
            // End multipart
            mime.AppendLine($"--{boundary}--");
            
            return mime.ToString();
        }

        /// <summary>
        /// Checks the first DLL name only, in refs and then in the base folder. When neither
        /// exists, the fallback is the refs path, so the final File.Exists returns false. Any
        /// exception also gives false.
        /// </summary>
        public bool IsDefaultHashDllAvailable()
        {
            try
            {
                string baseDir = AppContext.BaseDirectory;
                string refsDllPath = Path.Combine(baseDir, "refs", "System.Web.Mvc.dll");
                string rootDllPath = Path.Combine(baseDir, "System.Web.Mvc.dll");
                string dllPath = File.Exists(refsDllPath) ? refsDllPath : (File.Exists(rootDllPath) ? rootDllPath : refsDllPath);
                return File.Exists(dllPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a timestamp, a tag and the exception's message to the console and nothing else.
        /// Many calls pass an Exception only to carry an informational message.
        /// </summary>
        private void LogError(string method, Exception ex)
        {
            Console.WriteLine($"{DateTime.Now}: {method}: {ex.Message}");
        }
    }
}
