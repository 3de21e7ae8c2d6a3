// Stand-in for Kvaser's kvaDbLib, written from its callers: the DBC text reader and writer behind
// Kvadblib.ReadFile and Kvadblib.WriteFile. What WriteFile writes, ReadFile reads back into the same database.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using static Kvaser.KvadbLib.Kvadblib;

namespace Kvaser.KvadbLib;

internal static partial class DbcText
{
    internal sealed class ParseException(int line, string message) : Exception(message)
    {
        public int Line { get; } = line;
    }

    private const string NoNode = "Vector__XXX";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly string[] NsNames =
    [
        "NS_DESC_", "CM_", "BA_DEF_", "BA_", "VAL_", "CAT_DEF_", "CAT_", "FILTER", "BA_DEF_DEF_", "EV_DATA_",
        "ENVVAR_DATA_", "SGTYPE_", "SGTYPE_VAL_", "BA_DEF_SGTYPE_", "BA_SGTYPE_", "SIG_TYPE_REF_", "VAL_TABLE_",
        "SIG_GROUP_", "SIG_VALTYPE_", "SIGTYPE_VALTYPE_", "BO_TX_BU_", "BA_DEF_REL_", "BA_REL_", "BA_DEF_DEF_REL_",
        "BU_SG_REL_", "BU_EV_REL_", "BU_BO_REL_", "SG_MUL_VAL_",
    ];

    /// <summary>Statement keywords: a node list ends at one, and a statement ends at one that starts a line.</summary>
    private static readonly HashSet<string> Keywords = [.. NsNames, "VERSION", "NS_", "BS_", "BU_", "BO_", "SG_", "EV_"];

    [GeneratedRegex("^(?:m(?<value>[0-9]+))?(?<mux>M)?$")]
    private static partial Regex MuxIndicator();

    [GeneratedRegex(@"""|\\(?=[""\\]|\z)")]
    private static partial Regex QuoteEscapes();

    // Motorola start bits: DBC text gives the most significant bit, the API the least significant one.
    private static int MsbToLsb(int start, int length)
    {
        int byteIndex = start / 8, bit = start % 8;
        for (int i = 1; i < length; i++)
        {
            (byteIndex, bit) = bit == 0 ? (byteIndex + 1, 7) : (byteIndex, bit - 1);
        }

        return (byteIndex * 8) + bit;
    }

    private static int LsbToMsb(int start, int length)
    {
        int byteIndex = start / 8, bit = start % 8;
        for (int i = 1; i < length; i++)
        {
            (byteIndex, bit) = bit == 7 ? (byteIndex - 1, 0) : (byteIndex, bit + 1);
        }

        return (byteIndex * 8) + bit;
    }

    // ---- Tokens: identifiers, unsigned numbers, strings and single-character punctuation ----

    private enum Kind { End, Ident, Number, String, Punct }

    private readonly record struct Token(Kind Kind, string Text, int Line, bool LineStart);

    private static bool IsPunct(Token t, char c) => t.Kind == Kind.Punct && t.Text[0] == c;

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        int line = 1, i = 0;
        bool lineStart = true;
        void Skip(Func<char, bool> match)
        {
            while (i < text.Length && match(text[i]))
                i++;
        }

        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\n')
                (line, lineStart) = (line + 1, true);
            if (char.IsWhiteSpace(c) || c == '\uFEFF')
            {
                i++;
                continue;
            }

            int start = i, startLine = line;
            Kind kind;
            if (c == '"') // a string: \", \\ and the legacy "" are escapes; anything else (newlines too) is kept
            {
                var sb = new StringBuilder();
                for (i++; i < text.Length; i++)
                {
                    bool quoteNext = i + 1 < text.Length && text[i + 1] == '"';
                    if (text[i] == '"' && !quoteNext)
                        break;
                    if (text[i] == '"' || (text[i] == '\\' && (quoteNext || (i + 1 < text.Length && text[i + 1] == '\\'))))
                        i++;
                    line += text[i] == '\n' ? 1 : 0;
                    sb.Append(text[i]);
                }

                if (i++ >= text.Length)
                    throw new ParseException(startLine, "Unterminated string");
                tokens.Add(new Token(Kind.String, sb.ToString(), startLine, lineStart));
                lineStart = false;
                continue;
            }

            if (char.IsAsciiDigit(c))
            {
                kind = Kind.Number;
                if (c == '0' && i + 1 < text.Length && text[i + 1] is 'x' or 'X')
                {
                    i += 2;
                    Skip(char.IsAsciiHexDigit);
                }
                else
                {
                    Skip(char.IsAsciiDigit);
                    if (i < text.Length && text[i] == '.')
                    {
                        i++;
                        Skip(char.IsAsciiDigit);
                    }

                    int e = i + 1 < text.Length && text[i] is 'e' or 'E' ? i + (text[i + 1] is '+' or '-' ? 2 : 1) : -1;
                    if (e > 0 && e < text.Length && char.IsAsciiDigit(text[e]))
                    {
                        i = e;
                        Skip(char.IsAsciiDigit);
                    }
                }
            }
            else if (char.IsAsciiLetter(c) || c == '_')
            {
                kind = Kind.Ident;
                Skip(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_');
            }
            else
            {
                kind = Kind.Punct;
                i++;
            }

            tokens.Add(new Token(kind, text[start..i], startLine, lineStart));
            lineStart = false;
        }

        tokens.Add(new Token(Kind.End, string.Empty, line, true));
        return tokens;
    }

    private static bool TryParseUnsigned(string text, out ulong value)
        => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, Inv, out value)
            : ulong.TryParse(text, NumberStyles.None, Inv, out value);

    // ---- Reading ----

    public static void Read(Hnd db, string text, List<string> warnings) => new Reader(db, Tokenize(text), warnings).Run();

    private sealed class Reader(Hnd db, List<Token> tokens, List<string> warnings)
    {
        private readonly Dictionary<uint, MessageHnd> byRawId = [];
        private int pos;
        private MessageHnd? message; // the BO_ that following SG_ lines belong to

        private Token Peek => tokens[pos];

        /// <summary>At the end of a statement: ';', the end of the text, or a keyword that starts a line.</summary>
        private bool AtEnd => Peek.Kind == Kind.End || IsPunct(Peek, ';') || (Peek.LineStart && Peek.Kind == Kind.Ident && Keywords.Contains(Peek.Text));

        private Token Next() => Peek.Kind == Kind.End ? Peek : tokens[pos++];

        private void Warn(int line, string text) => warnings.Add("Warning (line " + line + "): " + text);

        private bool TryPunct(char c)
        {
            bool found = IsPunct(Peek, c);
            pos += found ? 1 : 0;
            return found;
        }

        private void Expect(char c)
        {
            if (!TryPunct(c))
                throw new ParseException(Peek.Line, "'" + c + "' expected");
        }

        private void EndStatement() => TryPunct(';');

        private void SkipStatement()
        {
            while (!AtEnd)
                Next();
            EndStatement();
        }

        private Token ReadIdent(string what)
            => Peek.Kind == Kind.Ident ? Next() : throw new ParseException(Peek.Line, "Identifier expected for " + what);

        private string ReadString(string what)
            => Peek.Kind == Kind.String ? Next().Text : throw new ParseException(Peek.Line, "String expected for " + what);

        private uint ReadUnsigned(string what)
        {
            if (Peek.Kind != Kind.Number || !TryParseUnsigned(Peek.Text, out ulong value) || value > uint.MaxValue)
                throw new ParseException(Peek.Line, "Number expected for " + what);
            Next();
            return (uint)value;
        }

        /// <summary>A signed number, as text (hex turned decimal).</summary>
        private string ReadNumberText(string what)
        {
            string sign = TryPunct('-') ? "-" : string.Empty;
            if (sign.Length == 0)
                TryPunct('+');
            if (Peek.Kind != Kind.Number)
                throw new ParseException(Peek.Line, "Number expected for " + what);
            string text = Next().Text;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && TryParseUnsigned(text, out ulong hex))
                text = hex.ToString(Inv);
            return sign + text;
        }

        private double ReadNumber(string what) => double.Parse(ReadNumberText(what), NumberStyles.Float, Inv);

        private int ReadInt(string what) => unchecked((int)(long)ReadNumber(what));

        /// <summary>An attribute value: a string, or a number (kept as text too).</summary>
        private (string Text, double Number, bool IsString) ReadValue()
        {
            if (Peek.Kind == Kind.String)
                return (Next().Text, 0, true);
            string text = ReadNumberText("attribute value");
            return (text, double.Parse(text, NumberStyles.Float, Inv), false);
        }

        public void Run()
        {
            while (Peek.Kind != Kind.End)
            {
                Token t = Next();
                if (t.Kind != Kind.Ident)
                    continue;
                switch (t.Text)
                {
                    case "VERSION": db.Version = ReadString("version"); break;
                    case "NS_": // the new-symbols list, up to BS_ (or BU_/BO_ when BS_ is missing)
                        while (Peek.Kind != Kind.End && !(Peek.Kind == Kind.Ident && Peek.Text is "BS_" or "BU_" or "BO_"))
                            Next();
                        break;
                    case "BS_":
                        while (!Peek.LineStart)
                            Next();
                        break;
                    case "BU_":
                        TryPunct(':');
                        while (Peek.Kind == Kind.Ident && !Keywords.Contains(Peek.Text))
                        {
                            string name = Next().Text;
                            if (!db.Nodes.Exists(n => n.Name == name))
                                AddNode(name);
                        }

                        break;
                    case "BO_": ReadMessage(); break;
                    case "SG_": ReadSignal(message ?? throw new ParseException(t.Line, "Signal outside of a message")); break;
                    case "BO_TX_BU_": ReadTransmitters(); break;
                    case "CM_": ReadComment(); break;
                    case "BA_DEF_": ReadAttributeDefinition(); break;
                    case "BA_DEF_DEF_": ReadAttributeDefault(); break;
                    case "BA_": ReadAttributeValue(); break;
                    case "VAL_": ReadValueTable(); break;
                    case "SIG_VALTYPE_": ReadSignalValueType(); break;
                    case "SG_MUL_VAL_": ReadMuxRanges(); break;
                    default: SkipStatement(); break; // VAL_TABLE_, EV_, BA_DEF_REL_, SIG_GROUP_ ...
                }
            }
        }

        private NodeHnd AddNode(string name)
        {
            Kvadblib.AddNode(db, out NodeHnd node);
            node.Name = name;
            return node;
        }

        /// <summary>A transmitter or receiver: a node missing from BU_ is added, with a warning.</summary>
        private NodeHnd NodeFor(Token t)
        {
            NodeHnd? node = db.Nodes.Find(n => n.Name == t.Text);
            if (node is not null)
                return node;
            Warn(t.Line, "Node not found: " + t.Text + " (added to the node list)");
            return AddNode(t.Text);
        }

        private MessageHnd? FindMessage(uint rawId, int line)
        {
            if (byRawId.TryGetValue(rawId, out MessageHnd? found))
                return found;
            Warn(line, "Message not found: " + rawId.ToString(Inv));
            return null;
        }

        private SignalHnd? FindSignal(uint rawId, Token name)
        {
            MessageHnd? owner = FindMessage(rawId, name.Line);
            SignalHnd? signal = owner?.Signals.Find(s => s.Name == name.Text);
            if (owner is not null && signal is null)
                Warn(name.Line, "Signal not found: " + name.Text);
            return signal;
        }

        private AttributeDefHnd? FindDefinition(string name, int line)
        {
            AttributeDefHnd? def = db.Definitions.Find(d => d.Name == name);
            if (def is null)
                Warn(line, "Attribute not found: " + name);
            return def;
        }

        // BO_ id name: dlc transmitter
        private void ReadMessage()
        {
            uint rawId = ReadUnsigned("message id");
            string name = ReadIdent("message name").Text;
            TryPunct(':');
            int dlc = ReadInt("message length");
            Kvadblib.AddMsg(db, out MessageHnd m);
            (m.Name, m.Id, m.Dlc) = (name, rawId & 0x7FFFFFFFu, dlc);
            m.Flags = (rawId & 0x80000000u) != 0 ? MESSAGE.kvMessageExtended : MESSAGE.kvMessageNone;
            if (Peek.Kind == Kind.Ident && !Peek.LineStart && Next() is { Text: not NoNode } sender)
                m.Senders.Add(NodeFor(sender));
            byRawId.TryAdd(rawId, m);
            message = m;
        }

        // SG_ name [M|mN|mNM] : start|length@order sign (factor,offset) [min|max] "unit" receivers
        private void ReadSignal(MessageHnd m)
        {
            var s = new SignalHnd { Name = ReadIdent("signal name").Text };
            if (Peek.Kind == Kind.Ident)
            {
                Token indicator = Next();
                Match match = MuxIndicator().Match(indicator.Text);
                Group value = match.Groups["value"];
                if (!match.Success || (value.Success && !int.TryParse(value.ValueSpan, NumberStyles.None, Inv, out s.MuxValue)))
                    throw new ParseException(indicator.Line, "Invalid multiplexer indicator " + indicator.Text);
                s.IsMultiplexor = match.Groups["mux"].Success;
            }

            Expect(':');
            int start = ReadInt("start bit");
            Expect('|');
            s.Length = ReadInt("signal length");
            Expect('@');
            Token order = Next(), sign = Next();
            if (order.Text is not ("0" or "1") || order.Kind != Kind.Number || !(IsPunct(sign, '+') || IsPunct(sign, '-')))
                throw new ParseException(order.Line, "Byte order and value type expected");
            s.Encoding = order.Text == "0" ? SignalEncoding.MOTOROLA : SignalEncoding.INTEL;
            s.StartBit = s.Encoding == SignalEncoding.MOTOROLA && s.Length > 1 ? MsbToLsb(start, s.Length) : start;
            s.Type = IsPunct(sign, '-') ? SignalType.SIGNED : SignalType.UNSIGNED;
            Expect('(');
            s.Factor = ReadNumber("factor");
            Expect(',');
            s.Offset = ReadNumber("offset");
            Expect(')');
            Expect('[');
            s.Minimum = ReadNumber("minimum");
            Expect('|');
            s.Maximum = ReadNumber("maximum");
            Expect(']');
            s.Unit = ReadString("unit");
            while (!Peek.LineStart && (Peek.Kind == Kind.Ident || IsPunct(Peek, ',')))
            {
                if (Next() is { Kind: Kind.Ident, Text: not NoNode } receiver)
                    AddOnce(s.Receivers, NodeFor(receiver));
            }

            m.Signals.Add(s);
        }

        // BO_TX_BU_ id : A,B;
        private void ReadTransmitters()
        {
            int line = Peek.Line;
            uint rawId = ReadUnsigned("message id");
            var names = new List<Token>();
            while (!AtEnd)
            {
                if (Next() is { Kind: Kind.Ident, Text: not NoNode } name)
                    names.Add(name);
            }

            EndStatement();
            MessageHnd? m = FindMessage(rawId, line);
            foreach (Token name in names)
            {
                NodeHnd node = NodeFor(name);
                if (m is not null)
                    AddOnce(m.Senders, node);
            }
        }

        // CM_ [BU_ node | BO_ id | SG_ id signal] "text";  (database and EV_ comments are not kept)
        private void ReadComment()
        {
            Token kind = Peek.Kind == Kind.Ident ? Next() : default;
            int line = Peek.Line;
            switch (kind.Text)
            {
                case "BU_":
                    Token name = ReadIdent("node name");
                    string nodeComment = ReadString("comment");
                    if (db.Nodes.Find(n => n.Name == name.Text) is { } node)
                        node.Comment = nodeComment;
                    else
                        Warn(name.Line, "Node not found: " + name.Text);
                    break;
                case "BO_":
                    uint rawId = ReadUnsigned("message id");
                    string messageComment = ReadString("comment");
                    FindMessage(rawId, line)?.Comment = messageComment;
                    break;
                case "SG_":
                    uint signalMessageId = ReadUnsigned("message id");
                    Token signal = ReadIdent("signal name");
                    string signalComment = ReadString("comment");
                    FindSignal(signalMessageId, signal)?.Comment = signalComment;
                    break;
                default:
                    SkipStatement();
                    return;
            }

            EndStatement();
        }

        // BA_DEF_ [BU_|BO_|SG_|EV_] "name" INT min max | HEX min max | FLOAT min max | STRING | ENUM "a","b";
        private void ReadAttributeDefinition()
        {
            var def = new AttributeDefHnd(db);
            if (Peek.Kind == Kind.Ident)
            {
                Token owner = Next();
                def.Owner = owner.Text switch
                {
                    "BU_" => AttributeOwner.NODE,
                    "BO_" => AttributeOwner.MESSAGE,
                    "SG_" => AttributeOwner.SIGNAL,
                    "EV_" => AttributeOwner.ENVVAR,
                    _ => throw new ParseException(owner.Line, "Attribute object type expected"),
                };
            }

            int line = Peek.Line;
            def.Name = ReadString("attribute name");
            Token type = ReadIdent("attribute value type");
            def.Type = type.Text switch
            {
                "INT" => AttributeType.INT,
                "HEX" => Hex,
                "FLOAT" => AttributeType.FLOAT,
                "STRING" => AttributeType.STRING,
                "ENUM" => AttributeType.ENUM,
                _ => throw new ParseException(type.Line, "Attribute value type expected"),
            };
            if (def.Type is AttributeType.INT or Hex)
                (def.Minimum, def.Maximum) = (AtEnd ? 0 : ReadInt("minimum"), AtEnd ? 0 : ReadInt("maximum"));
            else if (def.Type == AttributeType.FLOAT)
                (def.Minimum, def.Maximum) = (AtEnd ? 0 : (float)ReadNumber("minimum"), AtEnd ? 0 : (float)ReadNumber("maximum"));
            while (def.Type == AttributeType.ENUM && !AtEnd)
            {
                if (!TryPunct(','))
                    def.EnumValues[def.EnumValues.Count] = ReadString("enum value");
            }

            EndStatement();
            if (db.Definitions.Exists(d => d.Name == def.Name))
                Warn(line, "Attribute already defined: " + def.Name);
            else
                db.Definitions.Add(def);
        }

        /// <summary>Stores a value read for <paramref name="def"/>: ENUM values may be given by name or by number.</summary>
        private static void Store(AttributeDefHnd def, (string Text, double Number, bool IsString) value, ref double number, ref string text)
        {
            if (def.Type == AttributeType.STRING)
            {
                text = value.Text;
                return;
            }

            double parsed = value.Number;
            if (value.IsString && def.EnumValues.FirstOrDefault(e => e.Value == value.Text) is { Value: not null } named)
                parsed = named.Key;
            else if (value.IsString && !double.TryParse(value.Text, NumberStyles.Float, Inv, out parsed))
                parsed = 0;
            number = def.Type == AttributeType.FLOAT ? (float)parsed : unchecked((int)(long)parsed);
        }

        // BA_DEF_DEF_ "name" value;
        private void ReadAttributeDefault()
        {
            int line = Peek.Line;
            string name = ReadString("attribute name");
            var value = ReadValue();
            EndStatement();
            if (FindDefinition(name, line) is { } def)
                Store(def, value, ref def.Default, ref def.StringDefault);
        }

        // BA_ "name" [BU_ node | BO_ id | SG_ id signal | EV_ name] value;
        private void ReadAttributeValue()
        {
            int line = Peek.Line;
            string name = ReadString("attribute name");
            List<AttributeHnd>? target = db.Attributes;
            if (Peek.Kind == Kind.Ident)
            {
                Token kind = Next();
                switch (kind.Text)
                {
                    case "BU_":
                        Token node = ReadIdent("node name");
                        target = db.Nodes.Find(n => n.Name == node.Text)?.Attributes;
                        if (target is null)
                            Warn(node.Line, "Node not found: " + node.Text);
                        break;
                    case "BO_": target = FindMessage(ReadUnsigned("message id"), kind.Line)?.Attributes; break;
                    case "SG_": target = FindSignal(ReadUnsigned("message id"), ReadIdent("signal name"))?.Attributes; break;
                    case "EV_": // environment variables are not kept
                        ReadIdent("environment variable");
                        target = null;
                        break;
                    default: throw new ParseException(kind.Line, "Attribute object type expected");
                }
            }

            var value = ReadValue();
            EndStatement();
            if (FindDefinition(name, line) is not { } def || target is null)
                return;
            AttributeHnd? attribute = target.Find(a => a.Def == def);
            if (attribute is null)
                target.Add(attribute = new AttributeHnd(def, target));
            Store(def, value, ref attribute.Number, ref attribute.Text);
        }

        /// <summary>
        /// VAL_ id signal value "text" ...; Like kvaDbLib it reads non-negative decimal values only: at the first
        /// negative or hex value the rest of the statement is dropped, with a warning naming that entry's line.
        /// </summary>
        private void ReadValueTable()
        {
            if (Peek.Kind != Kind.Number) // value table of an environment variable: not kept
            {
                SkipStatement();
                return;
            }

            uint rawId = ReadUnsigned("message id");
            Token signal = ReadIdent("signal name");
            var entries = new List<EnumValueHnd>();
            while (!AtEnd)
            {
                TryPunct('+');
                if (Peek.Kind != Kind.Number || !ulong.TryParse(Peek.Text, NumberStyles.None, Inv, out ulong value) || value > uint.MaxValue)
                {
                    Warn(Peek.Line, "Number expected for signal value");
                    SkipStatement();
                    break;
                }

                Next();
                entries.Add(new EnumValueHnd(unchecked((int)(uint)value), ReadString("value description")));
            }

            EndStatement();
            if (FindSignal(rawId, signal) is { } s)
            {
                s.Values.Clear();
                s.Values.AddRange(entries);
            }
        }

        // SIG_VALTYPE_ id signal : 1;  (1 = Float32, 2 = Float64)
        private void ReadSignalValueType()
        {
            uint rawId = ReadUnsigned("message id");
            Token signal = ReadIdent("signal name");
            TryPunct(':');
            int type = ReadInt("signal value type");
            EndStatement();
            if (FindSignal(rawId, signal) is { } s && type is 1 or 2)
                s.Type = type == 1 ? SignalType.FLOATSINGLEPREC : SignalType.FLOATDOUBLEPREC;
        }

        // SG_MUL_VAL_ id signal selector 0-0, 2-3;
        private void ReadMuxRanges()
        {
            uint rawId = ReadUnsigned("message id");
            Token signal = ReadIdent("signal name"), selector = ReadIdent("multiplexor name");
            var ranges = new List<(long, long)>();
            while (!AtEnd)
            {
                if (TryPunct(','))
                    continue;
                long from = ReadUnsigned("multiplexor range");
                Expect('-');
                ranges.Add((from, ReadUnsigned("multiplexor range")));
            }

            EndStatement();
            if (FindSignal(rawId, signal) is { } s && FindSignal(rawId, selector) is { } mux)
            {
                s.Selector = mux;
                s.MuxRanges.Clear();
                s.MuxRanges.AddRange(ranges);
            }
        }
    }

    // ---- Writing ----

    /// <summary>Escapes a quote, and a backslash only before a quote, a backslash or the end: other backslashes stay as they are.</summary>
    private static string Quote(string text) => "\"" + QuoteEscapes().Replace(text, m => "\\" + m.Value) + "\"";

    private static string Num(double value) => value.ToString("R", Inv);

    private static string Flt(double value) => ((float)value).ToString("R", Inv);

    private static string Int(double value) => ((long)value).ToString(Inv);

    private static string Nodes(List<NodeHnd> nodes) => nodes.Count == 0 ? NoNode : string.Join(",", nodes.Select(n => n.Name));

    /// <summary>DBC enums are positional: gaps are filled so that each value keeps its number.</summary>
    private static List<string> EnumNames(AttributeDefHnd def)
        => [.. Enumerable.Range(0, def.EnumValues.Count == 0 ? 0 : def.EnumValues.Keys.Max() + 1).Select(i => def.EnumValues.GetValueOrDefault(i, "reserved"))];

    private static string Value(AttributeDefHnd def, double number, string text)
        => def.Type == AttributeType.STRING ? Quote(text) : def.Type == AttributeType.FLOAT ? Flt(number) : Int(number);

    /// <summary>An enum default is written as its name, or as its number when that name would find another value.</summary>
    private static string DefaultValue(AttributeDefHnd def)
    {
        if (def.Type != AttributeType.ENUM)
            return Value(def, def.Default, def.StringDefault);
        List<string> names = EnumNames(def);
        int index = (int)def.Default;
        return Quote(index >= 0 && index < names.Count && names.IndexOf(names[index]) == index ? names[index] : Int(index));
    }

    private static string Owner(AttributeOwner owner) => owner switch
    {
        AttributeOwner.NODE => "BU_ ",
        AttributeOwner.MESSAGE => "BO_ ",
        AttributeOwner.SIGNAL => "SG_ ",
        AttributeOwner.ENVVAR => "EV_ ",
        _ => string.Empty,
    };

    private static string TypeText(AttributeDefHnd def) => def.Type switch
    {
        AttributeType.FLOAT => "FLOAT " + Flt(def.Minimum) + " " + Flt(def.Maximum),
        AttributeType.STRING => "STRING",
        AttributeType.ENUM => "ENUM " + string.Join(",", EnumNames(def).Select(Quote)),
        _ => (def.Type == Hex ? "HEX " : "INT ") + Int(def.Minimum) + " " + Int(def.Maximum),
    };

    private static string SignalLine(SignalHnd s)
    {
        bool motorola = s.Encoding == SignalEncoding.MOTOROLA;
        string mux = (s.MuxValue >= 0 ? "m" + s.MuxValue.ToString(Inv) : string.Empty) + (s.IsMultiplexor ? "M" : string.Empty);
        int start = motorola && s.Length > 1 ? LsbToMsb(s.StartBit, s.Length) : s.StartBit;
        return FormattableString.Invariant($" SG_ {(mux.Length > 0 ? s.Name + " " + mux : s.Name)} : {start}|{s.Length}@{(motorola ? 0 : 1)}{(s.Type == SignalType.UNSIGNED ? '+' : '-')} ")
            + $"({Num(s.Factor)},{Num(s.Offset)}) [{Num(s.Minimum)}|{Num(s.Maximum)}] {Quote(s.Unit)} {Nodes(s.Receivers)}";
    }

    public static string Write(Hnd db)
    {
        var lines = new List<string> { "VERSION " + Quote(db.Version), string.Empty, "NS_ :" };
        lines.AddRange(NsNames.Select(name => "\t" + name));
        lines.AddRange([string.Empty, "BS_:", string.Empty, "BU_:" + string.Concat(db.Nodes.Select(n => " " + n.Name)), string.Empty]);
        var signals = db.Messages.SelectMany(m => m.Signals.Select(s => (Id: m.RawId.ToString(Inv), s))).ToList();
        foreach (MessageHnd m in db.Messages)
        {
            lines.Add($"BO_ {m.RawId.ToString(Inv)} {m.Name}: {m.Dlc.ToString(Inv)} {(m.Senders.Count > 0 ? m.Senders[0].Name : NoNode)}");
            lines.AddRange(m.Signals.Select(SignalLine));
            lines.Add(string.Empty);
        }

        lines.AddRange(db.Messages.Where(m => m.Senders.Count > 1).Select(m => $"BO_TX_BU_ {m.RawId.ToString(Inv)} : {Nodes(m.Senders)};"));
        lines.AddRange(db.Nodes.Where(n => n.Comment.Length > 0).Select(n => $"CM_ BU_ {n.Name} {Quote(n.Comment)};"));
        lines.AddRange(db.Messages.Where(m => m.Comment.Length > 0).Select(m => $"CM_ BO_ {m.RawId.ToString(Inv)} {Quote(m.Comment)};"));
        lines.AddRange(signals.Where(x => x.s.Comment.Length > 0).Select(x => $"CM_ SG_ {x.Id} {x.s.Name} {Quote(x.s.Comment)};"));
        lines.AddRange(db.Definitions.Select(d => $"BA_DEF_ {Owner(d.Owner)}{Quote(d.Name)} {TypeText(d)};"));
        lines.AddRange(db.Definitions.Select(d => $"BA_DEF_DEF_ {Quote(d.Name)} {DefaultValue(d)};"));
        var values = db.Attributes.Select(a => (Target: string.Empty, a))
            .Concat(db.Nodes.SelectMany(n => n.Attributes.Select(a => (Target: $"BU_ {n.Name} ", a))))
            .Concat(db.Messages.SelectMany(m => m.Attributes.Select(a => (Target: $"BO_ {m.RawId.ToString(Inv)} ", a))))
            .Concat(signals.SelectMany(x => x.s.Attributes.Select(a => (Target: $"SG_ {x.Id} {x.s.Name} ", a))));
        lines.AddRange(values.Select(x => $"BA_ {Quote(x.a.Def.Name)} {x.Target}{Value(x.a.Def, x.a.Number, x.a.Text)};"));
        lines.AddRange(signals.Where(x => x.s.Values.Count > 0).Select(x =>
            $"VAL_ {x.Id} {x.s.Name} {string.Join(" ", x.s.Values.Select(v => v.Value.ToString(Inv) + " " + Quote(v.Text)))} ;"));
        lines.AddRange(signals.Where(x => x.s.Type is SignalType.FLOATSINGLEPREC or SignalType.FLOATDOUBLEPREC).Select(x =>
            $"SIG_VALTYPE_ {x.Id} {x.s.Name} : {(x.s.Type == SignalType.FLOATSINGLEPREC ? "1" : "2")};"));
        lines.AddRange(signals.Where(x => x.s.Selector is not null && x.s.MuxRanges.Count > 0).Select(x =>
            $"SG_MUL_VAL_ {x.Id} {x.s.Name} {x.s.Selector!.Name} {string.Join(", ", x.s.MuxRanges.Select(r => r.From.ToString(Inv) + "-" + r.To.ToString(Inv)))};"));
        lines.Add(string.Empty);
        return string.Join("\r\n", lines);
    }
}
