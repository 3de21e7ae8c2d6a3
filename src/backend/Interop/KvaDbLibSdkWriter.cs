/*
 * Writes a DbcDatabase model to a DBC file through the Kvadblib native library. TrySave opens a
 * library handle and builds the database in a fixed order: attribute definitions first, then the
 * VFrameFormat, CANFD_BRS, BusType and ProtocolType definitions, then database attributes, then
 * nodes, and finally each message with its senders, frame-format attributes, signals and
 * multiplexing. It then writes the file and closes the handle. Every library call goes through
 * Check, which turns a non-OK status into an exception, so the first failure aborts the save and
 * comes back as TrySave's error text. Node handles and the definition lookup live for the whole
 * save, while signal handles are kept per message so multiplexer selectors can be resolved once
 * all of that message's signals exist.
 */
using System.Globalization;
using Kvaser.KvadbLib;
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Has no mutable fields. Each TrySave call creates, fills and closes its own library handle, so
/// separate saves share no state.
/// </summary>
internal static class KvaDbLibSdkWriter
{
    /// <summary>
    /// Attribute type used for model definitions whose type is "Hex". It is made by casting a raw
    /// value to the enum, so the switch in CreateAttributeDefinition matches it with a guard that
    /// calls Equals instead of a constant case.
    /// </summary>
    private static readonly Kvadblib.AttributeType HexAttributeType = (Kvadblib.AttributeType)2;

    /// <summary>
    /// Returns true only after WriteFile succeeds. On any failure it returns false and puts the
    /// reason in error, which is empty on success. Opening is wrapped separately so that a missing
    /// or unloadable native library yields a short message instead of an exception escaping to the
    /// caller.
    /// </summary>
    public static bool TrySave(string outputPath, DbcDatabase db, out string error)
    {
        error = string.Empty;
        Kvadblib.Hnd dbHandle;

        try
        {
            // Opening must succeed before anything else, because every later call needs dbHandle.
            // A non-OK status here is reported without throwing.
            var openStatus = Kvadblib.Open(out dbHandle);
            if (openStatus != Kvadblib.Status.OK)
            {
                error = "kvaDb Open failed: " + openStatus;
                return false;
            }
        }
        catch (DllNotFoundException ex)
        {
            error = ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            error = ex.Message;
            return false;
        }
        catch (TypeLoadException ex)
        {
            error = ex.Message;
            return false;
        }
        catch (TypeInitializationException ex)
        {
            error = FormatExceptionDetails(ex);
            return false;
        }

        try
        {
            // Create must come before SetFlags and all other content calls. A J1939 model gets the
            // J1939 database flag, and every other model gets the plain CAN flag.
            Check(Kvadblib.Create(dbHandle, "dbedit7", null), "Create");
            Check(Kvadblib.SetFlags(dbHandle, db.IsJ1939 ? Kvadblib.DATABASE.IS_J1939 : Kvadblib.DATABASE.kvDatabaseCAN), "SetFlags");

            // Node names are matched ignoring case, so "ECU1" and "ecu1" share one node. The map
            // also lets message senders and signal receivers reuse nodes created in the node loop
            // below.
            var nodeByName = new Dictionary<string, Kvadblib.NodeHnd>(StringComparer.OrdinalIgnoreCase);
            var databaseAttributeDefinitionsByName = BuildAttributeDefinitionsByName(db.AttributeDefinitions);

            // Definitions must exist in the library before any attribute value is attached. The
            // Apply*Attributes methods look them up by name and throw through Check if one is
            // missing.
            CreateAttributeDefinitions(dbHandle, db.AttributeDefinitions);
            var vFrameFormatDef = EnsureVFrameFormatDefinition(dbHandle);
            var canFdBrsDef = EnsureCanFdBrsDefinition(dbHandle);
            var busTypeDef = EnsureBusTypeDefinition(dbHandle);
            // ProtocolTypeDef stays null for non-J1939 models, and TrySetProtocolType returns
            // early in that case anyway.
            var protocolTypeDef = db.IsJ1939 ? EnsureProtocolTypeDefinition(dbHandle) : null;
            TrySetBusType(dbHandle, db, busTypeDef);
            TrySetProtocolType(dbHandle, db, protocolTypeDef);
            // Runs after TrySetBusType and TrySetProtocolType, but it skips BusType and
            // ProtocolType itself, so those two values come only from the dedicated setters.
            ApplyDatabaseAttributes(dbHandle, db.Attributes, databaseAttributeDefinitionsByName);

            foreach (var node in db.Nodes)
            {
                // Node names are trimmed, and blank ones are dropped entirely, including their
                // comment and attributes.
                var nodeName = (node.Name ?? string.Empty).Trim();
                if (nodeName.Length == 0)
                    continue;

                var nodeHandle = GetOrCreateNode(dbHandle, nodeByName, nodeName);
                if (!string.IsNullOrWhiteSpace(node.Comment))
                {
                    Check(Kvadblib.SetNodeComment(nodeHandle, node.Comment), "SetNodeComment");
                }

                ApplyNodeAttributes(dbHandle, nodeHandle, node.Attributes, databaseAttributeDefinitionsByName);
            }

            foreach (var msg in db.Messages)
            {
                // A message counts as J1939 if it is flagged directly, if its frame format is
                // "J1939PGN", or if it carries a VFrameFormat attribute whose value is "3". Any
                // one of the three is enough.
                var isJ1939Message = msg.IsJ1939 || IsJ1939FrameFormat(msg.FrameFormat) || HasJ1939MessageMarker(msg);
                var flags = ToMessageFlags(msg, isJ1939Message);
                Check(Kvadblib.AddMsg(dbHandle, out var msgHandle), "AddMsg");
                Check(Kvadblib.SetMsgName(msgHandle, msg.Name), "SetMsgName");
                // The extended indicator passed here is the flags masked down to the extended bit
                // alone. ToSdkMessageId trims the id to 29 or 11 bits to match that same bit.
                Check(Kvadblib.SetMsgId(msgHandle, ToSdkMessageId(msg.Id, flags), flags & Kvadblib.MESSAGE.kvMessageExtended), "SetMsgId");
                // The model's Dlc is passed as a plain int cast, with no check against classic or
                // FD frame lengths.
                Check(Kvadblib.SetMsgDlc(msgHandle, (int)msg.Dlc), "SetMsgDlc");
                Check(Kvadblib.SetMsgFlags(msgHandle, flags), "SetMsgFlags");
                if (!string.IsNullOrWhiteSpace(msg.Comment))
                {
                    Check(Kvadblib.SetMsgComment(msgHandle, msg.Comment), "SetMsgComment");
                }

                // The first parsed sender becomes the primary send node and the remaining ones are
                // added as extra senders. Names not created in the node loop are created here on
                // demand.
                var messageNodes = NodeNameList.Parse(msg.TxNode);

                if (messageNodes.Count > 0)
                {
                    var firstNode = GetOrCreateNode(dbHandle, nodeByName, messageNodes[0]);
                    Check(Kvadblib.SetMsgSendNode(msgHandle, firstNode), "SetMsgSendNode");

                    for (var i = 1; i < messageNodes.Count; i++)
                    {
                        var node = GetOrCreateNode(dbHandle, nodeByName, messageNodes[i]);
                        Check(Kvadblib.AddMsgSendNode(msgHandle, node), "AddMsgSendNode");
                    }
                }

                // These two always run for every message. VFrameFormat and CANFD_BRS entries in
                // msg.Attributes are then skipped by ApplyMessageAttributes, so the values set
                // here are the ones saved.
                TrySetVFrameFormat(msgHandle, msg, isJ1939Message, vFrameFormatDef);
                TrySetCanFdBrs(msgHandle, msg, canFdBrsDef);
                ApplyMessageAttributes(dbHandle, msgHandle, msg.Attributes, databaseAttributeDefinitionsByName);

                // Both collections are scoped to one message. A mux selector therefore has to be a
                // signal of the same message.
                var signalHandlesByName = new Dictionary<string, Kvadblib.SignalHnd>(StringComparer.OrdinalIgnoreCase);
                var pendingMuxAssignments = new List<PendingMuxAssignment>();

                foreach (var sig in msg.Signals)
                {
                    Check(Kvadblib.AddSignal(msgHandle, out var sigHandle), "AddSignal");
                    Check(Kvadblib.SetSignalName(sigHandle, sig.Name), "SetSignalName");
                    // The model's start bit is converted only for Motorola signals; see
                    // ToSdkStartBit for a worked example.
                    Check(Kvadblib.SetSignalValueSize(sigHandle, ToSdkStartBit(sig), (int)sig.Length), "SetSignalValueSize");
                    Check(Kvadblib.SetSignalEncoding(sigHandle, ToSignalEncoding(sig.ByteOrder)), "SetSignalEncoding");
                    Check(Kvadblib.SetSignalRepresentationType(sigHandle, ToSignalType(sig.ValueType)), "SetSignalRepresentationType");
                    Check(Kvadblib.SetSignalValueScaling(sigHandle, sig.Factor, sig.Offset), "SetSignalValueScaling");
                    Check(Kvadblib.SetSignalValueLimits(sigHandle, sig.Minimum, sig.Maximum), "SetSignalValueLimits");
                    // The basic multiplexing state comes from KvaDbLibMuxState. Explicit selector
                    // and range links are added later, in ApplyExtendedMultiplexing, once every
                    // signal of the message has a handle.
                    Check(KvaDbLibMuxState.Write(sigHandle, sig.Multiplexing), "SetSignalMuxState");
                    if (!string.IsNullOrWhiteSpace(sig.Unit))
                    {
                        Check(Kvadblib.SetSignalUnit(sigHandle, sig.Unit), "SetSignalUnit");
                    }
                    if (!string.IsNullOrWhiteSpace(sig.Comment))
                    {
                        Check(Kvadblib.SetSignalComment(sigHandle, sig.Comment), "SetSignalComment");
                    }

                    // Receivers are attached one by one. A receiver name that was never declared
                    // as a node gets a node created for it.
                    var receiverNames = NodeNameList.Parse(sig.Receivers);

                    foreach (var receiverName in receiverNames)
                    {
                        var receiverNode = GetOrCreateNode(dbHandle, nodeByName, receiverName);
                        Check(Kvadblib.AddReceiveNodeToSignal(sigHandle, receiverNode), "AddReceiveNodeToSignal");
                    }

                    foreach (var value in sig.SignalValues)
                    {
                        // Value descriptions are added in model order, and a null text is saved as
                        // an empty string.
                        Check(Kvadblib.AddEnumValue(sigHandle, value.Value, value.Text ?? string.Empty), "AddEnumValue");
                    }

                    ApplySignalAttributes(dbHandle, sigHandle, sig.Attributes, databaseAttributeDefinitionsByName);

                    // Only named signals can be found as selectors, and a later signal with the
                    // same trimmed name (ignoring case) replaces an earlier one. Every signal is
                    // still queued below, whether or not it has a name.
                    if (!string.IsNullOrWhiteSpace(sig.Name))
                    {
                        signalHandlesByName[sig.Name.Trim()] = sigHandle;
                    }

                    pendingMuxAssignments.Add(new PendingMuxAssignment(sig, sigHandle));
                }

                // Runs after the signal loop so a selector may appear after its dependent signals
                // in msg.Signals.
                ApplyExtendedMultiplexing(msg.Name, pendingMuxAssignments, signalHandlesByName);
            }

            Check(Kvadblib.WriteFile(dbHandle, outputPath), "WriteFile");
            return true;
        }
        catch (Exception ex)
        {
            // Check failures and the InvalidOperationExceptions thrown by helpers all end up here.
            // The full ToString text, including the stack trace, becomes the error.
            error = ex.ToString();
            return false;
        }
        finally
        {
            // Runs on success and failure alike once Open has succeeded, so the native handle is
            // released even when WriteFile is never reached.
            Kvadblib.Close(dbHandle);
        }
    }

    /// <summary>
    /// Looks up the name in the shared case-insensitive map first. Only when it is absent does it
    /// create a library node, name it, and cache the handle, so each distinct name yields exactly
    /// one node per save.
    /// </summary>
    private static Kvadblib.NodeHnd GetOrCreateNode(Kvadblib.Hnd dbHandle, IDictionary<string, Kvadblib.NodeHnd> nodeByName, string nodeName)
    {
        if (nodeByName.TryGetValue(nodeName, out var existing))
            return existing;

        Check(Kvadblib.AddNode(dbHandle, out var nodeHandle), "AddNode");
        Check(Kvadblib.SetNodeName(nodeHandle, nodeName), "SetNodeName");
        nodeByName[nodeName] = nodeHandle;
        return nodeHandle;
    }

    /// <summary>
    /// Builds the name-to-definition lookup used to resolve attribute values. Names are trimmed,
    /// and null or blank entries are skipped. For duplicates that differ only in case, the first
    /// definition wins, matching the order CreateAttributeDefinitions uses.
    /// </summary>
    private static Dictionary<string, DbcAttributeDefinition> BuildAttributeDefinitionsByName(IEnumerable<DbcAttributeDefinition> definitions)
    {
        var map = new Dictionary<string, DbcAttributeDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in definitions)
        {
            var name = (definition?.Name ?? string.Empty).Trim();
            if (name.Length == 0)
                continue;

            if (!map.ContainsKey(name))
            {
                map[name] = definition!;
            }
        }

        return map;
    }

    /// <summary>
    /// Creates each distinct definition name once, keeping the first one seen. The HashSet ignores
    /// case, so a later "busType" after "BusType" is skipped.
    /// </summary>
    private static void CreateAttributeDefinitions(Kvadblib.Hnd dbHandle, IEnumerable<DbcAttributeDefinition> definitions)
    {
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in definitions)
        {
            var name = (definition?.Name ?? string.Empty).Trim();
            if (name.Length == 0 || !created.Add(name))
                continue;

            CreateAttributeDefinition(dbHandle, definition!);
        }
    }

    /// <summary>
    /// If a definition with this name already exists in the library it is left as is, and the
    /// model's type, owner and defaults are not applied. Any lookup status other than OK or
    /// Err_NoAttrib is treated as an error.
    /// </summary>
    private static void CreateAttributeDefinition(Kvadblib.Hnd dbHandle, DbcAttributeDefinition definition)
    {
        var lookupStatus = Kvadblib.GetAttributeDefinitionByName(dbHandle, definition.Name, out _);
        if (lookupStatus == Kvadblib.Status.OK)
            return;

        if (lookupStatus != Kvadblib.Status.Err_NoAttrib)
        {
            throw new InvalidOperationException("GetAttributeDefinitionByName(" + definition.Name + ") failed: " + lookupStatus);
        }

        Check(Kvadblib.AddAttributeDefinition(dbHandle, out var defHandle), "AddAttributeDefinition(" + definition.Name + ")");
        Check(Kvadblib.SetAttributeDefinitionName(defHandle, definition.Name), "SetAttributeDefinitionName(" + definition.Name + ")");

        // ToAttributeType throws for unknown type strings, so the switch below only ever sees the
        // five supported types.
        var attributeType = ToAttributeType(definition.Type);
        Check(Kvadblib.SetAttributeDefinitionType(defHandle, attributeType), "SetAttributeDefinitionType(" + definition.Name + ")");
        Check(Kvadblib.SetAttributeDefinitionOwner(defHandle, ToAttributeOwner(definition.Owner)), "SetAttributeDefinitionOwner(" + definition.Name + ")");

        switch (attributeType)
        {
            case Kvadblib.AttributeType.INT:
            // Hex definitions share the integer path, so both store default, minimum and maximum
            // as ints. A null bound or default becomes 0; for example, a definition with only a
            // maximum of 255 is saved with default 0 and minimum 0.
            case var _ when attributeType.Equals(HexAttributeType):
                Check(
                    Kvadblib.SetAttributeDefinitionInt(
                        defHandle,
                        definition.IntegerDefault ?? 0,
                        definition.IntegerMinimum ?? 0,
                        definition.IntegerMaximum ?? 0),
                    "SetAttributeDefinitionInt(" + definition.Name + ")");
                break;

            case Kvadblib.AttributeType.FLOAT:
                // Float limits and defaults are narrowed from double to single precision before
                // being stored.
                Check(
                    Kvadblib.SetAttributeDefinitionFloat(
                        defHandle,
                        (float)(definition.FloatDefault ?? 0.0),
                        (float)(definition.FloatMinimum ?? 0.0),
                        (float)(definition.FloatMaximum ?? 0.0)),
                    "SetAttributeDefinitionFloat(" + definition.Name + ")");
                break;

            case Kvadblib.AttributeType.ENUM:
                // Enum entries are added in model order with their explicit values. The default is
                // then set from EnumDefault, or 0 when it is null.
                foreach (var enumValue in definition.EnumValues)
                {
                    Check(
                        Kvadblib.AddAttributeDefinitionEnum(defHandle, enumValue.Name ?? string.Empty, enumValue.Value),
                        "AddAttributeDefinitionEnum(" + definition.Name + "," + enumValue.Value + ")");
                }

                Check(Kvadblib.SetAttributeDefinitionEnumDefault(defHandle, definition.EnumDefault ?? 0), "SetAttributeDefinitionEnumDefault(" + definition.Name + ")");
                break;

            case Kvadblib.AttributeType.STRING:
                Check(Kvadblib.SetAttributeDefinitionString(defHandle, definition.StringDefault ?? string.Empty), "SetAttributeDefinitionString(" + definition.Name + ")");
                break;
        }
    }

    /// <summary>
    /// For each model attribute owned by a message, it reuses the library definition and tries to
    /// add a new message attribute. If that add fails, it fetches the attribute already on the
    /// message by name and overwrites its value. Attributes with unknown names or another owner are
    /// skipped silently.
    /// </summary>
    private static void ApplyMessageAttributes(
        Kvadblib.Hnd dbHandle,
        Kvadblib.MessageHnd msgHandle,
        IEnumerable<DbcAttributeValue> attributes,
        IDictionary<string, DbcAttributeDefinition> attributeDefinitionsByName)
    {
        foreach (var attribute in attributes)
        {
            if (!TryResolveAttributeDefinition(attributeDefinitionsByName, attribute, "Message", out var definition))
                continue;

            if (IsReservedMessageAttribute(definition.Name))
                continue;

            // The definition must already exist in the library, which CreateAttributeDefinitions
            // ensures. Otherwise Check throws and the whole save fails.
            Check(Kvadblib.GetAttributeDefinitionByName(dbHandle, definition.Name, out var defHandle), "GetAttributeDefinitionByName(" + definition.Name + ")");

            var addStatus = Kvadblib.AddMsgAttribute(msgHandle, defHandle, out var handle);
            if (addStatus != Kvadblib.Status.OK)
            {
                Check(Kvadblib.GetMsgAttributeByName(msgHandle, definition.Name, out handle), "GetMsgAttributeByName(" + definition.Name + ")");
            }

            SetAttributeValue(handle, definition, attribute.Value);
        }
    }

    /// <summary>
    /// Same add-or-overwrite pattern as for messages, applied to the database itself. BusType and
    /// ProtocolType are skipped here because TrySetBusType and TrySetProtocolType decide their
    /// values.
    /// </summary>
    private static void ApplyDatabaseAttributes(
        Kvadblib.Hnd dbHandle,
        IEnumerable<DbcAttributeValue> attributes,
        IDictionary<string, DbcAttributeDefinition> attributeDefinitionsByName)
    {
        foreach (var attribute in attributes)
        {
            if (!TryResolveAttributeDefinition(attributeDefinitionsByName, attribute, "Database", out var definition))
                continue;

            if (IsReservedDatabaseAttribute(definition.Name))
                continue;

            Check(Kvadblib.GetAttributeDefinitionByName(dbHandle, definition.Name, out var defHandle), "GetAttributeDefinitionByName(" + definition.Name + ")");

            var addStatus = Kvadblib.AddAttribute(dbHandle, defHandle, out var handle);
            if (addStatus != Kvadblib.Status.OK)
            {
                Check(Kvadblib.GetAttributeByName(dbHandle, definition.Name, out handle), "GetAttributeByName(" + definition.Name + ")");
            }

            SetAttributeValue(handle, definition, attribute.Value);
        }
    }

    /// <summary>
    /// Node version of the add-or-overwrite pattern. It has no reserved names, and this library
    /// call takes the attribute handle by ref, so the handle starts as default.
    /// </summary>
    private static void ApplyNodeAttributes(
        Kvadblib.Hnd dbHandle,
        Kvadblib.NodeHnd nodeHandle,
        IEnumerable<DbcAttributeValue> attributes,
        IDictionary<string, DbcAttributeDefinition> attributeDefinitionsByName)
    {
        foreach (var attribute in attributes)
        {
            if (!TryResolveAttributeDefinition(attributeDefinitionsByName, attribute, "Node", out var definition))
                continue;

            Check(Kvadblib.GetAttributeDefinitionByName(dbHandle, definition.Name, out var defHandle), "GetAttributeDefinitionByName(" + definition.Name + ")");

            Kvadblib.AttributeHnd handle = default;
            var addStatus = Kvadblib.AddNodeAttribute(nodeHandle, defHandle, ref handle);
            if (addStatus != Kvadblib.Status.OK)
            {
                Check(Kvadblib.GetNodeAttributeByName(nodeHandle, definition.Name, ref handle), "GetNodeAttributeByName(" + definition.Name + ")");
            }

            SetAttributeValue(handle, definition, attribute.Value);
        }
    }

    /// <summary>
    /// Signal version of the add-or-overwrite pattern, with no reserved names.
    /// </summary>
    private static void ApplySignalAttributes(
        Kvadblib.Hnd dbHandle,
        Kvadblib.SignalHnd signalHandle,
        IEnumerable<DbcAttributeValue> attributes,
        IDictionary<string, DbcAttributeDefinition> attributeDefinitionsByName)
    {
        foreach (var attribute in attributes)
        {
            if (!TryResolveAttributeDefinition(attributeDefinitionsByName, attribute, "Signal", out var definition))
                continue;

            Check(Kvadblib.GetAttributeDefinitionByName(dbHandle, definition.Name, out var defHandle), "GetAttributeDefinitionByName(" + definition.Name + ")");

            Kvadblib.AttributeHnd handle = default;
            var addStatus = Kvadblib.AddSignalAttribute(signalHandle, defHandle, ref handle);
            if (addStatus != Kvadblib.Status.OK)
            {
                Check(Kvadblib.GetSignalAttributeByName(signalHandle, definition.Name, out handle), "GetSignalAttributeByName(" + definition.Name + ")");
            }

            SetAttributeValue(handle, definition, attribute.Value);
        }
    }

    /// <summary>
    /// Returns true only when the trimmed attribute name has a definition and that definition's
    /// owner equals expectedOwner, ignoring case. A blank name, an unknown name or an owner
    /// mismatch gives false, and callers skip the attribute without error.
    /// </summary>
    private static bool TryResolveAttributeDefinition(
        IDictionary<string, DbcAttributeDefinition> attributeDefinitionsByName,
        DbcAttributeValue attribute,
        string expectedOwner,
        out DbcAttributeDefinition definition)
    {
        definition = null!;
        var attributeName = (attribute?.Name ?? string.Empty).Trim();
        if (attributeName.Length == 0 || !attributeDefinitionsByName.TryGetValue(attributeName, out definition!))
            return false;

        return string.Equals(definition.Owner, expectedOwner, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Message attributes whose values come from TrySetVFrameFormat and TrySetCanFdBrs instead of
    /// the model's attribute list.
    /// </summary>
    private static bool IsReservedMessageAttribute(string attributeName)
    {
        return string.Equals(attributeName, "VFrameFormat", StringComparison.OrdinalIgnoreCase)
            || string.Equals(attributeName, "CANFD_BRS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Database attributes whose values come from TrySetBusType and TrySetProtocolType instead of
    /// the model's attribute list.
    /// </summary>
    private static bool IsReservedDatabaseAttribute(string attributeName)
    {
        return string.Equals(attributeName, "BusType", StringComparison.OrdinalIgnoreCase)
            || string.Equals(attributeName, "ProtocolType", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses rawValue according to the definition's type string and writes it with the matching
    /// typed setter. A null value is treated as empty, which fails the numeric parses and throws.
    /// The type string is matched exactly after trimming, the same way ToAttributeType matches it.
    /// </summary>
    private static void SetAttributeValue(Kvadblib.AttributeHnd attributeHandle, DbcAttributeDefinition definition, string rawValue)
    {
        var value = rawValue ?? string.Empty;

        switch ((definition.Type ?? string.Empty).Trim())
        {
            case "Integer":
            case "Hex":
                // Parsing uses the invariant culture with integer style, so for both Integer and
                // Hex the text must be a decimal number with an optional sign; "-12" is accepted
                // but "0x10" is not.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                {
                    throw new InvalidOperationException("Attribute '" + definition.Name + "' must be an integer.");
                }

                Check(Kvadblib.SetAttributeValueInt(attributeHandle, intValue), "SetAttributeValueInt(" + definition.Name + ")");
                break;

            case "Float":
                // Uses the invariant culture, so "1.5" parses while "1,5" does not, whatever the
                // machine's locale.
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue))
                {
                    throw new InvalidOperationException("Attribute '" + definition.Name + "' must be numeric.");
                }

                Check(Kvadblib.SetAttributeValueFloat(attributeHandle, floatValue), "SetAttributeValueFloat(" + definition.Name + ")");
                break;

            case "Enumeration":
                // The model stores an enum attribute value as the numeric entry value, for example
                // "2", not as the entry's name.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var enumValue))
                {
                    throw new InvalidOperationException("Attribute '" + definition.Name + "' must use an integer enum value.");
                }

                Check(Kvadblib.SetAttributeValueEnumeration(attributeHandle, enumValue), "SetAttributeValueEnumeration(" + definition.Name + ")");
                break;

            case "String":
                Check(Kvadblib.SetAttributeValueString(attributeHandle, value), "SetAttributeValueString(" + definition.Name + ")");
                break;

            default:
                throw new InvalidOperationException("Unsupported attribute type for value save: " + definition.Type);
        }
    }

    /// <summary>
    /// Runs after all of a message's signals exist. For each queued signal that has a selector name
    /// or mux ranges, it links the signal to its selector and replaces its ranges. Signals with
    /// neither are left with only the state written during the signal loop.
    /// </summary>
    private static void ApplyExtendedMultiplexing(
        string messageName,
        IEnumerable<PendingMuxAssignment> pendingMuxAssignments,
        IDictionary<string, Kvadblib.SignalHnd> signalHandlesByName)
    {
        foreach (var pending in pendingMuxAssignments)
        {
            var selectorName = (pending.Signal.MuxSelector ?? string.Empty).Trim();
            var hasSelector = selectorName.Length > 0;
            var hasRanges = pending.Signal.MuxRanges.Count > 0;

            if (!hasSelector && !hasRanges)
                continue;

            // Ranges without a selector cannot be saved, so this aborts the save with the signal
            // and message names in the message.
            if (!hasSelector)
            {
                throw new InvalidOperationException("Signal '" + pending.Signal.Name + "' in message '" + messageName + "' defines mux ranges without a selector.");
            }

            // The selector is looked up by trimmed name, ignoring case, among the named signals of
            // this message only.
            if (!signalHandlesByName.TryGetValue(selectorName, out var selectorHandle))
            {
                throw new InvalidOperationException("Signal '" + pending.Signal.Name + "' in message '" + messageName + "' references missing selector '" + selectorName + "'.");
            }

            Check(Kvadblib.SetSignalMux(pending.Handle, selectorHandle), "SetSignalMux");
            // Existing ranges are cleared first, so only the ranges produced by
            // GetMuxRangesForSave remain.
            Check(Kvadblib.ClearSignalMuxRanges(pending.Handle), "ClearSignalMuxRanges");

            foreach (var range in GetMuxRangesForSave(pending.Signal))
            {
                Check(Kvadblib.AddSignalMuxRange(pending.Handle, range.From, range.To), "AddSignalMuxRange");
            }
        }
    }

    /// <summary>
    /// Explicit ranges, when present, are all returned normalized. Otherwise, if KvaDbLibMuxState
    /// reports a dependent mode, that mode becomes a single range; for example, mode 4 gives 4..4.
    /// If neither applies, nothing is returned and the signal keeps the selector link with no
    /// ranges.
    /// </summary>
    private static IEnumerable<DbcSignalMuxRange> GetMuxRangesForSave(DbcSignal signal)
    {
        if (signal.MuxRanges.Count > 0)
        {
            foreach (var range in signal.MuxRanges)
            {
                yield return NormalizeMuxRange(range);
            }

            yield break;
        }

        if (KvaDbLibMuxState.TryGetDependentMode(signal.Multiplexing, out var mode))
        {
            yield return new DbcSignalMuxRange { From = (uint)mode, To = (uint)mode };
        }
    }

    /// <summary>
    /// Swaps reversed bounds and returns ordered ones unchanged; for example, From 5 To 2 becomes
    /// From 2 To 5.
    /// </summary>
    private static DbcSignalMuxRange NormalizeMuxRange(DbcSignalMuxRange range)
    {
        if (range.From <= range.To)
            return range;

        return new DbcSignalMuxRange
        {
            From = range.To,
            To = range.From
        };
    }

    /// <summary>
    /// Returns a VFrameFormat message enum definition that holds the five entries ToVFrameFormat
    /// can produce: 0, 1, 3, 14 and 15. An existing definition is topped up with any missing
    /// entries. A new one is created with all five entries and default 0.
    /// </summary>
    private static Kvadblib.AttributeDefHnd EnsureVFrameFormatDefinition(Kvadblib.Hnd dbHandle)
    {
        var status = Kvadblib.GetAttributeDefinitionByName(dbHandle, "VFrameFormat", out var defHandle);
        if (status == Kvadblib.Status.OK)
        {
            EnsureAttributeDefinitionEnum(defHandle, "StandardCAN", 0);
            EnsureAttributeDefinitionEnum(defHandle, "ExtendedCAN", 1);
            EnsureAttributeDefinitionEnum(defHandle, "J1939PG", 3);
            EnsureAttributeDefinitionEnum(defHandle, "StandardCAN_FD", 14);
            EnsureAttributeDefinitionEnum(defHandle, "ExtendedCAN_FD", 15);
            return defHandle;
        }

        if (status != Kvadblib.Status.Err_NoAttrib)
        {
            throw new InvalidOperationException("GetAttributeDefinitionByName(VFrameFormat) failed: " + status);
        }

        Check(Kvadblib.AddAttributeDefinition(dbHandle, out defHandle), "AddAttributeDefinition(VFrameFormat)");
        Check(Kvadblib.SetAttributeDefinitionName(defHandle, "VFrameFormat"), "SetAttributeDefinitionName(VFrameFormat)");
        Check(Kvadblib.SetAttributeDefinitionType(defHandle, Kvadblib.AttributeType.ENUM), "SetAttributeDefinitionType(VFrameFormat)");
        Check(Kvadblib.SetAttributeDefinitionOwner(defHandle, Kvadblib.AttributeOwner.MESSAGE), "SetAttributeDefinitionOwner(VFrameFormat)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "StandardCAN", 0), "AddAttributeDefinitionEnum(VFrameFormat,0)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "ExtendedCAN", 1), "AddAttributeDefinitionEnum(VFrameFormat,1)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "J1939PG", 3), "AddAttributeDefinitionEnum(VFrameFormat,3)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "StandardCAN_FD", 14), "AddAttributeDefinitionEnum(VFrameFormat,14)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "ExtendedCAN_FD", 15), "AddAttributeDefinitionEnum(VFrameFormat,15)");
        Check(Kvadblib.SetAttributeDefinitionEnumDefault(defHandle, 0), "SetAttributeDefinitionEnumDefault(VFrameFormat)");
        return defHandle;
    }

    /// <summary>
    /// Walks the definition's entries with First and Next until it hits a match or a non-OK status.
    /// An entry counts as a match if it has the same value or the same name (ignoring case), so
    /// nothing is added when either one is already taken. Err_NoAttrib means the walk ended without
    /// a match and the entry is added; any other status makes Check throw.
    /// </summary>
    private static void EnsureAttributeDefinitionEnum(Kvadblib.AttributeDefHnd definitionHandle, string enumName, int enumValue)
    {
        var findStatus = Kvadblib.GetAttributeDefinitionEnumFirst(definitionHandle, out var existingEnumValue, out var existingEnumName);

        while (findStatus == Kvadblib.Status.OK)
        {
            if (existingEnumValue == enumValue || string.Equals(existingEnumName ?? string.Empty, enumName, StringComparison.OrdinalIgnoreCase))
                break;

            findStatus = Kvadblib.GetAttributeDefinitionEnumNext(definitionHandle, ref existingEnumValue, ref existingEnumName);
        }

        if (findStatus == Kvadblib.Status.OK)
            return;

        if (findStatus != Kvadblib.Status.Err_NoAttrib)
        {
            Check(findStatus, "GetAttributeDefinitionEnumNext(" + enumName + ")");
        }

        Check(
            Kvadblib.AddAttributeDefinitionEnum(definitionHandle, enumName, enumValue),
            "AddAttributeDefinitionEnum(" + enumName + ")");
    }

    /// <summary>
    /// Reuses an existing CANFD_BRS definition untouched. Otherwise it creates a message enum with
    /// entries "0" and "1" and default 0, which TrySetCanFdBrs fills from msg.Brs.
    /// </summary>
    private static Kvadblib.AttributeDefHnd EnsureCanFdBrsDefinition(Kvadblib.Hnd dbHandle)
    {
        var status = Kvadblib.GetAttributeDefinitionByName(dbHandle, "CANFD_BRS", out var defHandle);
        if (status == Kvadblib.Status.OK)
            return defHandle;

        if (status != Kvadblib.Status.Err_NoAttrib)
        {
            throw new InvalidOperationException("GetAttributeDefinitionByName(CANFD_BRS) failed: " + status);
        }

        Check(Kvadblib.AddAttributeDefinition(dbHandle, out defHandle), "AddAttributeDefinition(CANFD_BRS)");
        Check(Kvadblib.SetAttributeDefinitionName(defHandle, "CANFD_BRS"), "SetAttributeDefinitionName(CANFD_BRS)");
        Check(Kvadblib.SetAttributeDefinitionType(defHandle, Kvadblib.AttributeType.ENUM), "SetAttributeDefinitionType(CANFD_BRS)");
        Check(Kvadblib.SetAttributeDefinitionOwner(defHandle, Kvadblib.AttributeOwner.MESSAGE), "SetAttributeDefinitionOwner(CANFD_BRS)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "0", 0), "AddAttributeDefinitionEnum(CANFD_BRS,0)");
        Check(Kvadblib.AddAttributeDefinitionEnum(defHandle, "1", 1), "AddAttributeDefinitionEnum(CANFD_BRS,1)");
        Check(Kvadblib.SetAttributeDefinitionEnumDefault(defHandle, 0), "SetAttributeDefinitionEnumDefault(CANFD_BRS)");
        return defHandle;
    }

    /// <summary>
    /// Reuses an existing BusType definition, or creates a database-owned string attribute with an
    /// empty default. A value is written only when TrySetBusType finds one to set.
    /// </summary>
    private static Kvadblib.AttributeDefHnd EnsureBusTypeDefinition(Kvadblib.Hnd dbHandle)
    {
        var status = Kvadblib.GetAttributeDefinitionByName(dbHandle, "BusType", out var defHandle);
        if (status == Kvadblib.Status.OK)
            return defHandle;

        if (status != Kvadblib.Status.Err_NoAttrib)
        {
            throw new InvalidOperationException("GetAttributeDefinitionByName(BusType) failed: " + status);
        }

        Check(Kvadblib.AddAttributeDefinition(dbHandle, out defHandle), "AddAttributeDefinition(BusType)");
        Check(Kvadblib.SetAttributeDefinitionName(defHandle, "BusType"), "SetAttributeDefinitionName(BusType)");
        Check(Kvadblib.SetAttributeDefinitionType(defHandle, Kvadblib.AttributeType.STRING), "SetAttributeDefinitionType(BusType)");
        Check(Kvadblib.SetAttributeDefinitionOwner(defHandle, Kvadblib.AttributeOwner.DB), "SetAttributeDefinitionOwner(BusType)");
        Check(Kvadblib.SetAttributeDefinitionString(defHandle, string.Empty), "SetAttributeDefinitionString(BusType)");
        return defHandle;
    }

    /// <summary>
    /// Reuses an existing ProtocolType definition, or creates a database-owned string attribute
    /// whose default is "J1939". It is only called for J1939 models.
    /// </summary>
    private static Kvadblib.AttributeDefHnd EnsureProtocolTypeDefinition(Kvadblib.Hnd dbHandle)
    {
        var status = Kvadblib.GetAttributeDefinitionByName(dbHandle, "ProtocolType", out var defHandle);
        if (status == Kvadblib.Status.OK)
        {
            return defHandle;
        }

        if (status != Kvadblib.Status.Err_NoAttrib)
        {
            throw new InvalidOperationException("GetAttributeDefinitionByName(ProtocolType) failed: " + status);
        }

        Check(Kvadblib.AddAttributeDefinition(dbHandle, out defHandle), "AddAttributeDefinition(ProtocolType)");
        Check(Kvadblib.SetAttributeDefinitionName(defHandle, "ProtocolType"), "SetAttributeDefinitionName(ProtocolType)");
        Check(Kvadblib.SetAttributeDefinitionType(defHandle, Kvadblib.AttributeType.STRING), "SetAttributeDefinitionType(ProtocolType)");
        Check(Kvadblib.SetAttributeDefinitionOwner(defHandle, Kvadblib.AttributeOwner.DB), "SetAttributeDefinitionOwner(ProtocolType)");
        Check(Kvadblib.SetAttributeDefinitionString(defHandle, "J1939"), "SetAttributeDefinitionString(ProtocolType)");
        return defHandle;
    }

    /// <summary>
    /// Writes the frame-format code from ToVFrameFormat. It first tries to add the attribute to the
    /// message, and if that fails it overwrites an attribute already present under the name. If
    /// neither works, a CAN FD message fails the save, while any other frame format is left without
    /// the attribute.
    /// </summary>
    private static void TrySetVFrameFormat(Kvadblib.MessageHnd msgHandle, DbcMessage msg, bool isJ1939Message, Kvadblib.AttributeDefHnd? vFrameFormatDef)
    {
        var value = ToVFrameFormat(msg, isJ1939Message);

        // Prefer the real DBC attribute definition if available.
        if (vFrameFormatDef != null)
        {
            var createStatus = Kvadblib.AddMsgAttribute(msgHandle, vFrameFormatDef, out var msgAttrDef);
            if (createStatus == Kvadblib.Status.OK)
            {
                Check(Kvadblib.SetAttributeValueEnumeration(msgAttrDef, value), "SetAttributeValueEnumeration(VFrameFormat)");
                return;
            }
        }

        var getStatus = Kvadblib.GetMsgAttributeByName(msgHandle, "VFrameFormat", out var existingMsgAttrDef);
        if (getStatus == Kvadblib.Status.OK)
        {
            Check(Kvadblib.SetAttributeValueEnumeration(existingMsgAttrDef, value), "SetAttributeValueEnumeration(VFrameFormat)");
            return;
        }

        // Fail fast if the user intended CAN FD but we could not persist the mode.
        if (msg.FrameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase)
            || msg.FrameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Unable to set VFrameFormat for CAN FD message '" + msg.Name + "'.");
        }
    }

    /// <summary>
    /// Writes 1 when msg.Brs is true and 0 otherwise, using the same add-then-overwrite fallback as
    /// VFrameFormat. This runs for every message, not only CAN FD ones, and it silently does
    /// nothing if both attempts fail.
    /// </summary>
    private static void TrySetCanFdBrs(Kvadblib.MessageHnd msgHandle, DbcMessage msg, Kvadblib.AttributeDefHnd? canFdBrsDef)
    {
        var enumValue = msg.Brs ? 1 : 0;

        if (canFdBrsDef != null)
        {
            var createStatus = Kvadblib.AddMsgAttribute(msgHandle, canFdBrsDef, out var msgAttrDef);
            if (createStatus == Kvadblib.Status.OK)
            {
                Check(Kvadblib.SetAttributeValueEnumeration(msgAttrDef, enumValue), "SetAttributeValueEnumeration(CANFD_BRS)");
                return;
            }
        }

        var getStatus = Kvadblib.GetMsgAttributeByName(msgHandle, "CANFD_BRS", out var existingMsgAttrDef);
        if (getStatus == Kvadblib.Status.OK)
        {
            Check(Kvadblib.SetAttributeValueEnumeration(existingMsgAttrDef, enumValue), "SetAttributeValueEnumeration(CANFD_BRS)");
        }
    }

    /// <summary>
    /// Decides the database's BusType value. If any message uses "CANFD" or "CANFDExtended", the
    /// value is forced to "CAN FD". Otherwise a non-blank BusType from the model's database
    /// attributes is kept, and if there is none, no value is written at all.
    /// </summary>
    private static void TrySetBusType(Kvadblib.Hnd dbHandle, DbcDatabase db, Kvadblib.AttributeDefHnd? busTypeDef)
    {
        var hasCanFdMessage = db.Messages.Exists(msg =>
            msg.FrameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase)
            || msg.FrameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase));

        // Takes the first BusType entry by name, ignoring case. Its trimmed value is used only
        // when no CAN FD message is present.
        var existingBusType = db.Attributes?.Find(attribute =>
            attribute != null
            && string.Equals(attribute.Name, "BusType", StringComparison.OrdinalIgnoreCase));

        var rawExistingValue = existingBusType?.Value ?? string.Empty;
        var existingValue = rawExistingValue.Trim();

        string value;
        if (hasCanFdMessage)
        {
            value = "CAN FD";
        }
        else if (existingValue.Length > 0)
        {
            value = existingValue;
        }
        else
        {
            return;
        }

        if (busTypeDef != null)
        {
            var createStatus = Kvadblib.AddAttribute(dbHandle, busTypeDef, out var attr);
            if (createStatus == Kvadblib.Status.OK)
            {
                Check(Kvadblib.SetAttributeValueString(attr, value), "SetAttributeValueString(BusType)");
                return;
            }
        }

        var getStatus = Kvadblib.GetAttributeByName(dbHandle, "BusType", out var existingAttr);
        if (getStatus == Kvadblib.Status.OK)
        {
            Check(Kvadblib.SetAttributeValueString(existingAttr, value), "SetAttributeValueString(BusType)");
        }
    }

    /// <summary>
    /// Sets ProtocolType to "J1939" on J1939 databases, first by adding the attribute and then by
    /// overwriting an existing one. If both fail, the save is aborted with the last status.
    /// </summary>
    private static void TrySetProtocolType(Kvadblib.Hnd dbHandle, DbcDatabase db, Kvadblib.AttributeDefHnd? protocolTypeDef)
    {
        if (!db.IsJ1939)
        {
            return;
        }

        if (protocolTypeDef == null)
        {
            return;
        }

        var addStatus = Kvadblib.AddAttribute(dbHandle, protocolTypeDef, out var protocolTypeAttr);
        if (addStatus != Kvadblib.Status.OK)
        {
            addStatus = Kvadblib.GetAttributeByName(dbHandle, "ProtocolType", out protocolTypeAttr);
        }

        if (addStatus == Kvadblib.Status.OK)
        {
            Check(Kvadblib.SetAttributeValueString(protocolTypeAttr, "J1939"), "SetAttributeValueString(ProtocolType)");
            return;
        }

        throw new InvalidOperationException("Unable to set ProtocolType for J1939 database: " + addStatus);
    }

    /// <summary>
    /// Only "Motorola" (ignoring case) selects Motorola byte order. Null or any other text saves
    /// the signal as Intel.
    /// </summary>
    private static Kvadblib.SignalEncoding ToSignalEncoding(string byteOrder)
    {
        return byteOrder != null && byteOrder.Equals("Motorola", StringComparison.OrdinalIgnoreCase)
            ? Kvadblib.SignalEncoding.MOTOROLA
            : Kvadblib.SignalEncoding.INTEL;
    }

    /// <summary>
    /// Recognizes "Signed", "Float32" and "Float64" ignoring case. Null or any other text falls
    /// back to unsigned.
    /// </summary>
    private static Kvadblib.SignalType ToSignalType(string valueType)
    {
        if (valueType != null && valueType.Equals("Signed", StringComparison.OrdinalIgnoreCase))
            return Kvadblib.SignalType.SIGNED;
        if (valueType != null && valueType.Equals("Float32", StringComparison.OrdinalIgnoreCase))
            return Kvadblib.SignalType.FLOATSINGLEPREC;
        if (valueType != null && valueType.Equals("Float64", StringComparison.OrdinalIgnoreCase))
            return Kvadblib.SignalType.FLOATDOUBLEPREC;
        return Kvadblib.SignalType.UNSIGNED;
    }

    /// <summary>
    /// Treats a message as J1939 when its own attributes include VFrameFormat with the value "3"
    /// after trimming. That is the same code ToVFrameFormat writes for J1939 messages.
    /// </summary>
    private static bool HasJ1939MessageMarker(DbcMessage msg)
    {
        return msg.Attributes.Exists(attribute =>
            string.Equals(attribute.Name, "VFrameFormat", StringComparison.OrdinalIgnoreCase)
            && string.Equals((attribute.Value ?? string.Empty).Trim(), "3", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sets the extended flag for "ExtendedCAN", "J1939PGN" and "CANFDExtended" frame formats. A
    /// J1939 message always gets both the J1939 flag and the extended flag, even if its frame
    /// format is standard.
    /// </summary>
    private static Kvadblib.MESSAGE ToMessageFlags(DbcMessage msg, bool isJ1939Message)
    {
        var flags = Kvadblib.MESSAGE.kvMessageNone;

        var frameFormat = msg.FrameFormat;
        if (frameFormat != null
            && (frameFormat.Equals("ExtendedCAN", StringComparison.OrdinalIgnoreCase)
                || frameFormat.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase)
                || frameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase)))
        {
            flags |= Kvadblib.MESSAGE.kvMessageExtended;
        }

        if (isJ1939Message)
        {
            flags |= Kvadblib.MESSAGE.IS_J1939;
            flags |= Kvadblib.MESSAGE.kvMessageExtended;
        }

        return flags;
    }

    /// <summary>
    /// Keeps the low 29 bits for extended ids and the low 11 bits otherwise, then reinterprets the
    /// result as int without an overflow check. For example, extended 0x98FEF100 becomes
    /// 0x18FEF100, and standard 0x923 becomes 0x123.
    /// </summary>
    private static int ToSdkMessageId(uint messageId, Kvadblib.MESSAGE messageFlags)
    {
        var extended = (messageFlags & Kvadblib.MESSAGE.kvMessageExtended) == Kvadblib.MESSAGE.kvMessageExtended;
        var normalized = extended ? (messageId & 0x1FFFFFFF) : (messageId & 0x7FF);
        return unchecked((int)normalized);
    }

    /// <summary>
    /// Maps a message to the VFrameFormat enum values defined in EnsureVFrameFormatDefinition.
    /// J1939 is checked first, so a J1939 message with frame format "CANFD" still gets 3, not 14.
    /// </summary>
    private static int ToVFrameFormat(DbcMessage msg, bool isJ1939Message)
    {
        if (isJ1939Message)
            return 3;

        if (msg.FrameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase))
            return 14;
        if (msg.FrameFormat.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase))
            return 3;
        if (msg.FrameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase))
            return 15;
        if (msg.FrameFormat.Equals("ExtendedCAN", StringComparison.OrdinalIgnoreCase))
            return 1;
        return 0;
    }

    private static bool IsJ1939FrameFormat(string frameFormat)
    {
        return frameFormat != null && frameFormat.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For Motorola signals with length 2 or more, it starts at the model's start bit and takes
    /// length minus 1 steps in Motorola bit order: down within a byte, then on to bit 7 of the next
    /// byte. It returns the bit where the walk ends. Example: start 7 with length 16 runs bit 7
    /// down to 0 in byte 0, moves to bit 7 of byte 1, then down to bit 0, giving 8. Start 7 with
    /// length 8 gives 0.
    /// </summary>
    private static int ToSdkStartBit(DbcSignal sig)
    {
        var start = (int)sig.StartBit;

        if (sig.ByteOrder == null || !sig.ByteOrder.Equals("Motorola", StringComparison.OrdinalIgnoreCase))
        {
            return start;
        }

        var len = (int)sig.Length;
        if (len <= 1)
        {
            return start;
        }

        var byteIndex = start / 8;
        var bitIndex = start % 8;
        for (var i = len - 1; i > 0; i--)
        {
            if (bitIndex == 0)
            {
                byteIndex++;
                bitIndex = 7;
            }
            else
            {
                bitIndex--;
            }
        }

        return byteIndex * 8 + bitIndex;
    }

    /// <summary>
    /// Accepts exactly "Integer", "Hex", "Float", "Enumeration" and "String" after trimming. Any
    /// other value, including null, throws, which aborts the save.
    /// </summary>
    private static Kvadblib.AttributeType ToAttributeType(string attributeType)
    {
        return (attributeType ?? string.Empty).Trim() switch
        {
            "Integer" => Kvadblib.AttributeType.INT,
            "Hex" => HexAttributeType,
            "Float" => Kvadblib.AttributeType.FLOAT,
            "Enumeration" => Kvadblib.AttributeType.ENUM,
            "String" => Kvadblib.AttributeType.STRING,
            _ => throw new InvalidOperationException("Unsupported attribute definition type: " + attributeType)
        };
    }

    /// <summary>
    /// Owner strings must match exactly after trimming. Null or any other text throws, even though
    /// TryResolveAttributeDefinition compares owners ignoring case.
    /// </summary>
    private static Kvadblib.AttributeOwner ToAttributeOwner(string attributeOwner)
    {
        return (attributeOwner ?? string.Empty).Trim() switch
        {
            "Database" => Kvadblib.AttributeOwner.DB,
            "Message" => Kvadblib.AttributeOwner.MESSAGE,
            "Node" => Kvadblib.AttributeOwner.NODE,
            "Signal" => Kvadblib.AttributeOwner.SIGNAL,
            "Environment" => Kvadblib.AttributeOwner.ENVVAR,
            _ => throw new InvalidOperationException("Unsupported attribute definition owner: " + attributeOwner)
        };
    }

    /// <summary>
    /// Central status guard for library calls. A non-OK status becomes an InvalidOperationException
    /// naming the action and the status, which TrySave catches and returns as its error text.
    /// </summary>
    private static void Check(Kvadblib.Status status, string action)
    {
        if (status == Kvadblib.Status.OK)
            return;

        throw new InvalidOperationException(action + " failed: " + status);
    }

    /// <summary>
    /// Builds the error text for a type initializer failure. It returns the full ToString output,
    /// followed by the inner exception after " | Inner: " when there is one, and an empty string
    /// for null.
    /// </summary>
    private static string FormatExceptionDetails(Exception ex)
    {
        if (ex == null)
        {
            return string.Empty;
        }

        var details = ex.ToString();
        if (ex.InnerException != null)
        {
            details += " | Inner: " + ex.InnerException;
        }

        return details;
    }

    /// <summary>
    /// Holds one model signal together with its library handle from the signal loop until
    /// ApplyExtendedMultiplexing runs for that message.
    /// </summary>
    private sealed class PendingMuxAssignment
    {
        public PendingMuxAssignment(DbcSignal signal, Kvadblib.SignalHnd handle)
        {
            Signal = signal;
            Handle = handle;
        }

        public DbcSignal Signal { get; private set; }

        public Kvadblib.SignalHnd Handle { get; private set; }
    }
}
