/*
 * Writes a DBC file to its destination through a temporary file in the same directory, so the
 * destination is replaced only by a finished file. TryPersistUnchangedSource copies the source
 * file byte for byte. TrySave writes the model with the kvaDbLib writer, reopens the result with
 * the reader as a check, and re-encodes it when the model carries a source code page. Both report
 * problems through an error string instead of throwing, and both remove any leftover temp file in
 * their finally block.
 */
using DbcEditor.Backend.Models;
using DbcEditor.Backend.Services;

namespace DbcEditor.Backend.Interop;

internal static class VerifiedDatabaseSaver
{
    public static bool TryPersistUnchangedSource(string? sourcePath, string outputPath, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            error = "Output path is required.";
            return false;
        }

        var targetPath = Path.GetFullPath(outputPath);
        var targetDirectory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            error = "Output directory is invalid.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            error = "Original source file is unavailable for an exact unchanged save.";
            return false;
        }

        var resolvedSourcePath = Path.GetFullPath(sourcePath);
        // Source and target resolve to the same path, compared ignoring case, so the file already
        // holds the exact bytes and nothing is written.
        if (string.Equals(resolvedSourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var tempPath = Path.Combine(
            targetDirectory,
            $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(targetDirectory);
            File.Copy(resolvedSourcePath, tempPath, overwrite: true);
            // An existing target is swapped in by File.Replace with no backup, and a new one is
            // moved into place. Either way the temp file is gone afterwards, so the finally block
            // finds nothing to delete.
            if (File.Exists(targetPath))
            {
                File.Replace(tempPath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, targetPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.ToString();
            return false;
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    public static bool TrySave(
        string outputPath,
        DbcDatabase db,
        out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            error = "Output path is required.";
            return false;
        }

        var targetPath = Path.GetFullPath(outputPath);
        var targetDirectory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            error = "Output directory is invalid.";
            return false;
        }

        var tempPath = Path.Combine(
            targetDirectory,
            $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(targetDirectory);
            if (!KvaDbLibSdkWriter.TrySave(tempPath, db, out var saveError))
            {
                error = saveError;
                return false;
            }

            // The reload checks the writer's UTF-8 output before any re-encoding; the loaded
            // result is discarded.
            if (!KvaDbLibSdkReader.TryLoad(tempPath, out _, out var reloadError))
            {
                error = "Post-save validation could not reopen the written database: " + reloadError;
                return false;
            }

            // A code page of 0 leaves the writer's UTF-8 output unchanged.
            if (db.SourceCodePage != 0)
            {
                // kvaDbLib writes UTF-8; re-encode the written file to the source code page.
                if (!DbcFileEncoding.TryReencodeFromUtf8(tempPath, db.SourceCodePage, out var reencodeLossWarning))
                {
                    error = UserFacingErrors.EditedSaveEncodingFailed(reencodeLossWarning);
                    return false;
                }
            }

            if (File.Exists(targetPath))
            {
                File.Replace(tempPath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, targetPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.ToString();
            return false;
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// Errors from deletion are swallowed so they never replace the save's own result or error.
    /// </summary>
    private static void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch
        {
        }
    }
}
