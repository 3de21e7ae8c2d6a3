/*
 * Files are split into UTF-8 and code page 1252, the code page used for anything that is not valid
 * UTF-8. TryWriteUtf8Copy decodes a legacy file into a UTF-8 copy that the library can read.
 * TryReencodeFromUtf8 converts a UTF-8 file back in place and fails on the first character the
 * code page cannot hold.
 */
using System.Text;
using System.Text.Unicode;

namespace DbcEditor.Backend.Interop;

internal sealed class DbcSourceEncoding
{
    public int CodePage { get; init; }
    public string Name { get; init; } = "UTF-8";
    public bool RequiresTranscode { get; init; }
}

/// <summary>
/// Tells UTF-8 .dbc files from legacy Windows-1252 ones and converts between the two, since kvaDbLib reads and
/// writes UTF-8 only.
/// </summary>
internal static class DbcFileEncoding
{
    private const int LegacyCodePage = 1252;

    static DbcFileEncoding()
    {
        // Without this registration, GetEncoding(1252) throws on .NET Core, which has only a few
        // encodings built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static DbcSourceEncoding Detect(string path)
    {
        // Pure ASCII is valid UTF-8, so an ASCII-only file counts as UTF-8 and needs no
        // transcoding.
        if (Utf8.IsValid(File.ReadAllBytes(path)))
        {
            // The defaults are code page 0, name "UTF-8" and no transcoding.
            return new DbcSourceEncoding();
        }

        return new DbcSourceEncoding
        {
            CodePage = LegacyCodePage,
            Name = Encoding.GetEncoding(LegacyCodePage).WebName,
            RequiresTranscode = true
        };
    }

    public static bool TryWriteUtf8Copy(string path, int codePage, string utf8Path, out string error)
    {
        error = string.Empty;
        try
        {
            // With the default decoder, undefined bytes become replacement characters instead of
            // throwing; the copy is written as UTF-8 with no BOM.
            File.WriteAllText(utf8Path, File.ReadAllText(path, Encoding.GetEncoding(codePage)));
            return true;
        }
        catch (Exception ex)
        {
            error = "The file could not be converted from code page " + codePage + " to UTF-8: " + ex.Message;
            return false;
        }
    }

    public static bool TryReencodeFromUtf8(string path, int codePage, out string lossWarning)
    {
        lossWarning = string.Empty;
        var encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        try
        {
            var bytes = encoding.GetBytes(File.ReadAllText(path, Encoding.UTF8));
            // This is reached only after every character has encoded, so a failed conversion
            // leaves the file unchanged.
            File.WriteAllBytes(path, bytes);
            return true;
        }
        catch (EncoderFallbackException ex)
        {
            // A character outside the BMP fails as a surrogate pair, so both halves are rejoined
            // before ConvertToUtf32 reads the full code point.
            var character = ex.CharUnknownHigh != '\0'
                ? new string([ex.CharUnknownHigh, ex.CharUnknownLow])
                : ex.CharUnknown.ToString();
            lossWarning = $"The character '{character}' (U+{char.ConvertToUtf32(character, 0):X4}) cannot be represented in {encoding.WebName}.";
            return false;
        }
    }
}
