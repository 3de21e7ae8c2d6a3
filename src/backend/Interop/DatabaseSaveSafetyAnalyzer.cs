/*
 * Before edits are allowed to be saved, this checks the save round trip. For a source that is not
 * UTF-8, it first confirms that every byte decodes strictly under the legacy code page. It then
 * writes the in-memory database through the kvaDbLib writer to a uniquely named temporary file,
 * reloads that file with the reader, and compares the result with the original. The first step
 * that fails returns a blocked Result carrying a user-facing message, and any exception is turned
 * into a blocked result as well. The temporary file is deleted whatever the outcome.
 */
using System.Text;
using DbcEditor.Backend.Models;
using DbcEditor.Backend.Services;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Checks at open time whether an edited save through kvaDbLib would keep the database intact: writes the
/// loaded database to a temporary file, reopens it and compares the two.
/// </summary>
internal static class DatabaseSaveSafetyAnalyzer
{
    internal sealed class Result
    {
        public bool CanSaveLosslessly { get; init; }
        public string Message { get; init; } = string.Empty;
    }

    public static Result Analyze(string sourcePath, DbcDatabase db)
    {
        // The "N" format gives 32 hex digits with no dashes, so each check writes its own file.
        var tempPath = Path.Combine(Path.GetTempPath(), "dbceditor-safety-" + Guid.NewGuid().ToString("N") + ".dbc");
        try
        {
            var encoding = DbcFileEncoding.Detect(sourcePath);
            // Only files that Detect flagged for transcoding are re-read here; UTF-8 sources skip
            // this check.
            if (encoding.RequiresTranscode && !DecodesStrictly(sourcePath, encoding.CodePage, out var decodeError))
            {
                return Blocked(UserFacingErrors.SafetyCheckSourceNotUtf8(decodeError));
            }

            if (!KvaDbLibSdkWriter.TrySave(tempPath, db, out var writeError))
            {
                return Blocked(UserFacingErrors.SafetyCheckWriterFailed(writeError));
            }

            if (!KvaDbLibSdkReader.TryLoad(tempPath, out var reloaded, out var reloadError))
            {
                return Blocked(UserFacingErrors.SafetyCheckReloadFailed(reloadError));
            }

            if (!DatabaseRoundTripComparer.TryCompare(db, reloaded, out var difference))
            {
                return Blocked(UserFacingErrors.SafetyCheckSemanticMismatch(difference));
            }

            return new Result { CanSaveLosslessly = true };
        }
        catch (Exception ex)
        {
            return Blocked(UserFacingErrors.SafetyCheckUnexpected(ex.ToString()));
        }
        finally
        {
            try
            {
                // This sits in finally, so it also runs after each early return.
                File.Delete(tempPath);
            }
            catch
            {
                // The verification copy is transient; ignore cleanup failures.
            }
        }
    }

    private static bool DecodesStrictly(string path, int codePage, out string error)
    {
        error = string.Empty;
        try
        {
            // Exception fallbacks make an undefined byte throw instead of silently becoming a
            // replacement character; the decoded text itself is discarded.
            Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                .GetString(File.ReadAllBytes(path));
            return true;
        }
        catch (DecoderFallbackException ex)
        {
            // Only the first unknown byte is reported, along with its position in the file.
            error = $"Byte 0x{ex.BytesUnknown?.FirstOrDefault():X2} at offset {ex.Index} is not defined in code page {codePage}.";
            return false;
        }
    }

    private static Result Blocked(string message) => new() { CanSaveLosslessly = false, Message = message };
}
