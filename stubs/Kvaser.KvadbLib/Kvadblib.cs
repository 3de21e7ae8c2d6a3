// Stand-in for Kvaser's kvaDbLib .NET wrapper (Kvaser.KvadbLib.Kvadblib), written from its callers in
// src/backend/Interop (KvaDbLibSdkReader, KvaDbLibSdkWriter, KvaDbLibMuxState), not from Kvaser's library.
// The database lives in memory; the handle classes are the model objects themselves. DbcText.cs reads and
// writes the DBC text. Enum values are this stand-in's own.
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Kvaser.KvadbLib;

public static class Kvadblib
{
    public enum Status
    {
        OK = 0,
        Err_Param = -1,
        Err_NoMsg = -2,
        Err_NoSignal = -3,
        Err_NoNode = -4,
        Err_NoAttrib = -5,
        Err_DbFileOpen = -6,
        Err_DbFileParse = -7,
    }

    [Flags]
    public enum DATABASE { kvDatabaseCAN = 0, IS_J1939 = 1 }

    [Flags]
    public enum MESSAGE { kvMessageNone = 0, kvMessageExtended = 1, IS_J1939 = 2 }

    /// <summary>Value 2 is HEX; it has no name here, callers cast <c>(AttributeType)2</c>.</summary>
    public enum AttributeType { INT = 1, FLOAT = 3, ENUM = 4, STRING = 5 }

    public enum AttributeOwner { DB = 1, MESSAGE = 2, NODE = 3, SIGNAL = 4, ENVVAR = 5 }

    public enum SignalEncoding { INTEL = 0, MOTOROLA = 1 }

    public enum SignalType { SIGNED = 1, UNSIGNED = 2, FLOATSINGLEPREC = 3, FLOATDOUBLEPREC = 4 }

    internal const AttributeType Hex = (AttributeType)2;

    // ---- Handles: the in-memory model. `handle` is non-zero while the object is live. ----

    private static long lastHandle;

    private static IntPtr NewHandle() => (IntPtr)Interlocked.Increment(ref lastHandle);

    public sealed class Hnd
    {
        public IntPtr handle = NewHandle();
        internal string Name = string.Empty, Version = string.Empty;
        internal DATABASE Flags;
        internal readonly List<NodeHnd> Nodes = [];
        internal readonly List<MessageHnd> Messages = [];
        internal readonly List<AttributeDefHnd> Definitions = [];
        internal readonly List<AttributeHnd> Attributes = [];
        internal int MessageCursor;

        internal Hnd() { }

        internal void Clear()
        {
            (Name, Version, Flags, MessageCursor) = (string.Empty, string.Empty, DATABASE.kvDatabaseCAN, 0);
            Nodes.Clear();
            Messages.Clear();
            Definitions.Clear();
            Attributes.Clear();
        }
    }

    public sealed class NodeHnd
    {
        public IntPtr handle = NewHandle();
        internal string Name = string.Empty, Comment = string.Empty;
        internal readonly List<AttributeHnd> Attributes = [];

        internal NodeHnd() { }
    }

    public sealed class MessageHnd
    {
        public IntPtr handle = NewHandle();
        internal readonly Hnd Db;
        internal string Name = string.Empty, Comment = string.Empty;
        internal uint Id; // without the extended-frame bit 31
        internal MESSAGE Flags;
        internal int Dlc;
        internal readonly List<NodeHnd> Senders = [];
        internal readonly List<SignalHnd> Signals = [];
        internal readonly List<AttributeHnd> Attributes = [];
        internal int SignalCursor, SenderCursor;

        internal MessageHnd(Hnd db) => Db = db;

        internal bool Extended => (Flags & MESSAGE.kvMessageExtended) != 0;

        /// <summary>The id as DBC text writes it: bit 31 set for an extended frame.</summary>
        internal uint RawId => Extended ? Id | 0x80000000u : Id;

        /// <summary>The message's value of a numeric attribute, or the definition's default.</summary>
        internal double? Effective(string name) => FindAttribute(Attributes, name)?.Number ?? Db.Definitions.Find(d => d.Name == name)?.Default;
    }

    public sealed class SignalHnd
    {
        public IntPtr handle = NewHandle();
        internal string Name = string.Empty, Unit = string.Empty, Comment = string.Empty;
        internal int StartBit, Length; // StartBit is the least significant bit, for Motorola signals too
        internal SignalEncoding Encoding = SignalEncoding.INTEL;
        internal SignalType Type = SignalType.UNSIGNED;
        internal double Factor = 1, Offset, Minimum, Maximum;
        internal readonly List<NodeHnd> Receivers = [];
        internal readonly List<EnumValueHnd> Values = [];
        internal int ValueCursor;
        internal bool IsMultiplexor; // "M"
        internal int MuxValue = -1; // N of "mN"; negative when the signal depends on no multiplexor value
        internal SignalHnd? Selector; // explicit selector (SG_MUL_VAL_)
        internal readonly List<(long From, long To)> MuxRanges = [];
        internal readonly List<AttributeHnd> Attributes = [];

        internal SignalHnd() { }
    }

    public sealed class EnumValueHnd
    {
        public IntPtr handle = NewHandle();
        internal readonly int Value;
        internal readonly string Text;

        internal EnumValueHnd(int value, string text) => (Value, Text) = (value, text);
    }

    public sealed class AttributeDefHnd
    {
        public IntPtr handle = NewHandle();
        internal readonly Hnd Db;
        internal string Name = string.Empty, StringDefault = string.Empty;
        internal AttributeType Type = AttributeType.INT;
        internal AttributeOwner Owner = AttributeOwner.DB;
        internal double Minimum, Maximum, Default; // Default: INT/HEX/FLOAT value or ENUM index
        internal readonly SortedDictionary<int, string> EnumValues = [];
        internal int EnumCursor;

        internal AttributeDefHnd(Hnd db) => Db = db;
    }

    public sealed class AttributeHnd
    {
        public IntPtr handle = NewHandle();
        internal readonly AttributeDefHnd Def;
        internal readonly List<AttributeHnd> Owner; // the list this value sits in, for GetNextAttribute
        internal double Number; // INT/HEX/FLOAT value or ENUM index
        internal string Text;

        internal AttributeHnd(AttributeDefHnd def, List<AttributeHnd> owner) => (Def, Owner, Number, Text) = (def, owner, def.Default, def.StringDefault);
    }

    // ---- Helpers ----

    [ThreadStatic] private static List<string>? lastWarnings;
    [ThreadStatic] private static string? lastError;

    private static Status Live(object? h) => h is null ? Status.Err_Param : Status.OK;

    /// <summary><paramref name="missing"/> when a list ends or a name is not found; Err_Param for a null handle.</summary>
    private static Status Missing(object? h, Status missing) => h is null ? Status.Err_Param : missing;

    private static Status Set<T>(T? h, Action<T> set) where T : class
    {
        if (h is not null)
            set(h);

        return Live(h);
    }

    private static Status Get<T, V>(T? h, out V value, Func<T, V> get, V fallback) where T : class
    {
        value = h is null ? fallback : get(h);
        return Live(h);
    }

    /// <summary>Hands out <paramref name="found"/>, or returns <paramref name="missing"/> when there is none.</summary>
    private static Status Found<T>(T? found, out T item, Status missing) where T : class
    {
        item = found!;
        return found is null ? missing : Status.OK;
    }

    /// <summary>As <see cref="Found{T}"/> for the ref forms, which keep the caller's value when there is none.</summary>
    private static Status Advance<T>(T? found, [AllowNull] ref T item, Status missing) where T : class
    {
        if (found is null)
            return missing;

        item = found;
        return Status.OK;
    }

    private static T? Step<T>(List<T> list, ref int cursor) where T : class => cursor < list.Count ? list[cursor++] : null;

    private static T? After<T>(List<T>? list, T? current) where T : class
    {
        int index = list is null || current is null ? -1 : list.IndexOf(current);
        return index >= 0 && index + 1 < list!.Count ? list[index + 1] : null;
    }

    internal static void AddOnce<T>(List<T> list, T item)
    {
        if (!list.Contains(item))
            list.Add(item);
    }

    internal static AttributeHnd? FindAttribute(List<AttributeHnd>? list, string name) => list?.Find(a => a.Def.Name == name);

    /// <summary>A new value of <paramref name="def"/> in the list; null when the object already has one.</summary>
    private static AttributeHnd? AddAttr(List<AttributeHnd>? list, AttributeDefHnd? def)
    {
        if (list is null || def is null || list.Exists(a => a.Def == def))
            return null;

        list.Add(new AttributeHnd(def, list));
        return list[^1];
    }

    // ---- Database ----

    public static Status Open(out Hnd hnd)
    {
        hnd = new Hnd();
        return Status.OK;
    }

    public static Status Create(Hnd hnd, string name, string? filename) => Set(hnd, db =>
    {
        db.Clear();
        db.Name = name ?? string.Empty;
    });

    public static Status Close(Hnd hnd) => Set(hnd, db =>
    {
        db.Clear();
        db.handle = IntPtr.Zero;
    });

    public static Status ReadFile(Hnd hnd, string path)
    {
        var warnings = new List<string>();
        (lastWarnings, lastError) = (warnings, string.Empty);
        if (hnd is null)
            return Status.Err_Param;

        string text;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            lastError = "Error: cannot read " + path + ": " + ex.Message;
            return Status.Err_DbFileOpen;
        }

        hnd.Clear();
        try
        {
            DbcText.Read(hnd, text, warnings);
            return Status.OK;
        }
        catch (DbcText.ParseException ex)
        {
            hnd.Clear();
            lastError = "Error (line " + ex.Line + "): " + ex.Message;
            return Status.Err_DbFileParse;
        }
    }

    /// <summary>Writes UTF-8 (no BOM) DBC text that ReadFile reads back into the same database.</summary>
    public static Status WriteFile(Hnd hnd, string path)
    {
        if (hnd is null)
            return Status.Err_Param;

        try
        {
            File.WriteAllText(path, DbcText.Write(hnd), new UTF8Encoding(false));
            return Status.OK;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Status.Err_DbFileOpen;
        }
    }

    public static Status GetLastParseWarningCount(out int count)
    {
        count = lastWarnings?.Count ?? 0;
        return Status.OK;
    }

    /// <summary>The last ReadFile's warnings, one a line.</summary>
    public static Status GetLastParseWarning(out string warning)
    {
        warning = string.Join("\n", lastWarnings ?? []);
        return Status.OK;
    }

    public static Status GetLastParseError(out string error)
    {
        error = lastError ?? string.Empty;
        return Status.OK;
    }

    /// <summary>J1939 when set so, or when the ProtocolType attribute (or its default) is "J1939".</summary>
    public static Status GetFlags(Hnd hnd, ref DATABASE flags)
    {
        if (hnd is null)
            return Status.Err_Param;

        string protocol = FindAttribute(hnd.Attributes, "ProtocolType")?.Text
            ?? hnd.Definitions.Find(d => d.Name == "ProtocolType")?.StringDefault ?? string.Empty;
        flags = hnd.Flags | (protocol.Trim().Equals("J1939", StringComparison.OrdinalIgnoreCase) ? DATABASE.IS_J1939 : 0);
        return Status.OK;
    }

    public static Status SetFlags(Hnd hnd, DATABASE flags) => Set(hnd, db => db.Flags = flags);

    // ---- Nodes ----

    public static Status AddNode(Hnd hnd, out NodeHnd nh)
    {
        NodeHnd node = nh = new NodeHnd();
        return Set(hnd, db => db.Nodes.Add(node));
    }

    public static Status GetFirstNode(Hnd hnd, out NodeHnd nh) => Found(hnd?.Nodes.FirstOrDefault(), out nh, Missing(hnd, Status.Err_NoNode));

    public static Status GetNextNode(Hnd hnd, [AllowNull] ref NodeHnd nh) => Advance<NodeHnd>(After(hnd?.Nodes, nh), ref nh, Missing(hnd, Status.Err_NoNode));

    public static Status GetNodeName(NodeHnd nh, ref string? name)
    {
        name = nh?.Name ?? name;
        return Live(nh);
    }

    public static Status SetNodeName(NodeHnd nh, string name) => Set(nh, n => n.Name = name ?? string.Empty);

    public static Status GetNodeComment(NodeHnd nh, ref string comment)
    {
        comment = nh?.Comment ?? comment;
        return Live(nh);
    }

    public static Status SetNodeComment(NodeHnd nh, string comment) => Set(nh, n => n.Comment = comment ?? string.Empty);

    // ---- Messages ----

    public static Status AddMsg(Hnd hnd, out MessageHnd mh)
    {
        mh = null!;
        if (hnd is null)
            return Status.Err_Param;

        hnd.Messages.Add(mh = new MessageHnd(hnd));
        return Status.OK;
    }

    public static Status GetFirstMsg(Hnd hnd, out MessageHnd mh)
    {
        _ = Set(hnd, db => db.MessageCursor = 0);
        return GetNextMsg(hnd, out mh);
    }

    public static Status GetNextMsg(Hnd hnd, out MessageHnd mh)
        => Found(hnd is null ? null : Step(hnd.Messages, ref hnd.MessageCursor), out mh, Missing(hnd, Status.Err_NoMsg));

    public static Status GetMsgName(MessageHnd mh, out string name) => Get(mh, out name, m => m.Name, string.Empty);
    public static Status SetMsgName(MessageHnd mh, string name) => Set(mh, m => m.Name = name ?? string.Empty);

    /// <summary>The id without the extended-frame bit.</summary>
    public static Status GetMsgIdEx(MessageHnd mh, out int id) => Get(mh, out id, m => unchecked((int)m.Id), 0);

    public static Status SetMsgId(MessageHnd mh, int id, MESSAGE flags) => Set(mh, m =>
    {
        m.Id = unchecked((uint)id) & 0x7FFFFFFFu;
        m.Flags = (m.Flags & ~MESSAGE.kvMessageExtended) | (flags & MESSAGE.kvMessageExtended);
    });

    public static Status GetMsgDlc(MessageHnd mh, out int dlc) => Get(mh, out dlc, m => m.Dlc, 0);
    public static Status SetMsgDlc(MessageHnd mh, int dlc) => Set(mh, m => m.Dlc = dlc);

    /// <summary>J1939 when set so, or when the message's VFrameFormat (or its default) is 3 (J1939PG).</summary>
    public static Status GetMsgFlags(MessageHnd mh, out MESSAGE flags)
        => Get(mh, out flags, m => m.Flags | (m.Effective("VFrameFormat") == 3 ? MESSAGE.IS_J1939 : 0), MESSAGE.kvMessageNone);

    public static Status SetMsgFlags(MessageHnd mh, MESSAGE flags) => Set(mh, m => m.Flags = flags);

    /// <summary>0x4 extended frame, 0x10000 CAN FD (VFrameFormat 14 or 15), 0x20000 BRS (a CAN FD frame with CANFD_BRS 1); attribute or default.</summary>
    public static Status GetCanMsgFlags(MessageHnd mh, out int flags) => Get(mh, out flags, m =>
        (m.Extended ? 0x0004 : 0) | (m.Effective("VFrameFormat") is 14 or 15 ? 0x10000 | (m.Effective("CANFD_BRS") == 1 ? 0x20000 : 0) : 0), 0);

    public static Status GetMsgComment(MessageHnd mh, out string comment) => Get(mh, out comment, m => m.Comment, string.Empty);
    public static Status SetMsgComment(MessageHnd mh, string comment) => Set(mh, m => m.Comment = comment ?? string.Empty);

    /// <summary>The message's multiplexor: its plain "M" signal.</summary>
    public static Status GetMsgMux(MessageHnd mh, out SignalHnd sh)
        => Found(mh?.Signals.Find(s => s.IsMultiplexor && s.MuxValue < 0), out sh, Missing(mh, Status.Err_NoSignal));

    public static Status SetMsgSendNode(MessageHnd mh, NodeHnd nh) => nh is null ? Status.Err_Param : Set(mh, m =>
    {
        m.Senders.Clear();
        m.Senders.Add(nh);
    });

    public static Status AddMsgSendNode(MessageHnd mh, NodeHnd nh)
        => nh is null ? Status.Err_Param : Set(mh, m => AddOnce(m.Senders, nh));

    public static Status GetFirstMsgSendNode(MessageHnd mh, out NodeHnd nh)
    {
        _ = Set(mh, m => m.SenderCursor = 0);
        nh = null!;
        return GetNextMsgSendNode(mh, ref nh);
    }

    public static Status GetNextMsgSendNode(MessageHnd mh, [AllowNull] ref NodeHnd nh)
        => Advance<NodeHnd>(mh is null ? null : Step(mh.Senders, ref mh.SenderCursor), ref nh, Missing(mh, Status.Err_NoNode));

    // ---- Signals ----

    public static Status AddSignal(MessageHnd mh, out SignalHnd sh)
    {
        SignalHnd signal = sh = new SignalHnd();
        return Set(mh, m => m.Signals.Add(signal));
    }

    public static Status GetFirstSignal(MessageHnd mh, out SignalHnd sh)
    {
        _ = Set(mh, m => m.SignalCursor = 0);
        return GetNextSignal(mh, out sh);
    }

    public static Status GetNextSignal(MessageHnd mh, out SignalHnd sh)
        => Found(mh is null ? null : Step(mh.Signals, ref mh.SignalCursor), out sh, Missing(mh, Status.Err_NoSignal));

    public static Status GetSignalName(SignalHnd sh, out string name) => Get(sh, out name, s => s.Name, string.Empty);
    public static Status SetSignalName(SignalHnd sh, string name) => Set(sh, s => s.Name = name ?? string.Empty);

    /// <summary>The start bit is the least significant bit, for Motorola signals too.</summary>
    public static Status GetSignalValueSize(SignalHnd sh, out int startBit, out int length)
    {
        (startBit, length) = sh is null ? (0, 0) : (sh.StartBit, sh.Length);
        return Live(sh);
    }

    public static Status SetSignalValueSize(SignalHnd sh, int startBit, int length) => Set(sh, s => (s.StartBit, s.Length) = (startBit, length));

    public static Status GetSignalEncoding(SignalHnd sh, out SignalEncoding encoding) => Get(sh, out encoding, s => s.Encoding, SignalEncoding.INTEL);
    public static Status SetSignalEncoding(SignalHnd sh, SignalEncoding encoding) => Set(sh, s => s.Encoding = encoding);

    public static Status GetSignalRepresentationType(SignalHnd sh, out SignalType type) => Get(sh, out type, s => s.Type, SignalType.UNSIGNED);
    public static Status SetSignalRepresentationType(SignalHnd sh, SignalType type) => Set(sh, s => s.Type = type);

    public static Status GetSignalValueScaling(SignalHnd sh, out double factor, out double offset)
    {
        (factor, offset) = sh is null ? (1, 0) : (sh.Factor, sh.Offset);
        return Live(sh);
    }

    public static Status SetSignalValueScaling(SignalHnd sh, double factor, double offset) => Set(sh, s => (s.Factor, s.Offset) = (factor, offset));

    public static Status GetSignalValueLimits(SignalHnd sh, out double minimum, out double maximum)
    {
        (minimum, maximum) = sh is null ? (0, 0) : (sh.Minimum, sh.Maximum);
        return Live(sh);
    }

    public static Status SetSignalValueLimits(SignalHnd sh, double minimum, double maximum) => Set(sh, s => (s.Minimum, s.Maximum) = (minimum, maximum));

    public static Status GetSignalUnit(SignalHnd sh, out string unit) => Get(sh, out unit, s => s.Unit, string.Empty);
    public static Status SetSignalUnit(SignalHnd sh, string unit) => Set(sh, s => s.Unit = unit ?? string.Empty);

    public static Status GetSignalComment(SignalHnd sh, out string comment) => Get(sh, out comment, s => s.Comment, string.Empty);
    public static Status SetSignalComment(SignalHnd sh, string comment) => Set(sh, s => s.Comment = comment ?? string.Empty);

    public static Status AddReceiveNodeToSignal(SignalHnd sh, NodeHnd nh)
        => nh is null ? Status.Err_Param : Set(sh, s => AddOnce(s.Receivers, nh));

    /// <summary>OK when the node receives the signal, Err_NoNode when it does not.</summary>
    public static Status SignalContainsReceiveNode(SignalHnd sh, NodeHnd nh)
        => sh is null || nh is null ? Status.Err_Param : sh.Receivers.Contains(nh) ? Status.OK : Status.Err_NoNode;

    public static Status AddEnumValue(SignalHnd sh, int value, string text) => Set(sh, s => s.Values.Add(new EnumValueHnd(value, text ?? string.Empty)));

    public static Status GetFirstEnumValuePair(SignalHnd sh, out EnumValueHnd eh, out int value, out string text)
    {
        _ = Set(sh, s => s.ValueCursor = 0);
        return GetNextEnumValuePair(sh, out eh, out value, out text);
    }

    /// <summary>The signal's next value table entry, in the order added; Err_NoAttrib after the last.</summary>
    public static Status GetNextEnumValuePair(SignalHnd sh, out EnumValueHnd eh, out int value, out string text)
    {
        Status status = Found(sh is null ? null : Step(sh.Values, ref sh.ValueCursor), out eh, Missing(sh, Status.Err_NoAttrib));
        (value, text) = status == Status.OK ? (eh.Value, eh.Text) : (0, string.Empty);
        return status;
    }

    /// <summary>isMultiplexor: an "M" signal; muxValue: N of "mN", negative when the signal depends on no value.</summary>
    public static Status GetSignalMuxState(SignalHnd sh, out bool isMultiplexor, out int muxValue)
    {
        (isMultiplexor, muxValue) = sh is null ? (false, -1) : (sh.IsMultiplexor, sh.MuxValue);
        return Live(sh);
    }

    public static Status SetSignalMuxState(SignalHnd sh, bool isMultiplexor, int muxValue)
        => Set(sh, s => (s.IsMultiplexor, s.MuxValue) = (isMultiplexor, Math.Max(muxValue, -1)));

    /// <summary>The signal's explicit multiplexor (SG_MUL_VAL_); Err_NoSignal when it has none.</summary>
    public static Status GetSignalMux(SignalHnd sh, out SignalHnd mux) => Found(sh?.Selector, out mux, Missing(sh, Status.Err_NoSignal));
    public static Status SetSignalMux(SignalHnd sh, SignalHnd mux) => mux is null ? Status.Err_Param : Set(sh, s => s.Selector = mux);

    public static Status ClearSignalMuxRanges(SignalHnd sh) => Set(sh, s => s.MuxRanges.Clear());

    public static Status AddSignalMuxRange(SignalHnd sh, long from, long to)
        => from < 0 || to < from ? Status.Err_Param : Set(sh, s => s.MuxRanges.Add((from, to)));

    public static Status GetSignalMuxRangeCount(SignalHnd sh, out int count) => Get(sh, out count, s => s.MuxRanges.Count, 0);

    public static Status GetSignalMuxRange(SignalHnd sh, int index, ref long from, ref long to)
    {
        if (sh is null || index < 0 || index >= sh.MuxRanges.Count)
            return Status.Err_Param;

        (from, to) = sh.MuxRanges[index];
        return Status.OK;
    }

    // ---- Attribute definitions ----

    public static Status AddAttributeDefinition(Hnd hnd, out AttributeDefHnd adh)
    {
        adh = null!;
        if (hnd is null)
            return Status.Err_Param;

        hnd.Definitions.Add(adh = new AttributeDefHnd(hnd));
        return Status.OK;
    }

    public static Status GetFirstAttributeDefinition(Hnd hnd, out AttributeDefHnd adh)
        => Found(hnd?.Definitions.FirstOrDefault(), out adh, Missing(hnd, Status.Err_NoAttrib));

    public static Status GetNextAttributeDefinition(AttributeDefHnd adh, [AllowNull] ref AttributeDefHnd next)
        => Advance<AttributeDefHnd>(After(adh?.Db.Definitions, adh), ref next, Missing(adh, Status.Err_NoAttrib));

    public static Status GetAttributeDefinitionByName(Hnd hnd, string name, out AttributeDefHnd adh)
        => Found(hnd?.Definitions.Find(d => d.Name == name), out adh, Missing(hnd, Status.Err_NoAttrib));

    public static Status GetAttributeDefinitionName(AttributeDefHnd adh, out string name) => Get(adh, out name, d => d.Name, string.Empty);
    public static Status SetAttributeDefinitionName(AttributeDefHnd adh, string name) => Set(adh, d => d.Name = name ?? string.Empty);

    public static Status GetAttributeDefinitionType(AttributeDefHnd adh, out AttributeType type) => Get(adh, out type, d => d.Type, AttributeType.INT);
    public static Status SetAttributeDefinitionType(AttributeDefHnd adh, AttributeType type) => Set(adh, d => d.Type = type);

    public static Status GetAttributeDefinitionOwner(AttributeDefHnd adh, ref AttributeOwner owner)
    {
        owner = adh?.Owner ?? owner;
        return Live(adh);
    }

    public static Status SetAttributeDefinitionOwner(AttributeDefHnd adh, AttributeOwner owner) => Set(adh, d => d.Owner = owner);

    public static Status GetAttributeDefinitionInt(AttributeDefHnd adh, out int defaultValue, out int minimum, out int maximum)
    {
        (defaultValue, minimum, maximum) = adh is null ? (0, 0, 0) : ((int)adh.Default, (int)adh.Minimum, (int)adh.Maximum);
        return Live(adh);
    }

    public static Status SetAttributeDefinitionInt(AttributeDefHnd adh, int defaultValue, int minimum, int maximum)
        => Set(adh, d => (d.Default, d.Minimum, d.Maximum) = (defaultValue, minimum, maximum));

    public static Status GetAttributeDefinitionFloat(AttributeDefHnd adh, out float defaultValue, out float minimum, out float maximum)
    {
        (defaultValue, minimum, maximum) = adh is null ? (0, 0, 0) : ((float)adh.Default, (float)adh.Minimum, (float)adh.Maximum);
        return Live(adh);
    }

    public static Status SetAttributeDefinitionFloat(AttributeDefHnd adh, float defaultValue, float minimum, float maximum)
        => Set(adh, d => (d.Default, d.Minimum, d.Maximum) = (defaultValue, minimum, maximum));

    public static Status GetAttributeDefinitionString(AttributeDefHnd adh, out string defaultValue) => Get(adh, out defaultValue, d => d.StringDefault, string.Empty);
    public static Status SetAttributeDefinitionString(AttributeDefHnd adh, string defaultValue) => Set(adh, d => d.StringDefault = defaultValue ?? string.Empty);

    public static Status GetAttributeDefinitionEnumeration(AttributeDefHnd adh, out int defaultValue) => Get(adh, out defaultValue, d => (int)d.Default, 0);
    public static Status SetAttributeDefinitionEnumDefault(AttributeDefHnd adh, int defaultValue) => Set(adh, d => d.Default = defaultValue);

    /// <summary>Adds (or renames) the entry with this value; DBC enums are positional, so values start at 0.</summary>
    public static Status AddAttributeDefinitionEnum(AttributeDefHnd adh, string name, int value)
        => value < 0 ? Status.Err_Param : Set(adh, d => d.EnumValues[value] = name ?? string.Empty);

    public static Status GetAttributeDefinitionEnumFirst(AttributeDefHnd adh, out int value, out string name)
    {
        (value, name) = (0, string.Empty);
        _ = Set(adh, d => d.EnumCursor = 0);
        return GetAttributeDefinitionEnumNext(adh, ref value, ref name);
    }

    /// <summary>The definition's next enum entry, by value; Err_NoAttrib after the last.</summary>
    public static Status GetAttributeDefinitionEnumNext(AttributeDefHnd adh, ref int value, [AllowNull] ref string name)
    {
        if (adh is null || adh.EnumCursor >= adh.EnumValues.Count)
            return Missing(adh, Status.Err_NoAttrib);

        (value, name) = adh.EnumValues.ElementAt(adh.EnumCursor++);
        return Status.OK;
    }

    // ---- Attribute values: Add* fails when the object already has that attribute ----

    public static Status AddAttribute(Hnd hnd, AttributeDefHnd adh, out AttributeHnd ah) => Found(AddAttr(hnd?.Attributes, adh), out ah, Status.Err_Param);

    public static Status AddMsgAttribute(MessageHnd mh, AttributeDefHnd adh, out AttributeHnd ah) => Found(AddAttr(mh?.Attributes, adh), out ah, Status.Err_Param);

    public static Status AddNodeAttribute(NodeHnd nh, AttributeDefHnd adh, [AllowNull] ref AttributeHnd ah) => Advance<AttributeHnd>(AddAttr(nh?.Attributes, adh), ref ah, Status.Err_Param);

    public static Status AddSignalAttribute(SignalHnd sh, AttributeDefHnd adh, [AllowNull] ref AttributeHnd ah) => Advance<AttributeHnd>(AddAttr(sh?.Attributes, adh), ref ah, Status.Err_Param);

    public static Status GetAttributeByName(Hnd hnd, string name, out AttributeHnd ah)
        => Found(FindAttribute(hnd?.Attributes, name), out ah, Missing(hnd, Status.Err_NoAttrib));

    public static Status GetMsgAttributeByName(MessageHnd mh, string name, out AttributeHnd ah)
        => Found(FindAttribute(mh?.Attributes, name), out ah, Missing(mh, Status.Err_NoAttrib));

    public static Status GetNodeAttributeByName(NodeHnd nh, string name, [AllowNull] ref AttributeHnd ah)
        => Advance<AttributeHnd>(FindAttribute(nh?.Attributes, name), ref ah, Missing(nh, Status.Err_NoAttrib));

    public static Status GetSignalAttributeByName(SignalHnd sh, string name, out AttributeHnd ah)
        => Found(FindAttribute(sh?.Attributes, name), out ah, Missing(sh, Status.Err_NoAttrib));

    public static Status GetFirstAttribute(Hnd hnd, out AttributeHnd ah) => Found(hnd?.Attributes.FirstOrDefault(), out ah, Missing(hnd, Status.Err_NoAttrib));

    public static Status GetFirstMsgAttribute(MessageHnd mh, out AttributeHnd ah) => Found(mh?.Attributes.FirstOrDefault(), out ah, Missing(mh, Status.Err_NoAttrib));

    public static Status GetFirstNodeAttribute(NodeHnd nh, out AttributeHnd ah) => Found(nh?.Attributes.FirstOrDefault(), out ah, Missing(nh, Status.Err_NoAttrib));

    public static Status GetFirstSignalAttribute(SignalHnd sh, out AttributeHnd ah) => Found(sh?.Attributes.FirstOrDefault(), out ah, Missing(sh, Status.Err_NoAttrib));

    /// <summary>The attribute after <paramref name="ah"/> on the same object; Err_NoAttrib after the last.</summary>
    public static Status GetNextAttribute(AttributeHnd ah, [AllowNull] ref AttributeHnd next) => Advance<AttributeHnd>(After(ah?.Owner, ah), ref next, Missing(ah, Status.Err_NoAttrib));

    public static Status GetAttributeName(AttributeHnd ah, out string name) => Get(ah, out name, a => a.Def.Name, string.Empty);

    public static Status GetAttributeType(AttributeHnd ah, out AttributeType type) => Get(ah, out type, a => a.Def.Type, AttributeType.INT);

    public static Status GetAttributeValueInt(AttributeHnd ah, out int value) => Get(ah, out value, a => (int)a.Number, 0);
    public static Status SetAttributeValueInt(AttributeHnd ah, int value) => Set(ah, a => a.Number = value);

    public static Status GetAttributeValueFloat(AttributeHnd ah, out float value) => Get(ah, out value, a => (float)a.Number, 0f);
    public static Status SetAttributeValueFloat(AttributeHnd ah, float value) => Set(ah, a => a.Number = value);

    public static Status GetAttributeValueEnumeration(AttributeHnd ah, out int value) => Get(ah, out value, a => (int)a.Number, 0);
    public static Status SetAttributeValueEnumeration(AttributeHnd ah, int value) => Set(ah, a => a.Number = value);

    public static Status GetAttributeValueString(AttributeHnd ah, out string value) => Get(ah, out value, a => a.Text, string.Empty);
    public static Status SetAttributeValueString(AttributeHnd ah, string value) => Set(ah, a => a.Text = value ?? string.Empty);
}
