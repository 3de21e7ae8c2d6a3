using System.Runtime.InteropServices;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Prepends the directories that hold the Kvaser kvaDbLib native library to the process PATH before the
/// SDK is first touched. Windows loads a P/Invoke DLL through the standard search order, which consults
/// the process PATH — but the caller's environment may not include the Kvaser install directory, so the
/// load fails with "The specified module could not be found."
///
/// Only directories that already contain a known kvaDbLib library and are not yet on PATH are prepended.
/// Callers can also set KVADB_NATIVE_DIR to a directory containing the Kvaser library.
/// </summary>
public static class KvaserNativeBootstrapper
{
    /// <summary>
    /// Changes only this process's PATH, which child processes inherit. Call it before the first
    /// P/Invoke into kvaDbLib, because the DLL search runs when that library is first loaded.
    /// </summary>
    public static void ConfigureProcessPath()
    {
        var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Windows paths are case-insensitive, so "C:\Kvaser" and "c:\kvaser" count as the same
        // PATH entry there.
        var comparer = isWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var existing = new HashSet<string>(
            pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries),
            comparer);

        var libraryDirectories = new List<string>();
        var candidates = new List<string>();
        string[] libraryNames;

        if (isWindows)
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var is64Bit = Environment.Is64BitProcess;
            // An unset KVADB_NATIVE_DIR becomes an empty string below; Directory.Exists("") is
            // false, so that candidate is skipped.
            var envDir = Environment.GetEnvironmentVariable("KVADB_NATIVE_DIR");

            // Order matters: directories are prepended in this order, so earlier candidates are
            // searched first. A 64-bit process puts bin_x64 first and a 32-bit one puts Bin first,
            // because a process cannot load a DLL of the other bitness.
            candidates = is64Bit
                ? new List<string>
                {
                    AppContext.BaseDirectory,
                    envDir ?? string.Empty,
                    Path.Combine(programFilesX86, "Kvaser", "Canlib", "bin_x64"),
                    Path.Combine(programFiles, "CANKing", "service"),
                    Path.Combine(programFilesX86, "Kvaser", "CanKing"),
                    Path.Combine(programFilesX86, "Kvaser", "KvaConfigV2"),
                    Path.Combine(programFilesX86, "Kvaser", "MemoratorConfigTool"),
                    Path.Combine(programFilesX86, "Kvaser", "Canlib", "Bin")
                }
                : new List<string>
                {
                    AppContext.BaseDirectory,
                    envDir ?? string.Empty,
                    Path.Combine(programFilesX86, "Kvaser", "Canlib", "Bin"),
                    Path.Combine(programFilesX86, "Kvaser", "CanKing"),
                    Path.Combine(programFilesX86, "Kvaser", "KvaConfigV2"),
                    Path.Combine(programFilesX86, "Kvaser", "MemoratorConfigTool"),
                    Path.Combine(programFiles, "CANKing", "service"),
                    Path.Combine(programFilesX86, "Kvaser", "Canlib", "bin_x64")
                };

            libraryNames = new[] { "kvaDbLib.dll", "kvaDBLib.dll" };
        }
        else
        {
            // The non-Windows branch uses the same PATH-prepend rule with common shared-library
            // directories.
            candidates = new List<string>
            {
                "/usr/lib",
                "/usr/lib64",
                "/usr/local/lib",
                "/usr/local/lib64",
                "/opt/kvaser/lib",
                "/opt/kvaser/canlib/lib",
                "/lib",
                "/lib64"
            };

            libraryNames = new[]
            {
                "libkvadblib.so",
                "libkvadblib.so.1",
                "libkvaDbLib.so",
                "libkvaDBLib.so",
                "kvadblib.so",
                "kvaDbLib.so",
                "kvaDBLib.so"
            };
        }

        foreach (var candidate in candidates)
        {
            if (!Directory.Exists(candidate))
            {
                continue;
            }

            // A directory is used only if it holds one of the listed library names; an install
            // directory without the library is ignored.
            if (!libraryNames.Any(name => File.Exists(Path.Combine(candidate, name))))
            {
                continue;
            }

            // Entries already on PATH are not repeated. Adding to `existing` below also drops
            // duplicate candidates, such as KVADB_NATIVE_DIR naming the application directory.
            if (existing.Contains(candidate))
            {
                continue;
            }

            libraryDirectories.Add(candidate);
            existing.Add(candidate);
        }

        if (libraryDirectories.Count > 0)
        {
            // If the original PATH is empty, the result ends with a trailing separator.
            pathEnv = string.Join(Path.PathSeparator.ToString(), libraryDirectories) + Path.PathSeparator + pathEnv;
        }

        Environment.SetEnvironmentVariable("PATH", pathEnv);
    }
}
