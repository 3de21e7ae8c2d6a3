/*
 * Plain mutable classes that model a DBC database. A database holds nodes, messages, attribute
 * definitions and database-level attribute values; messages hold signals, and signals hold value
 * texts and mux ranges. Each constructor sets every string to empty or to a fixed text default and
 * creates every child list, so no string or list property is null after construction. The list
 * properties have private setters, so callers change a list's contents with Add or AddRange but
 * cannot swap in another list. Each list therefore stays owned by the object that created it.
 */
namespace DbcEditor.Backend.Models;

public sealed class DbcDatabase
{
    /// <summary>
    /// A new database has no path, code page 0, the encoding name "UTF-8", IsJ1939 false and four
    /// empty lists.
    /// </summary>
    public DbcDatabase()
    {
        SourcePath = string.Empty;
        SourceCodePage = 0;
        SourceEncodingName = "UTF-8";
        Messages = new List<DbcMessage>();
        Nodes = new List<DbcNode>();
        AttributeDefinitions = new List<DbcAttributeDefinition>();
        Attributes = new List<DbcAttributeValue>();
    }

    public string SourcePath { get; set; }
    public int SourceCodePage { get; set; }
    public string SourceEncodingName { get; set; }
    public bool IsJ1939 { get; set; }
    public List<DbcMessage> Messages { get; private set; }
    public List<DbcNode> Nodes { get; private set; }
    public List<DbcAttributeDefinition> AttributeDefinitions { get; private set; }
    public List<DbcAttributeValue> Attributes { get; private set; }
}

public sealed class DbcNode
{
    public DbcNode()
    {
        Name = string.Empty;
        Comment = string.Empty;
        Attributes = new List<DbcAttributeValue>();
    }

    public string Name { get; set; }
    public string Comment { get; set; }
    public List<DbcAttributeValue> Attributes { get; private set; }
}

/// <summary>
/// Id and Dlc are unsigned, so they can never be negative. FrameFormat is kept as free text and
/// starts as "StandardCAN".
/// </summary>
public sealed class DbcMessage
{
    public DbcMessage()
    {
        Name = string.Empty;
        FrameFormat = "StandardCAN";
        TxNode = string.Empty;
        Comment = string.Empty;
        Signals = new List<DbcSignal>();
        Attributes = new List<DbcAttributeValue>();
    }

    public uint Id { get; set; }
    public string Name { get; set; }
    public uint Dlc { get; set; }
    public string FrameFormat { get; set; }
    public bool IsJ1939 { get; set; }
    public bool Brs { get; set; }
    public string TxNode { get; set; }
    public string Comment { get; set; }
    public List<DbcSignal> Signals { get; private set; }
    public List<DbcAttributeValue> Attributes { get; private set; }
}

/// <summary>
/// ByteOrder and ValueType are free text with the starting values "Intel" and "Unsigned". Factor
/// starts at 1.0, while Offset, Minimum and Maximum start at 0, so a new signal has a range of 0 to
/// 0.
/// </summary>
public sealed class DbcSignal
{
    public DbcSignal()
    {
        Name = string.Empty;
        ByteOrder = "Intel";
        ValueType = "Unsigned";
        Unit = string.Empty;
        Receivers = string.Empty;
        Multiplexing = string.Empty;
        MuxSelector = string.Empty;
        Comment = string.Empty;
        Factor = 1.0d;
        Offset = 0.0d;
        Minimum = 0.0d;
        Maximum = 0.0d;
        SignalValues = new List<DbcSignalValue>();
        MuxRanges = new List<DbcSignalMuxRange>();
        Attributes = new List<DbcAttributeValue>();
    }

    public string Name { get; set; }
    /// <summary>
    /// StartBit and Length are unsigned and start at 0; nothing in this class checks them against
    /// the message's Dlc.
    /// </summary>
    public uint StartBit { get; set; }
    public uint Length { get; set; }
    public string ByteOrder { get; set; }
    public string ValueType { get; set; }
    public double Factor { get; set; }
    public double Offset { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public string Unit { get; set; }
    public string Receivers { get; set; }
    public string Multiplexing { get; set; }
    public string MuxSelector { get; set; }
    public string Comment { get; set; }
    public List<DbcSignalValue> SignalValues { get; private set; }
    public List<DbcSignalMuxRange> MuxRanges { get; private set; }
    public List<DbcAttributeValue> Attributes { get; private set; }
}

public sealed class DbcSignalValue
{
    public DbcSignalValue()
    {
        Text = string.Empty;
    }

    public int Value { get; set; }
    public string Text { get; set; }
}

/// <summary>
/// No constructor is declared here, so From and To both start at 0.
/// </summary>
public sealed class DbcSignalMuxRange
{
    public uint From { get; set; }
    public uint To { get; set; }
}

/// <summary>
/// Every attribute value is stored as a name and text pair, so numeric or enum values are kept as
/// their text, whatever the attribute's definition says.
/// </summary>
public sealed class DbcAttributeValue
{
    public DbcAttributeValue()
    {
        Name = string.Empty;
        Value = string.Empty;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// Integer, float, string and enum default fields sit side by side. The nullable ones stay null
/// until assigned, so an unset default or limit can be told apart from 0.
/// </summary>
public sealed class DbcAttributeDefinition
{
    public DbcAttributeDefinition()
    {
        Name = string.Empty;
        Owner = string.Empty;
        Type = string.Empty;
        StringDefault = string.Empty;
        EnumValues = new List<DbcAttributeEnumValue>();
    }

    public string Name { get; set; }
    public string Owner { get; set; }
    public string Type { get; set; }
    public int? IntegerDefault { get; set; }
    public int? IntegerMinimum { get; set; }
    public int? IntegerMaximum { get; set; }
    public double? FloatDefault { get; set; }
    public double? FloatMinimum { get; set; }
    public double? FloatMaximum { get; set; }
    public string StringDefault { get; set; }
    public int? EnumDefault { get; set; }
    public List<DbcAttributeEnumValue> EnumValues { get; private set; }
}

/// <summary>
/// Each entry pairs an integer value with its name; EnumDefault on the definition is also an int.
/// </summary>
public sealed class DbcAttributeEnumValue
{
    public DbcAttributeEnumValue()
    {
        Name = string.Empty;
    }

    public int Value { get; set; }
    public string Name { get; set; }
}
