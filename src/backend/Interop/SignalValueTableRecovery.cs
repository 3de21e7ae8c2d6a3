/*
 * Restores value-table entries that the native loader leaves out, by re-reading the DBC file as
 * text. Run reads the file, and Scan drives a small Lexer over it. Each VAL_ identifier hands
 * control to ParseValStatement, which collects the message id, the signal name and the
 * number/string pairs, and notes the first entry the native parser rejects (a negative decimal or
 * any hex value). A statement is written back, replacing the signal's SignalValues, only if it is
 * well formed, ends with a semicolon, and the already-loaded values equal the entries before that
 * first rejected one. Every outcome is reported through the shared Result rather than by an
 * exception.
 */
using System.Globalization;
using System.Text;
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Value tables (VAL_ statements) can hold entries written as <c>-1 "Invalid"</c>. The kvaDbLib native DBC
/// parser drops such entries while still reporting success. The DBC is text, so the Backend reads the
/// dropped entries from the file text itself and restores them into the loaded document, provided the
/// entries the native parser did read match the leading entries of the statement in the file.
/// </summary>
internal static class SignalValueTableRecovery
{
    /// <summary>
    /// Inclusive range of 1-based line numbers, from the line holding VAL_ to the line holding the
    /// statement's semicolon.
    /// </summary>
    internal struct LineSpan
    {
        public int StartLine;
        public int EndLine;

        public bool Contains(int line) => line >= StartLine && line <= EndLine;
    }

    /// <summary>
    /// Notes get one entry per restored statement. Failures get one entry per statement that had
    /// dropped entries but could not be restored, or for a failed scan. The lists start empty and
    /// are only appended to.
    /// </summary>
    internal sealed class Result
    {
        public Result()
        {
            Notes = new List<string>();
            Failures = new List<string>();
            RecoveredSpans = new List<LineSpan>();
        }

        /// <summary>
        /// Counts statements holding at least one entry the native parser drops. A well-formed
        /// statement whose signal is not found is taken back out of the count.
        /// </summary>
        public int DroppedStatementCount { get; set; }
        public List<string> Notes { get; }
        public List<string> Failures { get; }
        public List<LineSpan> RecoveredSpans { get; }
    }

    public static Result Run(string path, DbcDatabase db)
    {
        var result = new Result();
        string text;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception)
        {
            // An unreadable file yields an empty Result and leaves the loaded database untouched.
            return result;
        }

        try
        {
            Scan(text, db, result);
        }
        catch (Exception ex)
        {
            // Restorations already made for earlier statements stay in db when a later part of the
            // scan throws.
            result.Failures.Add(
                "Value table recovery scan failed unexpectedly; entries with negative values may be missing. " +
                ex.Message);
        }

        return result;
    }

    /// <summary>Merges the file's value tables into the loaded database.</summary>
    private static void Scan(string text, DbcDatabase db, Result result)
    {
        var lexer = new Lexer(text);
        var token = lexer.Next();
        while (token.Kind != TokenKind.End)
        {
            if (token.Kind == TokenKind.Ident && string.Equals(token.Text, "VAL_", StringComparison.Ordinal))
            {
                // ParseValStatement returns a token it has read but not handled: the one after the
                // semicolon, or the one that broke the statement off. Continuing without Next lets
                // that token be checked here, so a VAL_ right after a malformed statement still
                // starts a new one.
                token = ParseValStatement(lexer, db, result);
                continue;
            }

            token = lexer.Next();
        }
    }

    /// <summary>
    /// Expects VAL_ &lt;message id&gt; &lt;signal name&gt;, then number-string pairs, then a
    /// semicolon. It changes db or result only when some pair holds a value that TryConvertValue
    /// marks as rejected.
    /// </summary>
    private static Token ParseValStatement(Lexer lexer, DbcDatabase db, Result result)
    {
        // Scan has just read VAL_, so LastTokenStart is still the offset of that keyword.
        var statementStart = lexer.LastTokenStart;
        var statementEnd = -1;
        var token = lexer.Next();
        // The id must be a plain non-negative decimal that fits 32 bits, because it is compared
        // against RawFileId. For example, 2566844672 is an extended id.
        if (token.Kind != TokenKind.Number || token.Number.IsNegative || !token.Number.IsDecimal
            || token.Number.Overflow || token.Number.Value > uint.MaxValue)
        {
            // Malformed statement start: hand the token back to the caller's loop as fresh input.
            return token;
        }

        var rawMessageId = (uint)token.Number.Value;
        token = lexer.Next();
        if (token.Kind != TokenKind.Ident)
        {
            return token;
        }

        var signalName = token.Text;
        var entries = new List<DbcSignalValue>();
        var firstDroppedIndex = -1;
        var terminated = false;
        var wellFormed = true;
        // Each pass reads either the semicolon or one value and its string. A non-number, a value
        // with no string after it, or a value TryConvertValue refuses ends the statement as not
        // well formed.
        while (true)
        {
            token = lexer.Next();
            if (token.Kind == TokenKind.Punct && token.PunctChar == ';')
            {
                terminated = true;
                statementEnd = lexer.LastTokenStart;
                token = lexer.Next();
                break;
            }

            if (token.Kind != TokenKind.Number)
            {
                wellFormed = false;
                break;
            }

            if (!TryConvertValue(token.Number, out var modelValue, out var rejectedByNativeParser))
            {
                wellFormed = false;
                break;
            }

            token = lexer.Next();
            if (token.Kind != TokenKind.Str)
            {
                wellFormed = false;
                break;
            }

            entries.Add(new DbcSignalValue { Value = modelValue, Text = token.Text });
            // Entries before this index are the ones the native parser keeps. Example: 0 "Off" 1
            // "On" -1 "Invalid" 2 "Err" gives index 2.
            if (rejectedByNativeParser && firstDroppedIndex < 0)
            {
                firstDroppedIndex = entries.Count - 1;
            }
        }

        // Also reached when a statement breaks off before any rejected entry, so such a statement
        // is skipped without a failure.
        if (firstDroppedIndex < 0)
        {
            // The native parser drops no entry here; the loaded document already agrees.
            return token;
        }

        result.DroppedStatementCount++;
        FindTarget(db, rawMessageId, signalName, out var message, out var signal);
        var foundIn = message != null
            ? $"signal '{signalName}' in message '{message.Name}'"
            : $"signal '{signalName}' (message id {rawMessageId.ToString(CultureInfo.InvariantCulture)})";

        // Without a clean end the remaining entries are unknown, so the loaded values stay as the
        // native parser left them.
        if (!wellFormed || !terminated)
        {
            result.Failures.Add(
                $"The value table for {foundIn} contains entries the kvaDbLib DBC parser cannot read " +
                "(negative or non-decimal values). The unreadable entries were dropped and could not be " +
                "restored from the file text; saving will write the value table without them.");
            return token;
        }

        if (signal == null)
        {
            result.DroppedStatementCount--;
            return token;
        }

        // The loaded list must be exactly the entries before the first rejected one, with the same
        // values and texts in the same order. Any other difference means the file and the model
        // disagree, so the loaded values are kept.
        if (!IsExactPrefix(signal.SignalValues, entries, firstDroppedIndex))
        {
            result.Failures.Add(
                $"The value table for {foundIn} contains entries the kvaDbLib DBC parser cannot read " +
                "(negative or non-decimal values). The dropped entries could not be matched back to the " +
                "loaded signal; saving will write the value table without them.");
            return token;
        }

        // The whole list is replaced in file order, so the rejected entries return to their
        // original positions instead of being appended.
        signal.SignalValues.Clear();
        signal.SignalValues.AddRange(entries);
        // The count includes every entry from the first rejected one onward, ordinary ones too:
        // the example above reports 2 restored entries.
        result.Notes.Add(
            $"Restored {(entries.Count - firstDroppedIndex).ToString(CultureInfo.InvariantCulture)} " +
            $"value table entr{(entries.Count - firstDroppedIndex == 1 ? "y" : "ies")} for {foundIn} " +
            "that the kvaDbLib DBC parser drops (negative values in VAL_ statements). " +
            "The file itself is intact.");
        result.RecoveredSpans.Add(new LineSpan
        {
            StartLine = lexer.LineAt(statementStart),
            EndLine = lexer.LineAt(statementEnd)
        });
        return token;
    }

    /// <summary>
    /// Returns false for fractions, exponents, overflow, negative hex and values outside 32 bits.
    /// Any hex value, and any negative decimal down to int.MinValue, is accepted and marked as
    /// dropped by the native parser.
    /// </summary>
    private static bool TryConvertValue(NumberToken number, out int modelValue, out bool rejectedByNativeParser)
    {
        modelValue = 0;
        rejectedByNativeParser = false;
        if (number.Overflow || (!number.IsDecimal && !number.IsHex))
        {
            return false;
        }

        if (number.IsHex)
        {
            if (number.IsNegative || number.Value > uint.MaxValue)
            {
                return false;
            }

            // The double cast keeps the 32-bit pattern in the default unchecked context, so
            // 0xFFFFFFFF is stored as -1.
            modelValue = (int)(uint)number.Value;
            rejectedByNativeParser = true;
            return true;
        }

        if (number.IsNegative)
        {
            if (number.Value < int.MinValue)
            {
                return false;
            }

            modelValue = (int)number.Value;
            rejectedByNativeParser = true;
            return true;
        }

        if (number.Value > uint.MaxValue)
        {
            return false;
        }

        // A positive decimal above int.MaxValue wraps the same way, so 4294967295 becomes -1, but
        // it is not marked as dropped.
        modelValue = (int)(uint)number.Value;
        return true;
    }

    /// <summary>
    /// Only the first message with a matching raw id is searched. If it lacks the signal, message
    /// is set, signal stays null, and later messages with the same id are not tried. Signal names
    /// are compared trimmed and case-sensitively.
    /// </summary>
    private static void FindTarget(DbcDatabase db, uint rawMessageId, string signalName, out DbcMessage? message, out DbcSignal? signal)
    {
        message = null;
        signal = null;
        var wantedSignal = (signalName ?? string.Empty).Trim();
        foreach (var candidate in db.Messages)
        {
            if (candidate == null || RawFileId(candidate) != rawMessageId)
            {
                continue;
            }

            message = candidate;
            foreach (var candidateSignal in candidate.Signals)
            {
                if (candidateSignal != null &&
                    string.Equals((candidateSignal.Name ?? string.Empty).Trim(), wantedSignal, StringComparison.Ordinal))
                {
                    signal = candidateSignal;
                    return;
                }
            }

            return;
        }
    }

    /// <summary>The raw BO_ Id as it appears in the file: bit 31 set for extended frames.</summary>
    private static uint RawFileId(DbcMessage message)
    {
        var format = (message.FrameFormat ?? string.Empty).Trim();
        var isExtended = format.Equals("ExtendedCAN", StringComparison.OrdinalIgnoreCase)
            || format.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase)
            || format.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase) || message.IsJ1939;
        // Bit 31 is cleared first so that only the extended test can set it: stored id 0x18FEF100
        // yields 0x98FEF100 for an ExtendedCAN message and stays 0x18FEF100 for a standard one.
        var bits = message.Id & 0x7FFFFFFF;
        return isExtended ? bits | 0x80000000 : bits;
    }

    /// <summary>
    /// A null text counts as empty. prefixLength must also equal loaded.Count, so extra loaded
    /// entries fail the check.
    /// </summary>
    private static bool IsExactPrefix(List<DbcSignalValue> loaded, List<DbcSignalValue> parsed, int prefixLength)
    {
        if (loaded.Count != prefixLength)
        {
            return false;
        }

        for (var i = 0; i < prefixLength; i++)
        {
            if (loaded[i].Value != parsed[i].Value
                || !string.Equals(loaded[i].Text ?? string.Empty, parsed[i].Text ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private enum TokenKind
    {
        End,
        Ident,
        Number,
        Str,
        Punct
    }

    /// <summary>
    /// Overflow marks any literal with no usable value, including fractions and exponents, for
    /// which IsDecimal and IsHex are both false. Value carries the sign for decimals.
    /// </summary>
    private struct NumberToken
    {
        public bool IsDecimal;
        public bool IsHex;
        public bool IsNegative;
        public bool Overflow;
        public long Value;
    }

    private struct Token
    {
        public TokenKind Kind;
        public string? Text;
        public char PunctChar;
        public NumberToken Number;
    }

    /// <summary>Minimal DBC lexer: identifiers, double-quoted strings and numeric literals.</summary>
    private sealed class Lexer
    {
        private readonly string _text;
        private int _pos;

        public Lexer(string text)
        {
            _text = text ?? string.Empty;
            _pos = 0;
            LastTokenStart = 0;
        }

        public int LastTokenStart { get; private set; }

        public int LineAt(int position)
        {
            var line = 1;
            var end = Math.Min(Math.Max(position, 0), _text.Length);
            for (var i = 0; i < end; i++)
            {
                if (_text[i] == '\n')
                {
                    line++;
                }
            }

            return line;
        }

        /// <summary>
        /// A quote starts a string, a sign or digit starts a number, and a letter or underscore
        /// starts an identifier. Any other character is returned alone as punctuation, which is how
        /// ';' arrives.
        /// </summary>
        public Token Next()
        {
            SkipSpace();
            LastTokenStart = _pos;
            if (_pos >= _text.Length)
            {
                return new Token { Kind = TokenKind.End };
            }

            var c = _text[_pos];
            if (c == '"')
            {
                return ReadString();
            }

            if (c == '-' || c == '+' || (c >= '0' && c <= '9'))
            {
                return ReadNumber();
            }

            if (IsIdentStart(c))
            {
                return ReadIdent();
            }

            _pos++;
            return new Token { Kind = TokenKind.Punct, PunctChar = c };
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length)
            {
                var c = _text[_pos];
                // Control characters, the space and every character from 128 up count as
                // whitespace outside strings, so non-ASCII text between tokens produces no token.
                if (c > ' ' && c < 128)
                {
                    break;
                }

                _pos++;
            }
        }

        private static bool IsIdentStart(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_';

        private static bool IsIdentChar(char c) => IsIdentStart(c) || (c >= '0' && c <= '9');

        private Token ReadIdent()
        {
            var start = _pos;
            while (_pos < _text.Length && IsIdentChar(_text[_pos]))
            {
                _pos++;
            }

            return new Token { Kind = TokenKind.Ident, Text = _text.Substring(start, _pos - start) };
        }

        /// <summary>
        /// Two quotes in a row give one quote. A backslash before n, t, r or a quote gives that
        /// character, and before anything else the backslash is kept. Example: "a""b" and "a\"b"
        /// both give a"b.
        /// </summary>
        private Token ReadString()
        {
            _pos++;
            var value = new StringBuilder();
            while (true)
            {
                if (_pos >= _text.Length)
                {
                    // An unterminated string ends lexing altogether, so Scan stops there.
                    return new Token { Kind = TokenKind.End };
                }

                var c = _text[_pos];
                _pos++;
                value.Append(c);
                if (c == '"')
                {
                    // Legacy files escape a quote inside a value string as "".
                    if (_pos < _text.Length && _text[_pos] == '"')
                    {
                        _pos++;
                        continue;
                    }

                    value.Length -= 1;
                    return new Token { Kind = TokenKind.Str, Text = value.ToString() };
                }

                if (c == '\\' && _pos < _text.Length)
                {
                    var escaped = _text[_pos];
                    switch (escaped)
                    {
                        case 'n':
                            value[value.Length - 1] = '\n';
                            _pos++;
                            break;
                        case 't':
                            value[value.Length - 1] = '\t';
                            _pos++;
                            break;
                        case 'r':
                            value[value.Length - 1] = '\r';
                            _pos++;
                            break;
                        case '"':
                            value[value.Length - 1] = '"';
                            _pos++;
                            break;
                    }
                }
            }
        }

        private Token ReadNumber()
        {
            var number = new NumberToken();
            var negative = false;
            var start = _pos;
            var c = _text[_pos];
            if (c == '-' || c == '+')
            {
                negative = c == '-';
                _pos++;
            }

            // A sign with no digit after it is returned as a one-character punctuation token, and
            // lexing resumes right after it.
            if (_pos >= _text.Length || _text[_pos] < '0' || _text[_pos] > '9')
            {
                _pos = start + 1;
                return new Token { Kind = TokenKind.Punct, PunctChar = c };
            }

            var digitsStart = _pos;
            while (_pos < _text.Length && _text[_pos] >= '0' && _text[_pos] <= '9')
            {
                _pos++;
            }

            var digits = _text.Substring(digitsStart, _pos - digitsStart);
            number.IsNegative = negative;
            // Hex is recognised only after a lone 0. "0x1F" is hex, while "00x1F" lexes as the
            // number 00 followed by the identifier x1F. A leading minus stays in IsNegative and is
            // refused later.
            if (_pos < _text.Length && (_text[_pos] == 'x' || _text[_pos] == 'X') && digits == "0")
            {
                _pos++;
                var hexStart = _pos;
                while (_pos < _text.Length && Uri.IsHexDigit(_text[_pos]))
                {
                    _pos++;
                }

                var hex = _text.Substring(hexStart, _pos - hexStart);
                number.IsHex = true;
                if (hex.Length == 0
                    || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexValue)
                    || hexValue > uint.MaxValue)
                {
                    number.Overflow = true;
                }
                else
                {
                    number.Value = (long)hexValue;
                }

                return new Token { Kind = TokenKind.Number, Number = number };
            }

            if (_pos < _text.Length && (_text[_pos] == '.' || _text[_pos] == 'e' || _text[_pos] == 'E'))
            {
                // Fractional or exponent literal: consumed whole and flagged as unusable.
                if (_text[_pos] == '.')
                {
                    _pos++;
                    while (_pos < _text.Length && _text[_pos] >= '0' && _text[_pos] <= '9')
                    {
                        _pos++;
                    }
                }

                if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
                {
                    _pos++;
                    if (_pos < _text.Length && (_text[_pos] == '-' || _text[_pos] == '+'))
                    {
                        _pos++;
                    }

                    while (_pos < _text.Length && _text[_pos] >= '0' && _text[_pos] <= '9')
                    {
                        _pos++;
                    }
                }

                number.Overflow = true;
                return new Token { Kind = TokenKind.Number, Number = number };
            }

            number.IsDecimal = true;
            // NumberStyles.None accepts digits only; a run too long for ulong is flagged as
            // overflow.
            if (!ulong.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var magnitude))
            {
                number.Overflow = true;
                return new Token { Kind = TokenKind.Number, Number = number };
            }

            if (negative)
            {
                // Negatives may reach -2147483648, so every accepted negative fits an int;
                // positives may reach 4294967295.
                if (magnitude > (ulong)int.MaxValue + 1)
                {
                    number.Overflow = true;
                }
                else
                {
                    number.Value = -(long)magnitude;
                }
            }
            else if (magnitude > uint.MaxValue)
            {
                number.Overflow = true;
            }
            else
            {
                number.Value = (long)magnitude;
            }

            return new Token { Kind = TokenKind.Number, Number = number };
        }
    }
}
