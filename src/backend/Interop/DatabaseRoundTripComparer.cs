/*
 * Compares an expected DbcDatabase with one rebuilt by a round trip and reports the first mismatch
 * as a readable sentence. TryCompare checks the J1939 flag, attribute definitions, database
 * attributes, nodes and messages in that order, and stops at the first failure. Messages go on
 * down into signals, mux ranges, enum values and attributes. Most lists are paired by position, so
 * reordering counts as a change. Attribute values are the exception: they are filtered,
 * de-duplicated and sorted before pairing. Strings compare ordinally with null treated as empty,
 * and numbers compare within a relative tolerance of 1e-6.
 */
using System.Globalization;
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Stateless static helper: every check returns a bool and fills its out string with a description
/// of the first difference, or with an empty string when nothing differs.
/// </summary>
internal static class DatabaseRoundTripComparer
{
    /// <summary>
    /// Returns true only when every stage passes. On false, difference describes just the first
    /// mismatch met, so the order of the stages decides which message the caller sees.
    /// </summary>
    public static bool TryCompare(DbcDatabase expected, DbcDatabase actual, out string difference)
    {
        // The out parameter must be assigned on every path; each later stage overwrites it through
        // its own out argument.
        difference = string.Empty;

        if (expected.IsJ1939 != actual.IsJ1939)
        {
            difference = $"database protocol changed from IsJ1939={expected.IsJ1939} to IsJ1939={actual.IsJ1939}.";
            return false;
        }

        if (!CompareAttributeDefinitions(expected.AttributeDefinitions, actual.AttributeDefinitions, out difference))
        {
            return false;
        }

        // Database-level ProtocolType is ignored on both sides. The expected list may gain a
        // synthesized BusType entry, so a model that only gained "CAN FD" through CAN FD messages
        // still compares equal.
        if (!CompareAttributes(
                "database",
                WithIntentionalBusTypeUpgrade(expected),
                actual.Attributes,
                out difference,
                ignoreManagedDatabaseAttributes: true))
        {
            return false;
        }

        if (!CompareNodes(expected.Nodes, actual.Nodes, out difference))
        {
            return false;
        }

        if (!CompareMessages(expected.Messages, actual.Messages, out difference))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Nodes are paired by index, so a reordered node list fails on the first name that no longer
    /// lines up, even when the same nodes are present.
    /// </summary>
    private static bool CompareNodes(
        IReadOnlyList<DbcNode> expected,
        IReadOnlyList<DbcNode> actual,
        out string difference)
    {
        difference = string.Empty;

        if (expected.Count != actual.Count)
        {
            difference = $"node count changed from {expected.Count} to {actual.Count}.";
            return false;
        }

        for (var nodeIndex = 0; nodeIndex < expected.Count; nodeIndex++)
        {
            var expectedNode = expected[nodeIndex];
            var actualNode = actual[nodeIndex];

            if (!StringEquals(expectedNode.Name, actualNode.Name))
            {
                difference = $"node {nodeIndex} name changed from '{expectedNode.Name}' to '{actualNode.Name}'.";
                return false;
            }

            // Comments compare with whitespace-only text treated as empty, so a blank comment and
            // a missing one are equal.
            if (!CommentEquals(expectedNode.Comment, actualNode.Comment))
            {
                difference = $"node '{expectedNode.Name}' comment changed.";
                return false;
            }

            // SystemNodeLongSymbol is dropped from both node attribute lists before they are
            // compared.
            if (!CompareAttributes(
                $"node '{expectedNode.Name}'",
                expectedNode.Attributes,
                actualNode.Attributes,
                out difference,
                ignoreManagedNodeAttributes: true))
            {
                return false;
            }
        }

        return true;
    }

    private static bool CompareMessages(
        IReadOnlyList<DbcMessage> expected,
        IReadOnlyList<DbcMessage> actual,
        out string difference)
    {
        difference = string.Empty;

        if (expected.Count != actual.Count)
        {
            difference = $"message count changed from {expected.Count} to {actual.Count}.";
            return false;
        }

        // Messages are paired by index. Each field is checked in a fixed order, and the first
        // mismatch ends the whole comparison.
        for (var messageIndex = 0; messageIndex < expected.Count; messageIndex++)
        {
            var expectedMessage = expected[messageIndex];
            var actualMessage = actual[messageIndex];

            if (!StringEquals(expectedMessage.Name, actualMessage.Name))
            {
                difference = $"message {messageIndex} name changed from '{expectedMessage.Name}' to '{actualMessage.Name}'.";
                return false;
            }

            // Frame format is checked before the id because the id mask applied below depends on
            // it; a format change is reported as such rather than as an id change.
            if (!StringEquals(expectedMessage.FrameFormat, actualMessage.FrameFormat))
            {
                difference =
                    $"message '{expectedMessage.Name}' frame format changed from '{expectedMessage.FrameFormat}' to '{actualMessage.FrameFormat}'.";
                return false;
            }

            // Ids are masked to 29 bits for extended formats and to 11 bits otherwise. For
            // example, raw 0x80000100 as ExtendedCAN becomes 0x100, and raw 0x900 as a standard
            // frame also becomes 0x100. Bits above the mask therefore never cause a mismatch.
            var expectedComparableId = NormalizeComparableMessageId(expectedMessage);
            var actualComparableId = NormalizeComparableMessageId(actualMessage);
            if (expectedComparableId != actualComparableId)
            {
                difference =
                    $"message '{expectedMessage.Name}' id changed from " +
                    $"raw {expectedMessage.Id} (canonical {expectedComparableId}, format '{expectedMessage.FrameFormat}') " +
                    $"to raw {actualMessage.Id} (canonical {actualComparableId}, format '{actualMessage.FrameFormat}').";
                return false;
            }

            if (expectedMessage.Dlc != actualMessage.Dlc)
            {
                difference = $"message '{expectedMessage.Name}' dlc changed from {expectedMessage.Dlc} to {actualMessage.Dlc}.";
                return false;
            }

            if (expectedMessage.IsJ1939 != actualMessage.IsJ1939)
            {
                difference = $"message '{expectedMessage.Name}' J1939 flag changed.";
                return false;
            }

            if (expectedMessage.Brs != actualMessage.Brs)
            {
                difference = $"message '{expectedMessage.Name}' BRS flag changed.";
                return false;
            }

            // The transmitter is compared as one ordinal string, so any change in spelling, case,
            // spacing or order inside it counts as a change.
            if (!StringEquals(expectedMessage.TxNode, actualMessage.TxNode))
            {
                difference = $"message '{expectedMessage.Name}' transmitter nodes changed.";
                return false;
            }

            if (!CommentEquals(expectedMessage.Comment, actualMessage.Comment))
            {
                difference = $"message '{expectedMessage.Name}' comment changed.";
                return false;
            }

            // VFrameFormat, CANFD_BRS and SystemMessageLongSymbol are excluded from message
            // attributes before comparing.
            if (!CompareAttributes(
                $"message '{expectedMessage.Name}'",
                expectedMessage.Attributes,
                actualMessage.Attributes,
                out difference,
                ignoreManagedMessageAttributes: true))
            {
                return false;
            }

            if (!CompareSignals(expectedMessage, actualMessage, out difference))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Pairs signals by index and checks layout and scaling for every signal. Enum values and
    /// attributes are checked per signal only for names that are not duplicated; duplicated names
    /// get a pooled comparison after the loop.
    /// </summary>
    private static bool CompareSignals(
        DbcMessage expectedMessage,
        DbcMessage actualMessage,
        out string difference)
    {
        difference = string.Empty;

        if (expectedMessage.Signals.Count != actualMessage.Signals.Count)
        {
            difference =
                $"message '{expectedMessage.Name}' signal count changed from {expectedMessage.Signals.Count} to {actualMessage.Signals.Count}.";
            return false;
        }

        // Computed once per message; membership is tested below using trimmed names,
        // case-insensitively.
        var duplicateSignalNames = GetDuplicateSignalNames(expectedMessage.Signals, actualMessage.Signals);

        for (var signalIndex = 0; signalIndex < expectedMessage.Signals.Count; signalIndex++)
        {
            var expectedSignal = expectedMessage.Signals[signalIndex];
            var actualSignal = actualMessage.Signals[signalIndex];

            if (!StringEquals(expectedSignal.Name, actualSignal.Name))
            {
                difference =
                    $"message '{expectedMessage.Name}' signal {signalIndex} name changed from '{expectedSignal.Name}' to '{actualSignal.Name}'.";
                return false;
            }

            // Start bit and length get their own messages so that layout shifts are named
            // precisely; all other field differences share one generic message.
            if (expectedSignal.StartBit != actualSignal.StartBit)
            {
                difference = $"signal '{expectedSignal.Name}' start bit changed from {expectedSignal.StartBit} to {actualSignal.StartBit}.";
                return false;
            }

            if (expectedSignal.Length != actualSignal.Length)
            {
                difference = $"signal '{expectedSignal.Name}' length changed from {expectedSignal.Length} to {actualSignal.Length}.";
                return false;
            }

            // Any one of these fields failing yields the same message, which does not say which
            // field differed. Numeric fields use the relative tolerance, and comments treat blank
            // as empty.
            if (!StringEquals(expectedSignal.ByteOrder, actualSignal.ByteOrder) ||
                !StringEquals(expectedSignal.ValueType, actualSignal.ValueType) ||
                !NumericEquals(expectedSignal.Factor, actualSignal.Factor) ||
                !NumericEquals(expectedSignal.Offset, actualSignal.Offset) ||
                !NumericEquals(expectedSignal.Minimum, actualSignal.Minimum) ||
                !NumericEquals(expectedSignal.Maximum, actualSignal.Maximum) ||
                !StringEquals(expectedSignal.Unit, actualSignal.Unit) ||
                !StringEquals(expectedSignal.Receivers, actualSignal.Receivers) ||
                !StringEquals(expectedSignal.Multiplexing, actualSignal.Multiplexing) ||
                !StringEquals(expectedSignal.MuxSelector, actualSignal.MuxSelector) ||
                !CommentEquals(expectedSignal.Comment, actualSignal.Comment))
            {
                difference = $"signal '{expectedSignal.Name}' changed during round-trip.";
                return false;
            }

            // Mux ranges are checked for every signal, including those whose name is duplicated.
            if (!CompareMuxRanges(expectedSignal, actualSignal, out difference))
            {
                return false;
            }

            // For a shared name, positional pairing of enum values and attributes is skipped.
            // Those payloads are pooled across all same-named signals in
            // CompareDuplicateSignalPayloads, so it does not matter which copy carries them.
            if (!duplicateSignalNames.Contains(NormalizeSignalName(expectedSignal.Name)))
            {
                if (!CompareSignalValues(expectedSignal, actualSignal, out difference))
                {
                    return false;
                }

                if (!CompareAttributes(
                    $"signal '{expectedSignal.Name}'",
                    expectedSignal.Attributes,
                    actualSignal.Attributes,
                    out difference,
                    ignoreManagedSignalAttributes: true))
                {
                    return false;
                }
            }
        }

        // Runs only after every positional check has passed. With several duplicate groups, they
        // are visited in the set's enumeration order.
        foreach (var duplicateSignalName in duplicateSignalNames)
        {
            if (!CompareDuplicateSignalPayloads(expectedMessage, actualMessage, duplicateSignalName, out difference))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Counts trimmed names case-insensitively and returns those seen more than once. For example,
    /// an expected list of "A", " a", "B" yields {"A"}, because " a" trims to "a" and shares the
    /// key "A".
    /// </summary>
    private static HashSet<string> GetDuplicateSignalNames(
        IReadOnlyList<DbcSignal> expectedSignals,
        IReadOnlyList<DbcSignal> actualSignals)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var signal in expectedSignals ?? Array.Empty<DbcSignal>())
        {
            var normalized = NormalizeSignalName(signal?.Name);
            // Signals with null or blank names are not counted, so they can never form a duplicate
            // group.
            if (normalized.Length == 0)
            {
                continue;
            }

            // The first occurrence stores 1 and each repeat adds one, so only names that occur at
            // least twice pass the filter below.
            counts[normalized] = counts.TryGetValue(normalized, out var current) ? current + 1 : 1;
        }

        foreach (var signal in actualSignals ?? Array.Empty<DbcSignal>())
        {
            var normalized = NormalizeSignalName(signal?.Name);
            if (normalized.Length == 0 || counts.ContainsKey(normalized))
            {
                continue;
            }

            counts[normalized] = 1;
        }

        return counts
            .Where(entry => entry.Value > 1)
            .Select(entry => entry.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gathers every signal whose trimmed name matches signalName, ignoring case, in each message.
    /// It then compares the group sizes, the pooled attributes and the pooled enum values, in that
    /// order.
    /// </summary>
    private static bool CompareDuplicateSignalPayloads(
        DbcMessage expectedMessage,
        DbcMessage actualMessage,
        string signalName,
        out string difference)
    {
        var expectedSignals = (expectedMessage.Signals ?? new List<DbcSignal>())
            .Where(signal => string.Equals(NormalizeSignalName(signal.Name), signalName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var actualSignals = (actualMessage.Signals ?? new List<DbcSignal>())
            .Where(signal => string.Equals(NormalizeSignalName(signal.Name), signalName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (expectedSignals.Count != actualSignals.Count)
        {
            difference =
                $"message '{expectedMessage.Name}' duplicate signal group '{signalName}' count changed from {expectedSignals.Count} to {actualSignals.Count}.";
            return false;
        }

        // Pooled attributes pass through CompareAttributes, which drops SystemSignalLongSymbol,
        // collapses identical name/value pairs and sorts them. The result therefore ignores which
        // group member held each attribute.
        if (!CompareAttributes(
            $"message '{expectedMessage.Name}' duplicate signal group '{signalName}'",
            FlattenSignalAttributes(expectedSignals),
            FlattenSignalAttributes(actualSignals),
            out difference,
            ignoreManagedSignalAttributes: true))
        {
            return false;
        }

        if (!CompareFlattenedSignalValues(
            expectedMessage.Name,
            signalName,
            expectedSignals,
            actualSignals,
            out difference))
        {
            return false;
        }

        difference = string.Empty;
        return true;
    }

    /// <summary>
    /// Compares enum entries by position. Each pair must have the same Value and ordinally equal
    /// Text, so reordered entries fail.
    /// </summary>
    private static bool CompareSignalValues(
        DbcSignal expectedSignal,
        DbcSignal actualSignal,
        out string difference)
    {
        difference = string.Empty;

        if (expectedSignal.SignalValues.Count != actualSignal.SignalValues.Count)
        {
            difference =
                $"signal '{expectedSignal.Name}' enum value count changed from {expectedSignal.SignalValues.Count} to {actualSignal.SignalValues.Count}.";
            return false;
        }

        for (var valueIndex = 0; valueIndex < expectedSignal.SignalValues.Count; valueIndex++)
        {
            var expectedValue = expectedSignal.SignalValues[valueIndex];
            var actualValue = actualSignal.SignalValues[valueIndex];

            if (expectedValue.Value != actualValue.Value ||
                !StringEquals(expectedValue.Text, actualValue.Text))
            {
                difference = $"signal '{expectedSignal.Name}' enum value {valueIndex} changed.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Used for duplicated signal names. Because both pools are sorted by value and then text, the
    /// pairs are compared regardless of which signal held them or in what order.
    /// </summary>
    private static bool CompareFlattenedSignalValues(
        string messageName,
        string signalName,
        IReadOnlyList<DbcSignal> expectedSignals,
        IReadOnlyList<DbcSignal> actualSignals,
        out string difference)
    {
        var expectedValues = FlattenSignalValues(expectedSignals);
        var actualValues = FlattenSignalValues(actualSignals);
        difference = string.Empty;

        if (expectedValues.Count != actualValues.Count)
        {
            difference =
                $"message '{messageName}' duplicate signal group '{signalName}' enum value count changed from {expectedValues.Count} to {actualValues.Count}.";
            return false;
        }

        for (var valueIndex = 0; valueIndex < expectedValues.Count; valueIndex++)
        {
            var expectedValue = expectedValues[valueIndex];
            var actualValue = actualValues[valueIndex];
            if (expectedValue.Value != actualValue.Value ||
                !StringEquals(expectedValue.Text, actualValue.Text))
            {
                difference =
                    $"message '{messageName}' duplicate signal group '{signalName}' enum value {valueIndex} changed.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ranges are paired by index and must match exactly in From and To; no tolerance applies here.
    /// </summary>
    private static bool CompareMuxRanges(
        DbcSignal expectedSignal,
        DbcSignal actualSignal,
        out string difference)
    {
        difference = string.Empty;

        if (expectedSignal.MuxRanges.Count != actualSignal.MuxRanges.Count)
        {
            difference =
                $"signal '{expectedSignal.Name}' mux range count changed from {expectedSignal.MuxRanges.Count} to {actualSignal.MuxRanges.Count}.";
            return false;
        }

        for (var rangeIndex = 0; rangeIndex < expectedSignal.MuxRanges.Count; rangeIndex++)
        {
            var expectedRange = expectedSignal.MuxRanges[rangeIndex];
            var actualRange = actualSignal.MuxRanges[rangeIndex];

            if (expectedRange.From != actualRange.From || expectedRange.To != actualRange.To)
            {
                difference = $"signal '{expectedSignal.Name}' mux range {rangeIndex} changed.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Managed definitions are removed from both sides first. On a count mismatch the message lists
    /// the added and removed names; otherwise the definitions are paired by position.
    /// </summary>
    private static bool CompareAttributeDefinitions(
        IReadOnlyList<DbcAttributeDefinition> expected,
        IReadOnlyList<DbcAttributeDefinition> actual,
        out string difference)
    {
        var normalizedExpected = NormalizeComparableAttributeDefinitions(expected);
        var normalizedActual = NormalizeComparableAttributeDefinitions(actual);

        difference = string.Empty;

        if (normalizedExpected.Count != normalizedActual.Count)
        {
            // Names are trimmed and gathered into case-insensitive sets. For example, expected {A,
            // B} and actual {A, C, D} give "attribute definition count changed from 2 to 3 (added:
            // C, D; removed: B)." If only duplicate counts differ, both name lists are empty and
            // the sentence ends after the counts.
            var expectedNames = normalizedExpected
                .Select(definition => (definition?.Name ?? string.Empty).Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var actualNames = normalizedActual
                .Select(definition => (definition?.Name ?? string.Empty).Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var addedNames = actualNames
                .Where(name => !expectedNames.Contains(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var removedNames = expectedNames
                .Where(name => !actualNames.Contains(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var differenceParts = new List<string>();
            if (addedNames.Count > 0)
            {
                differenceParts.Add("added: " + string.Join(", ", addedNames));
            }

            if (removedNames.Count > 0)
            {
                differenceParts.Add("removed: " + string.Join(", ", removedNames));
            }

            difference =
                $"attribute definition count changed from {normalizedExpected.Count} to {normalizedActual.Count}" +
                (differenceParts.Count > 0 ? " (" + string.Join("; ", differenceParts) + ")." : ".");
            return false;
        }

        // After filtering, definitions must appear in the same order on both sides, because
        // pairing is positional.
        for (var definitionIndex = 0; definitionIndex < normalizedExpected.Count; definitionIndex++)
        {
            var expectedDefinition = normalizedExpected[definitionIndex];
            var actualDefinition = normalizedActual[definitionIndex];

            // Integer and enum fields compare exactly with !=. Float fields use the tolerant
            // nullable comparison, so a missing float default differs from one that is present.
            if (!StringEquals(expectedDefinition.Name, actualDefinition.Name) ||
                !StringEquals(expectedDefinition.Owner, actualDefinition.Owner) ||
                !StringEquals(expectedDefinition.Type, actualDefinition.Type) ||
                expectedDefinition.IntegerDefault != actualDefinition.IntegerDefault ||
                expectedDefinition.IntegerMinimum != actualDefinition.IntegerMinimum ||
                expectedDefinition.IntegerMaximum != actualDefinition.IntegerMaximum ||
                !NullableNumericEquals(expectedDefinition.FloatDefault, actualDefinition.FloatDefault) ||
                !NullableNumericEquals(expectedDefinition.FloatMinimum, actualDefinition.FloatMinimum) ||
                !NullableNumericEquals(expectedDefinition.FloatMaximum, actualDefinition.FloatMaximum) ||
                !StringEquals(expectedDefinition.StringDefault, actualDefinition.StringDefault) ||
                expectedDefinition.EnumDefault != actualDefinition.EnumDefault)
            {
                difference = $"attribute definition '{expectedDefinition.Name}' changed during round-trip.";
                return false;
            }

            // Enum choices are compared by position with exact Value and ordinal Name, so
            // reordering the choices counts as a change.
            if (expectedDefinition.EnumValues.Count != actualDefinition.EnumValues.Count)
            {
                difference =
                    $"attribute definition '{expectedDefinition.Name}' enum value count changed from {expectedDefinition.EnumValues.Count} to {actualDefinition.EnumValues.Count}.";
                return false;
            }

            for (var valueIndex = 0; valueIndex < expectedDefinition.EnumValues.Count; valueIndex++)
            {
                var expectedValue = expectedDefinition.EnumValues[valueIndex];
                var actualValue = actualDefinition.EnumValues[valueIndex];
                if (expectedValue.Value != actualValue.Value || !StringEquals(expectedValue.Name, actualValue.Name))
                {
                    difference = $"attribute definition '{expectedDefinition.Name}' enum value {valueIndex} changed.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// scope only prefixes the message text. Each flag removes one family of managed names before
    /// both lists are normalized and paired by position.
    /// </summary>
    private static bool CompareAttributes(
        string scope,
        IReadOnlyList<DbcAttributeValue> expected,
        IReadOnlyList<DbcAttributeValue> actual,
        out string difference,
        bool ignoreManagedDatabaseAttributes = false,
        bool ignoreManagedNodeAttributes = false,
        bool ignoreManagedMessageAttributes = false,
        bool ignoreManagedSignalAttributes = false)
    {
        var normalizedExpected = NormalizeComparableAttributeValues(
            expected,
            ignoreManagedDatabaseAttributes,
            ignoreManagedNodeAttributes,
            ignoreManagedMessageAttributes,
            ignoreManagedSignalAttributes);
        var normalizedActual = NormalizeComparableAttributeValues(
            actual,
            ignoreManagedDatabaseAttributes,
            ignoreManagedNodeAttributes,
            ignoreManagedMessageAttributes,
            ignoreManagedSignalAttributes);

        difference = string.Empty;

        // Counts are taken after filtering and de-duplication, so repeated identical attributes on
        // one side do not cause a count mismatch.
        if (normalizedExpected.Count != normalizedActual.Count)
        {
            difference =
                $"{scope} attribute count changed from {normalizedExpected.Count} to {normalizedActual.Count}.";
            return false;
        }

        for (var attributeIndex = 0; attributeIndex < normalizedExpected.Count; attributeIndex++)
        {
            var expectedAttribute = normalizedExpected[attributeIndex];
            var actualAttribute = normalizedActual[attributeIndex];

            // Names compare ordinally and untrimmed here, although sorting ignores case and
            // surrounding spaces. Names that differ only in case or padding therefore sort side by
            // side and still mismatch. Values are compared with AttributeValueEquals.
            if (!StringEquals(expectedAttribute.Name, actualAttribute.Name) ||
                !AttributeValueEquals(expectedAttribute.Value, actualAttribute.Value))
            {
                difference =
                    $"{scope} attribute '{expectedAttribute.Name}' changed from '{expectedAttribute.Value}' to '{actualAttribute.Value}'.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Leaves the list untouched when any attribute is named exactly "BusType" (ordinal, untrimmed)
    /// or when no message uses CANFD or CANFDExtended. Otherwise it returns a copy with BusType =
    /// "CAN FD" appended; the expected model itself is not modified.
    /// </summary>
    private static IReadOnlyList<DbcAttributeValue> WithIntentionalBusTypeUpgrade(DbcDatabase expected)
    {
        IReadOnlyList<DbcAttributeValue> expectedAttributes = expected.Attributes ?? new List<DbcAttributeValue>();
        if (expectedAttributes.Any(attribute =>
            StringEquals(attribute?.Name, "BusType")))
        {
            return expectedAttributes;
        }

        var messages = expected.Messages ?? new List<DbcMessage>();
        // The frame format is matched case-insensitively but without trimming, so " CANFD" with a
        // leading space does not trigger the upgrade.
        var hasCanFdMessage = messages.Any(message =>
            message != null &&
            message.FrameFormat != null &&
            (message.FrameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase) ||
             message.FrameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase)));
        if (!hasCanFdMessage)
        {
            return expectedAttributes;
        }

        var withUpgrade = expectedAttributes.ToList();
        withUpgrade.Add(new DbcAttributeValue
        {
            Name = "BusType",
            Value = "CAN FD"
        });
        return withUpgrade;
    }

    /// <summary>
    /// Drops definitions that IsManagedSemanticAttributeDefinition names and keeps the rest in
    /// their original order.
    /// </summary>
    private static List<DbcAttributeDefinition> NormalizeComparableAttributeDefinitions(
        IReadOnlyList<DbcAttributeDefinition> definitions)
    {
        return (definitions ?? Array.Empty<DbcAttributeDefinition>())
            .Where(definition => !IsManagedSemanticAttributeDefinition(definition))
            .ToList();
    }

    /// <summary>
    /// With no flag set, this returns a plain copy that is neither de-duplicated nor sorted. Only
    /// when at least one flag is set does it filter, collapse and order the list.
    /// </summary>
    private static List<DbcAttributeValue> NormalizeComparableAttributeValues(
        IReadOnlyList<DbcAttributeValue> attributes,
        bool ignoreManagedDatabaseAttributes,
        bool ignoreManagedNodeAttributes,
        bool ignoreManagedMessageAttributes,
        bool ignoreManagedSignalAttributes = false)
    {
        var source = attributes ?? Array.Empty<DbcAttributeValue>();
        if (!ignoreManagedDatabaseAttributes && !ignoreManagedNodeAttributes && !ignoreManagedMessageAttributes && !ignoreManagedSignalAttributes)
        {
            return source.ToList();
        }

        // A null attribute yields a null name, which matches no managed name, so it is kept.
        return source
            .Where(attribute =>
                (!ignoreManagedDatabaseAttributes || !IsManagedSemanticDatabaseAttribute(attribute?.Name))
                && (!ignoreManagedNodeAttributes || !IsManagedSemanticNodeAttribute(attribute?.Name))
                && (!ignoreManagedMessageAttributes || !IsManagedSemanticMessageAttribute(attribute?.Name))
                && (!ignoreManagedSignalAttributes || !IsManagedSemanticSignalAttribute(attribute?.Name)))
            .GroupBy(attribute =>
                (attribute?.Name ?? string.Empty).Trim() + "\u001F" + (attribute?.Value ?? string.Empty),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(attribute => (attribute?.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(attribute => attribute?.Value ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Concatenates every signal's attributes unfiltered and unsorted per signal, then orders the
    /// pool by trimmed name and value. CompareAttributes later re-filters, de-duplicates and
    /// re-sorts this pool.
    /// </summary>
    private static List<DbcAttributeValue> FlattenSignalAttributes(IReadOnlyList<DbcSignal> signals)
    {
        return (signals ?? Array.Empty<DbcSignal>())
            .SelectMany(signal => NormalizeComparableAttributeValues(
                signal?.Attributes,
                ignoreManagedDatabaseAttributes: false,
                ignoreManagedNodeAttributes: false,
                ignoreManagedMessageAttributes: false,
                ignoreManagedSignalAttributes: false))
            .OrderBy(attribute => NormalizeSignalName(attribute?.Name))
            .ThenBy(attribute => attribute?.Value ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Pools enum entries from all given signals; a signal with null SignalValues contributes
    /// nothing. Entries are ordered by Value, with ties broken by Text ordinally.
    /// </summary>
    private static List<DbcSignalValue> FlattenSignalValues(IReadOnlyList<DbcSignal> signals)
    {
        return (signals ?? Array.Empty<DbcSignal>())
            .SelectMany(signal => signal?.SignalValues ?? Enumerable.Empty<DbcSignalValue>())
            .OrderBy(value => value.Value)
            .ThenBy(value => value.Text ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    private static string NormalizeSignalName(string signalName)
    {
        return (signalName ?? string.Empty).Trim();
    }

    /// <summary>
    /// Format names are trimmed and matched ignoring case. ExtendedCAN, J1939PGN and CANFDExtended
    /// keep 29 bits (mask 0x1FFFFFFF), and every other format keeps 11 bits (mask 0x7FF). A null
    /// message yields 0.
    /// </summary>
    private static uint NormalizeComparableMessageId(DbcMessage message)
    {
        var frameFormat = (message?.FrameFormat ?? string.Empty).Trim();
        var rawId = message?.Id ?? 0;

        if (frameFormat.Equals("ExtendedCAN", StringComparison.OrdinalIgnoreCase) ||
            frameFormat.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase) ||
            frameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase))
        {
            return rawId & 0x1FFFFFFFu;
        }

        return rawId & 0x7FFu;
    }

    /// <summary>
    /// Definitions excluded from comparison: VFrameFormat, CANFD_BRS, BusType, ProtocolType and the
    /// three long-symbol names. Matching uses trimmed names and ignores case.
    /// </summary>
    private static bool IsManagedSemanticAttributeDefinition(DbcAttributeDefinition definition)
    {
        var name = (definition?.Name ?? string.Empty).Trim();
        return string.Equals(name, "VFrameFormat", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "CANFD_BRS", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "BusType", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "ProtocolType", StringComparison.OrdinalIgnoreCase)
               || IsManagedSemanticLongSymbolAttribute(name);
    }

    /// <summary>
    /// Message-scope names ignored when the message flag is set.
    /// </summary>
    private static bool IsManagedSemanticMessageAttribute(string attributeName)
    {
        var name = (attributeName ?? string.Empty).Trim();
        return string.Equals(name, "VFrameFormat", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "CANFD_BRS", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "SystemMessageLongSymbol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ProtocolType is the only database-scope name ignored. BusType is kept here and handled by
    /// WithIntentionalBusTypeUpgrade instead.
    /// </summary>
    private static bool IsManagedSemanticDatabaseAttribute(string attributeName)
    {
        var name = (attributeName ?? string.Empty).Trim();
        return string.Equals(name, "ProtocolType", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsManagedSemanticNodeAttribute(string attributeName)
    {
        var name = (attributeName ?? string.Empty).Trim();
        return string.Equals(name, "SystemNodeLongSymbol", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsManagedSemanticSignalAttribute(string attributeName)
    {
        var name = (attributeName ?? string.Empty).Trim();
        return string.Equals(name, "SystemSignalLongSymbol", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsManagedSemanticLongSymbolAttribute(string attributeName)
    {
        var name = (attributeName ?? string.Empty).Trim();
        return string.Equals(name, "SystemNodeLongSymbol", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "SystemMessageLongSymbol", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "SystemSignalLongSymbol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries an exact ordinal match first, then integer parsing of both sides, then floating-point
    /// parsing with tolerance, all with invariant culture. For example, "01" equals "1" as
    /// integers, "1.0" equals "1" as doubles, and "abc" differs from "ABC".
    /// </summary>
    private static bool AttributeValueEquals(string left, string right)
    {
        if (StringEquals(left, right))
        {
            return true;
        }

        if (int.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out var leftInteger) &&
            int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rightInteger))
        {
            return leftInteger == rightInteger;
        }

        // Reached when either side is not a plain int, for instance because of a decimal point or
        // an exponent, or a value outside int range.
        if (double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftDouble) &&
            double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightDouble))
        {
            return NumericEquals(leftDouble, rightDouble);
        }

        return false;
    }

    /// <summary>
    /// Two missing values are equal and one missing value is unequal; otherwise the tolerant
    /// numeric comparison decides.
    /// </summary>
    private static bool NullableNumericEquals(double? left, double? right)
    {
        if (!left.HasValue || !right.HasValue)
        {
            return left.HasValue == right.HasValue;
        }

        return NumericEquals(left.Value, right.Value);
    }

    /// <summary>
    /// The tolerance is 1e-6 times the larger magnitude, with a floor of 1e-6 in absolute terms.
    /// For example, 1000 and 1000.0005 give tolerance 0.001 and difference 0.0005, so they are
    /// equal; 0.1 and 0.1000009 give tolerance 1e-6 and difference 9e-7, so they are also equal.
    /// </summary>
    private static bool NumericEquals(double left, double right)
    {
        var tolerance = Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right))) * 1e-6;
        return Math.Abs(left - right) <= tolerance;
    }

    /// <summary>
    /// Null equals empty; otherwise the strings must match exactly, including case and whitespace.
    /// </summary>
    private static bool StringEquals(string left, string right)
    {
        return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal);
    }

    private static bool CommentEquals(string left, string right)
    {
        return string.Equals(
            NormalizeComment(left),
            NormalizeComment(right),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Whitespace-only text becomes empty. Any other comment is kept verbatim, so surrounding
    /// spaces on real text still count.
    /// </summary>
    private static string NormalizeComment(string value)
    {
        var normalized = value ?? string.Empty;
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }
}
