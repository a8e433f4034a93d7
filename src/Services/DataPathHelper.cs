using System;
using System.IO;
using System.Linq;

namespace api.Services
{
    /// <summary>
    /// Helper class to determine the correct Data path based on portable vs installed mode.
    /// </summary>
    public static class DataPathHelper
    {
        /// <summary>
        /// This holds the first resolved path for the life of the process. Only ResetCache, or a
        /// failure to create the folder, clears it.
        /// </summary>
        private static string? _cachedDataPath;

        /// <summary>
        /// Gets the Data directory path based on portable mode detection.
        /// Portable mode: Uses .portable marker file or PORTABLE_MODE environment variable.
        /// Installed mode: Uses %LocalAppData%\Programs\CAP
        /// </summary>
        public static string GetDataPath()
        {
            // Return cached path if available
            if (_cachedDataPath != null)
            {
                // Later calls return here without touching the disk, so a folder removed after the
                // first call is not created again.
                return _cachedDataPath;
            }

            // Check for portable mode indicators
            bool isPortable = IsPortableMode();

            if (isPortable)
            {
                // Portable mode: Data folder sits in the portable root directory
                var rootDir = GetPortableRootDirectory();
                // With PORTABLE_MODE set, rootDir is null only when no .portable is found and the
                // base folder has no grandparent. When the marker file enabled portable mode, the
                // same walk finds it again.
                if (rootDir != null)
                {
                    _cachedDataPath = Path.Combine(rootDir, "Data");
                }
                else
                {
                    // Fallback: navigate up two levels from AppContext.BaseDirectory
                    var currentDir = AppContext.BaseDirectory;
                    var parentDir = Directory.GetParent(currentDir);
                    if (parentDir != null)
                    {
                        var grandParentDir = Directory.GetParent(parentDir.FullName);
                        if (grandParentDir != null)
                        {
                            _cachedDataPath = Path.Combine(grandParentDir.FullName, "Data");
                        }
                        else
                        {
                            _cachedDataPath = Path.Combine(currentDir, "Data");
                        }
                    }
                    else
                    {
                        // Absolute last resort: use current directory + Data
                        _cachedDataPath = Path.Combine(currentDir, "Data");
                    }
                }
            }
            else
            {
                // Installed mode: Use %LocalAppData%\Programs\CAP
                // Check for CAP first, then Cache or Catch A Predator (for backward compatibility during migration)
                var programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
                // The result is the first of CAP, Cache or the third name that exists. If none
                // exists, CAP is kept and created below.
                var dataPath = Path.Combine(programsDir, "CAP");
                var cachePath = Path.Combine(programsDir, "Cache");
                var catchAPredatorPath = Path.Combine(programsDir, "Catch A Predator");
                
                // Priority: CAP > Cache > Catch A Predator
                _cachedDataPath = dataPath;
                if (!Directory.Exists(_cachedDataPath) && Directory.Exists(cachePath))
                {
                    _cachedDataPath = cachePath;
                }
                else if (!Directory.Exists(_cachedDataPath) && Directory.Exists(catchAPredatorPath))
                {
                    _cachedDataPath = catchAPredatorPath;
                }
            }

            // Ensure directory exists
            if (!Directory.Exists(_cachedDataPath))
            {
                // This runs in both modes, so whichever path was chosen is created on first use.
                try
                {
                    Directory.CreateDirectory(_cachedDataPath);

                    // Verify the directory was created
                    if (!Directory.Exists(_cachedDataPath))
                    {
                        // CreateDirectory does not throw for an existing path. Throwing inside the
                        // try sends a silent failure to the same catch as a real one.
                        throw new Exception($"Directory creation reported success but directory does not exist: {_cachedDataPath}");
                    }
                }
                catch (Exception ex)
                {
                    // If portable mode fails, try fallback to installed mode
                    if (isPortable)
                    {
                        // A portable-mode failure switches to the installed CAP folder and creates
                        // it. An installed-mode failure is rethrown with the path, and the
                        // original is kept as InnerException.
                        Console.WriteLine($"{DateTime.Now}: Failed to create portable Data directory at {_cachedDataPath}. Error: {ex.Message}");
                        var programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
                        var dataPath = Path.Combine(programsDir, "CAP");
                        var fallbackPaths = new[]
                        {
                            Path.Combine(programsDir, "Cache"),
                            Path.Combine(programsDir, "Catch A Predator")
                        };
                        try
                        {
                            if (!Directory.Exists(dataPath))
                            {
                                Directory.CreateDirectory(dataPath);
                            }
                            _cachedDataPath = dataPath;
                            // Check fallback paths too
                            if (!Directory.Exists(_cachedDataPath))
                            {
                                foreach (var fallbackPath in fallbackPaths)
                                {
                                    if (Directory.Exists(fallbackPath))
                                    {
                                        _cachedDataPath = fallbackPath;
                                        break;
                                    }
                                }
                            }
                            Console.WriteLine($"{DateTime.Now}: Using fallback data directory: {dataPath}");
                        }
                        catch
                        {
                            // Both failed - this is a critical error
                            var failedPath = _cachedDataPath;
                            _cachedDataPath = null;
                            throw new Exception($"CRITICAL: Failed to create data directory at {failedPath}. Fallback also failed at {dataPath}. Original error: {ex.Message}", ex);
                        }
                    }
                    else
                    {
                        var failedPath = _cachedDataPath;
                        _cachedDataPath = null;
                        throw new Exception($"Failed to create data directory at {failedPath}", ex);
                    }
                }
            }

            return _cachedDataPath;
        }

        /// <summary>
        /// Checks if the application is running in portable mode.
        /// Portable mode is detected via .portable file or PORTABLE_MODE environment variable.
        /// </summary>
        private static bool IsPortableMode()
        {
            // Check environment variable first
            var portableEnv = Environment.GetEnvironmentVariable("PORTABLE_MODE");
            // Only the exact value "1" enables portable mode from the environment. Any other value
            // falls through to the marker file search.
            if (!string.IsNullOrEmpty(portableEnv) && portableEnv.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check for .portable file relative to API executable location
            var currentDir = AppContext.BaseDirectory;
            var dir = currentDir;
            // Four folders are searched: the base directory and up to three parents. The loop
            // stops early when GetParent returns null at the root.
            for (int i = 0; i < 4; i++) // Look in the base directory and up to 3 parents
            {
                var portableFile = Path.Combine(dir, ".portable");
                if (File.Exists(portableFile))
                {
                    return true;
                }
                var parent = Directory.GetParent(dir);
                if (parent == null) break;
                dir = parent.FullName;
            }

            return false;
        }

        /// <summary>
        /// Gets the root directory for portable mode (directory containing .portable file).
        /// </summary>
        private static string? GetPortableRootDirectory()
        {
            // Check environment variable first
            var portableEnv = Environment.GetEnvironmentVariable("PORTABLE_MODE");
            // This is the same test as IsPortableMode, so both methods agree on whether the
            // environment forced portable mode.
            if (!string.IsNullOrEmpty(portableEnv) && portableEnv.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                // In portable mode, navigate up from API location to find .portable
                var dir = AppContext.BaseDirectory;
                for (int i = 0; i < 4; i++)
                {
                    var portableFile = Path.Combine(dir, ".portable");
                    if (File.Exists(portableFile))
                    {
                        return dir;
                    }
                    var parent = Directory.GetParent(dir);
                    if (parent == null) break;
                    dir = parent.FullName;
                }
                
                // If .portable not found via walk-up, go up two levels from the base directory
                var currentDir = AppContext.BaseDirectory;
                // This is reached when the environment forced portable mode but no marker was
                // found. The grandparent then serves as the root.
                var parentDir = Directory.GetParent(currentDir);
                if (parentDir != null)
                {
                    var grandParentDir = Directory.GetParent(parentDir.FullName);
                    if (grandParentDir != null)
                    {
                        return grandParentDir.FullName;
                    }
                }
            }
            else
            {
                // Check for .portable file relative to API executable location
                var dir = AppContext.BaseDirectory;
                for (int i = 0; i < 4; i++)
                {
                    var portableFile = Path.Combine(dir, ".portable");
                    if (File.Exists(portableFile))
                    {
                        return dir;
                    }
                    var parent = Directory.GetParent(dir);
                    if (parent == null) break;
                    dir = parent.FullName;
                }
            }

            // Null means the marker is missing and either the environment flag is unset or no
            // grandparent exists.
            return null;
        }

        /// <summary>
        /// Clears the cached data path. Useful for testing or if directory structure changes.
        /// </summary>
        public static void ResetCache()
        {
            // The next GetDataPath call detects the mode again and creates the folder if needed.
            _cachedDataPath = null;
        }
    }
}
