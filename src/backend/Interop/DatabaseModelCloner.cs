/*
 * Builds a deep copy of a DBC database model, so the copy can be edited without touching the
 * source objects. Clone creates the root and then fills its nodes, messages, attribute definitions
 * and attribute values. Each element goes through a per-type helper, and each helper copies its
 * own child lists in turn, down to signal values, mux ranges and enum values. Every helper accepts
 * null and returns an object filled with the same fallbacks the model constructors use, so a null
 * entry becomes a default entry instead of causing an exception.
 */
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Interop;

internal static class DatabaseModelCloner
{
    /// <summary>
    /// Returns a new database even when the input is null; in that case the result has an empty
    /// path, IsJ1939 false and empty lists. SourceCodePage and SourceEncodingName are not assigned
    /// here, so the copy keeps the constructor values 0 and "UTF-8".
    /// </summary>
    public static DbcDatabase Clone(DbcDatabase? source)
    {
        var clone = new DbcDatabase
        {
            SourcePath = source?.SourcePath ?? string.Empty,
            IsJ1939 = source?.IsJ1939 ?? false
        };

        if (source == null)
        {
            return clone;
        }

        // Select keeps list order, so an element's index in the copy matches its index in the
        // source. AddRange works on these lists because the model constructors create them and the
        // lists cannot be replaced.
        clone.Nodes.AddRange(source.Nodes.Select(CloneNode));
        clone.Messages.AddRange(source.Messages.Select(CloneMessage));
        clone.AttributeDefinitions.AddRange(source.AttributeDefinitions.Select(CloneAttributeDefinition));
        clone.Attributes.AddRange(source.Attributes.Select(CloneAttributeValue));

        return clone;
    }

    private static DbcNode CloneNode(DbcNode? source)
    {
        var clone = new DbcNode
        {
            Name = source?.Name ?? string.Empty,
            Comment = source?.Comment ?? string.Empty
        };
        // A missing Attributes list is treated as empty. The copied string values are shared with
        // the source, which is harmless because strings are immutable.
        clone.Attributes.AddRange((source?.Attributes ?? Enumerable.Empty<DbcAttributeValue>()).Select(CloneAttributeValue));

        return clone;
    }

    private static DbcMessage CloneMessage(DbcMessage? source)
    {
        // The fallbacks match the DbcMessage constructor, for example FrameFormat "StandardCAN"
        // and Id 0, so cloning null gives the same result as a fresh message.
        var clone = new DbcMessage
        {
            Id = source?.Id ?? 0,
            Name = source?.Name ?? string.Empty,
            Dlc = source?.Dlc ?? 0,
            FrameFormat = source?.FrameFormat ?? "StandardCAN",
            IsJ1939 = source?.IsJ1939 ?? false,
            Brs = source?.Brs ?? false,
            TxNode = source?.TxNode ?? string.Empty,
            Comment = source?.Comment ?? string.Empty
        };

        clone.Attributes.AddRange((source?.Attributes ?? Enumerable.Empty<DbcAttributeValue>()).Select(CloneAttributeValue));
        clone.Signals.AddRange((source?.Signals ?? Enumerable.Empty<DbcSignal>()).Select(CloneSignal));

        return clone;
    }

    private static DbcSignal CloneSignal(DbcSignal? source)
    {
        // Factor falls back to 1.0 rather than 0, which matches the DbcSignal constructor.
        var clone = new DbcSignal
        {
            Name = source?.Name ?? string.Empty,
            StartBit = source?.StartBit ?? 0,
            Length = source?.Length ?? 0,
            ByteOrder = source?.ByteOrder ?? "Intel",
            ValueType = source?.ValueType ?? "Unsigned",
            Factor = source?.Factor ?? 1.0d,
            Offset = source?.Offset ?? 0.0d,
            Minimum = source?.Minimum ?? 0.0d,
            Maximum = source?.Maximum ?? 0.0d,
            Unit = source?.Unit ?? string.Empty,
            Receivers = source?.Receivers ?? string.Empty,
            Multiplexing = source?.Multiplexing ?? string.Empty,
            MuxSelector = source?.MuxSelector ?? string.Empty,
            Comment = source?.Comment ?? string.Empty
        };

        clone.Attributes.AddRange((source?.Attributes ?? Enumerable.Empty<DbcAttributeValue>()).Select(CloneAttributeValue));
        clone.SignalValues.AddRange((source?.SignalValues ?? Enumerable.Empty<DbcSignalValue>()).Select(CloneSignalValue));
        clone.MuxRanges.AddRange((source?.MuxRanges ?? Enumerable.Empty<DbcSignalMuxRange>()).Select(CloneMuxRange));

        return clone;
    }

    private static DbcSignalValue CloneSignalValue(DbcSignalValue? source)
        => new DbcSignalValue
        {
            Value = source?.Value ?? 0,
            Text = source?.Text ?? string.Empty
        };

    private static DbcSignalMuxRange CloneMuxRange(DbcSignalMuxRange? source)
        => new DbcSignalMuxRange
        {
            From = source?.From ?? 0,
            To = source?.To ?? 0
        };

    private static DbcAttributeValue CloneAttributeValue(DbcAttributeValue? source)
        => new DbcAttributeValue
        {
            Name = source?.Name ?? string.Empty,
            Value = source?.Value ?? string.Empty
        };

    private static DbcAttributeDefinition CloneAttributeDefinition(DbcAttributeDefinition? source)
    {
        // The integer and float defaults and limits, and EnumDefault, are nullable and copied as
        // they are, so an unset value stays null in the copy instead of becoming 0.
        var clone = new DbcAttributeDefinition
        {
            Name = source?.Name ?? string.Empty,
            Owner = source?.Owner ?? string.Empty,
            Type = source?.Type ?? string.Empty,
            IntegerDefault = source?.IntegerDefault,
            IntegerMinimum = source?.IntegerMinimum,
            IntegerMaximum = source?.IntegerMaximum,
            FloatDefault = source?.FloatDefault,
            FloatMinimum = source?.FloatMinimum,
            FloatMaximum = source?.FloatMaximum,
            StringDefault = source?.StringDefault ?? string.Empty,
            EnumDefault = source?.EnumDefault
        };

        clone.EnumValues.AddRange((source?.EnumValues ?? Enumerable.Empty<DbcAttributeEnumValue>()).Select(CloneAttributeEnumValue));

        return clone;
    }

    private static DbcAttributeEnumValue CloneAttributeEnumValue(DbcAttributeEnumValue? source)
        => new DbcAttributeEnumValue
        {
            Value = source?.Value ?? 0,
            Name = source?.Name ?? string.Empty
        };
}
