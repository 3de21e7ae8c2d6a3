/*
 * This converts between kvaDbLib's mux state, a multiplexor flag plus a mux value, and the DBC
 * multiplexing text. Format(true, 3) gives "m3M", and Write parses that text back into flag true
 * and value 3 before calling SetSignalMuxState.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Kvaser.KvadbLib;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Maps a signal's kvaDbLib multiplexing state to and from DBC notation: "" (plain), "M" (multiplexor),
/// "m3" (shown when the multiplexor is 3) and "m3M" (both, extended multiplexing).
/// </summary>
internal static class KvaDbLibMuxState
{
    /// <summary>
    /// Both parts are optional, so an empty string matches as a plain signal; the m part must come
    /// before M.
    /// </summary>
    private static readonly Regex MultiplexingRegex = new("^(m(?<mode>\\d+))?(?<multiplexor>M)?$", RegexOptions.Compiled);

    public static Kvadblib.Status Read(Kvadblib.SignalHnd sigHandle, out bool isMultiplexor, out int muxValue)
        => Kvadblib.GetSignalMuxState(sigHandle, out isMultiplexor, out muxValue);

    public static string Format(bool isMultiplexor, int muxValue)
        => (muxValue >= 0 ? "m" + muxValue.ToString(CultureInfo.InvariantCulture) : string.Empty) + (isMultiplexor ? "M" : string.Empty);

    public static Kvadblib.Status Write(Kvadblib.SignalHnd sigHandle, string? multiplexing)
    {
        var match = MultiplexingRegex.Match((multiplexing ?? string.Empty).Trim());
        if (!match.Success)
        {
            return Kvadblib.Status.Err_Param;
        }

        var muxValue = -1;
        // NumberStyles.None rejects signs and spaces, and a number too large for an int, such as
        // "m99999999999", fails here.
        if (match.Groups["mode"].Success && !int.TryParse(match.Groups["mode"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out muxValue))
        {
            return Kvadblib.Status.Err_Param;
        }

        // muxValue stays -1 when there is no m part.
        return Kvadblib.SetSignalMuxState(sigHandle, match.Groups["multiplexor"].Success, muxValue);
    }

    public static bool TryGetDependentMode(string? multiplexing, out int mode)
    {
        mode = -1;
        var match = MultiplexingRegex.Match((multiplexing ?? string.Empty).Trim());
        // Returns false with mode -1 for "", for "M", or for text that does not match.
        return match.Success
            && match.Groups["mode"].Success
            && int.TryParse(match.Groups["mode"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out mode);
    }
}
