/*
 * Builds the error texts shown to users, each a fixed sentence followed by an "Error code:"
 * suffix, and logs every one to standard error as it is built. Each public factory passes its
 * code, sentence and the caller's details to WithCode. WithCode logs all three and then returns
 * only the sentence and code, so the details reach the log but not the user. IsUserFacingMessage
 * looks for that suffix to tell these texts apart from other messages.
 */
namespace DbcEditor.Backend.Services;

internal static class UserFacingErrors
{
    public static string OpenFailedThroughKvaDbLib(string details)
        => WithCode("DBE-OPEN-001", "The database could not be opened through kvaDbLib.", details);

    public static string OpenFailedUnexpected(string details)
        => WithCode("DBE-OPEN-002", "The database could not be opened.", details);

    public static string SafetyCheckWriterFailed(string details)
        => WithCode("DBE-SAFE-001", "Edited saving is blocked because this database could not be verified for a safe round-trip through kvaDbLib.", details);

    public static string SafetyCheckReloadFailed(string details)
        => WithCode("DBE-SAFE-002", "Edited saving is blocked because the verification copy could not be reopened.", details);

    public static string SafetyCheckSemanticMismatch(string details)
        => WithCode("DBE-SAFE-003", "Edited saving is blocked because round-trip verification detected database changes.", details);

    public static string SafetyCheckSourceNotUtf8(string details)
        => WithCode("DBE-SAFE-005", "Edited saving is blocked because this file is not UTF-8 encoded and the characters that could not be decoded would be replaced on save.", details);

    public static string SafetyCheckUnexpected(string details)
        => WithCode("DBE-SAFE-004", "Edited saving is blocked because the save-safety check could not be completed.", details);

    public static string UnchangedSaveFailed(string details)
        => WithCode("DBE-SAVE-001", "The unchanged database could not be written to the selected location.", details);

    public static string EditedSaveFailedThroughKvaDbLib(string details)
        => WithCode("DBE-SAVE-002", "The edited database could not be saved through kvaDbLib.", details);

    public static string EditedSaveEncodingFailed(string details)
        => WithCode("DBE-SAVE-004", "The database could not be saved in the encoding it was opened with because an edit introduced a character that encoding cannot represent.", details);

    public static string SaveFailedUnexpected(string details)
        => WithCode("DBE-SAVE-003", "The database could not be saved.", details);

    /// <summary>
    /// Null or blank text returns false before IndexOf runs. Otherwise the marker is matched
    /// case-insensitively anywhere, so a wrapped message still counts.
    /// </summary>
    public static bool IsUserFacingMessage(string message)
        => !string.IsNullOrWhiteSpace(message)
            && message.IndexOf("Error code: DBE-", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Every factory call logs, so building the same message twice writes two entries. For example,
    /// SaveFailedUnexpected(x) returns "The database could not be saved. Error code: DBE-SAVE-003."
    /// </summary>
    private static string WithCode(string code, string message, string details)
    {
        Log(code, message, details);
        return $"{message} Error code: {code}.";
    }

    private static void Log(string code, string message, string details)
    {
        try
        {
            // Each entry starts with a UTC timestamp in round-trip format, followed by the code
            // and sentence. The details go on the next line, and only when they are not blank.
            Console.Error.WriteLine($"[{DateTime.UtcNow:O}] {code} {message}");
            if (!string.IsNullOrWhiteSpace(details))
            {
                Console.Error.WriteLine(details);
            }
        }
        catch
        {
            // Logging must never hide the real user-facing failure.
        }
    }
}
