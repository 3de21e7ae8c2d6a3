/*
 * Loads a DBC file into a DbcDatabase model through the native kvaDbLib SDK. TryLoad detects the
 * file's encoding, writes a temporary UTF-8 copy when needed, opens a native database handle and
 * reads the file. It then walks nodes, attribute definitions, database attributes and messages,
 * and each message pulls in its attributes, transmitters and signals. Native node handles are
 * gathered first and reused to resolve each signal's receivers, so nodes must be read before
 * messages, and all handles are used only before the database handle is closed. SDK parse
 * diagnostics are collected, given explanations, and reconciled with a value-table recovery pass
 * over the same file that was read.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.RegularExpressions;
using Kvaser.KvadbLib;
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Interop;

internal static class KvaDbLibSdkReader
{
    /// <summary>
    /// Compared by value wherever attribute types are matched, so that this type is read and
    /// reported like an integer attribute while being labelled "Hex".
    /// </summary>
    private static readonly Kvadblib.AttributeType HexAttributeType = (Kvadblib.AttributeType)2;
    private static readonly Regex ParseDiagnosticRegex = new(
        "^(?<prefix>(Warning|Error)\\s*\\(line\\s+\\d+\\):\\s*)(?<message>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Pulls only the digits out of "(line N)" so that a diagnostic can be matched against the line
    /// spans the recovery pass rewrote.
    /// </summary>
    private static readonly Regex DiagnosticLineNumberRegex = new(
        "\\(line\\s+(?<line>\\d+)\\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Bit masks tested against the value from GetCanMsgFlags: the first two choose the frame
    /// format string and the last sets the message's Brs flag.
    /// </summary>
    private const int CanMsgExt = 0x0004;
    private const int CanFdMsgFdf = 0x10000;
    private const int CanFdMsgBrs = 0x20000;

    /// <summary>
    /// Convenience overload for callers that need only success, the model and the error text; the
    /// parse warnings are discarded.
    /// </summary>
    public static bool TryLoad(string path, out DbcDatabase db, out string error)
        => TryLoad(path, out db, out error, out _);

    /// <summary>
    /// Returns true with a filled model, or false with error text; on false, db may already hold
    /// partly read nodes, attributes or messages, because the lists are filled in place as reading
    /// goes on.
    /// </summary>
    public static bool TryLoad(string path, out DbcDatabase db, out string error, out List<string> parseWarnings)
    {
        db = new DbcDatabase { SourcePath = path };
        error = string.Empty;
        parseWarnings = [];
        string? transcodedTempPath = null;
        Kvadblib.Hnd dbHandle;

        // The detected code page and encoding name are stored on the model before anything native
        // runs, so they are recorded even when opening or reading fails.
        DbcSourceEncoding encoding = DbcFileEncoding.Detect(path);
        db.SourceCodePage = encoding.CodePage;
        db.SourceEncodingName = encoding.Name;

        // Opening has its own try block so that a failed open returns before the main block, whose
        // finally would otherwise close a handle that was never opened.
        try
        {
            Kvadblib.Status openStatus = Kvadblib.Open(out dbHandle);
            if (openStatus != Kvadblib.Status.OK)
            {
                error = "Open failed: " + openStatus;
                return false;
            }
        }
        catch (DllNotFoundException ex)
        {
            error = "kvaDbLib.dll not found: " + ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            error = "kvaDbLib entry point mismatch: " + ex.Message;
            return false;
        }
        catch (TypeInitializationException ex)
        {
            // A type initializer failure often hides the real cause in its inner exception, so the
            // details helper adds the inner exception to the text.
            error = FormatExceptionDetails(ex);
            return false;
        }
        catch (Exception ex)
        {
            error = ex.ToString();
            return false;
        }

        // Every path out of this block, including the early returns and the exceptions thrown by
        // Check, passes through the finally that closes the handle and deletes the temp copy.
        try
        {
            string readPath = path;
            // The SDK reads only the path it is given, so a file that needs transcoding is read
            // from a UTF-8 copy in the temp folder; the GUID keeps concurrent loads from sharing a
            // file name.
            if (encoding.RequiresTranscode)
            {
                transcodedTempPath = Path.Combine(Path.GetTempPath(), "dbceditor-utf8-" + Guid.NewGuid().ToString("N") + ".dbc");
                if (!DbcFileEncoding.TryWriteUtf8Copy(path, encoding.CodePage, transcodedTempPath, out string transcodeError))
                {
                    error = transcodeError;
                    return false;
                }

                readPath = transcodedTempPath;
            }

            Kvadblib.Status readStatus = Kvadblib.ReadFile(dbHandle, readPath);
            if (readStatus != Kvadblib.Status.OK)
            {
                error = FormatReadFileError(readStatus);
                return false;
            }

            // Diagnostics are read right after ReadFile, since the SDK keeps only its last parse
            // results; a successful read can still return warnings about entries it skipped.
            parseWarnings = ReadParseDiagnostics();
            db.IsJ1939 = ReadDatabaseIsJ1939(dbHandle);

            // The native node list keeps one entry per node the SDK reports, including entries
            // with the same name, because ReadSignal needs every native handle; only the copy
            // stored on the model is merged by name.
            List<NativeNodeInfo> nativeNodes = ReadNodes(dbHandle);
            db.Nodes.AddRange(BuildDistinctNodes(nativeNodes));
            db.AttributeDefinitions.AddRange(ReadAttributeDefinitions(dbHandle));
            db.Attributes.AddRange(ReadDatabaseAttributes(dbHandle));

            // A database with no messages is still a successful load; recovery still runs here
            // because the value-table pass works from the file text and not from the messages.
            Kvadblib.Status messageStatus = Kvadblib.GetFirstMsg(dbHandle, out Kvadblib.MessageHnd msgHandle);
            if (messageStatus == Kvadblib.Status.Err_NoMsg)
            {
                // Recovery is given readPath, the file the SDK actually parsed, so the line
                // numbers in its spans match the line numbers in the SDK diagnostics it may
                // suppress; it must run here, before the finally deletes a transcoded copy.
                ApplySignalValueTableRecovery(readPath, db, parseWarnings);
                return true;
            }

            if (messageStatus != Kvadblib.Status.OK)
            {
                error = "GetFirstMsg failed: " + messageStatus;
                return false;
            }

            // Iteration is held by the database handle: GetNextMsg advances from the last message
            // returned and reports Err_NoMsg after the final one, and any other status aborts the
            // whole load.
            while (true)
            {
                DbcMessage message = ReadMessage(msgHandle, nativeNodes);
                db.Messages.Add(message);

                messageStatus = Kvadblib.GetNextMsg(dbHandle, out msgHandle);
                if (messageStatus == Kvadblib.Status.Err_NoMsg)
                {
                    break;
                }

                if (messageStatus != Kvadblib.Status.OK)
                {
                    error = "GetNextMsg failed: " + messageStatus;
                    return false;
                }
            }

            ApplySignalValueTableRecovery(readPath, db, parseWarnings);

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from Check land here, so the error text is the full exception string,
            // including the failing SDK call name and status.
            error = ex.ToString();
            return false;
        }
        finally
        {
            // Closing happens after all node, message and signal handles have been used; none of
            // them are kept in the returned model.
            Kvadblib.Close(dbHandle);

            TryDeleteTranscodedCopy(transcodedTempPath);
        }
    }

    /// <summary>
    /// Called from the finally block with null when no copy was made; deletion errors are swallowed
    /// so that cleanup never replaces the load result or its error.
    /// </summary>
    private static void TryDeleteTranscodedCopy(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Temporary files are transient; ignore cleanup failures.
        }
    }

    /// <summary>
    /// Applies value-table recovery for entries the native SDK reader dropped
    /// and records the recovery notes and failures as diagnostics.
    /// </summary>
    /// <remarks>
    /// Known SDK parse diagnostics that fall inside a span the recovery applied
    /// to are replaced by the recovery notes.
    /// </remarks>
    private static void ApplySignalValueTableRecovery(string path, DbcDatabase db, List<string> parseWarnings)
    {
        // The recovery pass may add signal values to the model in db and reports the source line
        // spans it handled, plus notes and failures as text.
        SignalValueTableRecovery.Result recovery = SignalValueTableRecovery.Run(path, db);
        if (recovery.RecoveredSpans.Count > 0)
        {
            // Only SDK diagnostics about lines inside a recovered span are removed, so a warning
            // about a different line stays even when it has the same message text.
            parseWarnings.RemoveAll(warning => IsDiagnosticHealedByRecovery(warning, recovery.RecoveredSpans));
        }

        // Notes come before failures, and both come after the SDK diagnostics that remain.
        parseWarnings.AddRange(recovery.Notes);
        parseWarnings.AddRange(recovery.Failures);
    }

    private static bool IsDiagnosticHealedByRecovery(
        string warning,
        List<SignalValueTableRecovery.LineSpan> recoveredSpans)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return false;
        }

        // Any other kind of diagnostic is kept even when its line falls inside a recovered span.
        if (warning.IndexOf("Number expected for signal value", StringComparison.OrdinalIgnoreCase) < 0
            && warning.IndexOf("Unrecognized keyword", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        Match match = DiagnosticLineNumberRegex.Match(warning);
        // NumberStyles.None accepts digits only, and a number too large for int makes TryParse
        // fail, so such a warning is kept instead of being matched.
        if (!match.Success || !int.TryParse(match.Groups["line"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int line))
        {
            return false;
        }

        foreach (SignalValueTableRecovery.LineSpan span in recoveredSpans)
        {
            if (span.Contains(line))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gathers warnings first and then the last parse error, as one list with exact duplicates
    /// dropped; each entry is trimmed, and blank lines are skipped.
    /// </summary>
    private static List<string> ReadParseDiagnostics()
    {
        List<string> diagnostics = [];

        try
        {
            // The count only acts as a gate; every warning arrives in one string with entries
            // separated by newlines, which is split here.
            if (Kvadblib.GetLastParseWarningCount(out int warningCount) == Kvadblib.Status.OK && warningCount > 0)
            {
                if (Kvadblib.GetLastParseWarning(out string warning) == Kvadblib.Status.OK && !string.IsNullOrWhiteSpace(warning))
                {
                    // Duplicates are dropped on the raw trimmed text before enrichment, using
                    // ordinal comparison, so entries that differ only in case are both kept.
                    foreach (string entry in warning.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                                 .Select(entry => entry.Trim())
                                 .Where(entry => entry.Length > 0)
                                 .Distinct(StringComparer.Ordinal))
                    {
                        diagnostics.Add(EnrichParseDiagnostic(entry));
                    }
                }
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Retained for older native runtimes that do not export parse-warning retrieval.
        }

        try
        {
            // Error lines are checked against the list only after enrichment, so an error line
            // whose text equals an earlier warning is not added twice.
            if (Kvadblib.GetLastParseError(out string lastParseError) == Kvadblib.Status.OK && !string.IsNullOrWhiteSpace(lastParseError))
            {
                foreach (string entry in lastParseError.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
                {
                    string enriched = EnrichParseDiagnostic(entry);
                    if (!diagnostics.Contains(enriched, StringComparer.Ordinal))
                    {
                        diagnostics.Add(enriched);
                    }
                }
            }
        }
        catch (EntryPointNotFoundException)
        {
            // For compatibility with native runtimes that don't export GetLastParseError.
        }

        return diagnostics;
    }

    private static string EnrichParseDiagnostic(string diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
        {
            return string.Empty;
        }

        string normalized = diagnostic.Trim();
        Match match = ParseDiagnosticRegex.Match(normalized);
        if (!match.Success)
        {
            return normalized;
        }

        string message = match.Groups["message"].Value.Trim();
        string explanation = GetParseDiagnosticExplanation(message);
        if (string.IsNullOrWhiteSpace(explanation))
        {
            return normalized;
        }

        // The period is added only when missing, so a message that already ends in one does not
        // get a second.
        if (!normalized.EndsWith(".", StringComparison.Ordinal))
        {
            normalized += ".";
        }

        return normalized + " " + explanation;
    }

    /// <summary>
    /// Matches case-insensitive substrings in a fixed order and returns the first hit, so a message
    /// holding two phrases gets only the explanation for the earlier check; an empty result means
    /// no explanation.
    /// </summary>
    private static string GetParseDiagnosticExplanation(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        if (message.IndexOf("Signal not found", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A DBC entry refers to a signal that is missing.";
        }

        if (message.IndexOf("Message not found", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A DBC entry refers to a message that is missing.";
        }

        if (message.IndexOf("Node not found", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A DBC entry refers to a node that is missing.";
        }

        if (message.IndexOf("Attribute not found", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A DBC entry refers to an attribute definition or attribute value that is missing.";
        }

        if (message.IndexOf("Environment variable not found", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A DBC entry refers to an environment variable that is missing.";
        }

        if (message.IndexOf("Number expected for signal value", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "A VAL_ value table entry uses a negative or non-decimal value, which the kvaDbLib DBC parser cannot read; that entry and the ones after it in the same VAL_ statement are dropped.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the nodes in SDK order, with each entry keeping its native handle for the receiver
    /// checks in ReadSignal; no nodes gives an empty list, and any status other than OK or
    /// Err_NoNode throws through Check.
    /// </summary>
    private static List<NativeNodeInfo> ReadNodes(Kvadblib.Hnd dbHandle)
    {
        List<NativeNodeInfo> nodes = [];
        Kvadblib.Status status = Kvadblib.GetFirstNode(dbHandle, out Kvadblib.NodeHnd nodeHandle);
        if (status == Kvadblib.Status.Err_NoNode)
        {
            return nodes;
        }

        Check(status, "GetFirstNode");

        // The name buffer is passed by ref and kept across iterations, while the comment is reset
        // on each pass so that one node's comment cannot carry over to the next.
        string? name = default;
        while (true)
        {
            string comment = string.Empty;

            Check(Kvadblib.GetNodeName(nodeHandle, ref name), "GetNodeName");
            // A failed comment lookup is not fatal; the node is still recorded with an empty
            // comment.
            if (Kvadblib.GetNodeComment(nodeHandle, ref comment) != Kvadblib.Status.OK)
            {
                comment = string.Empty;
            }

            // Nodes with blank names are skipped, but iteration still moves on from their handle,
            // so later nodes are still read.
            if (!string.IsNullOrWhiteSpace(name))
            {
                nodes.Add(new NativeNodeInfo
                {
                    Handle = nodeHandle,
                    Name = name.Trim(),
                    Comment = comment ?? string.Empty,
                    Attributes = ReadNodeAttributes(nodeHandle)
                });
            }

            status = Kvadblib.GetNextNode(dbHandle, ref nodeHandle);
            if (status == Kvadblib.Status.Err_NoNode)
            {
                break;
            }

            Check(status, "GetNextNode");
        }

        return nodes;
    }

    /// <summary>
    /// Treats the database as J1939 when the SDK database flags have the IS_J1939 bit set, or,
    /// failing that, when a ProtocolType attribute has the string value "J1939" after trimming,
    /// compared without case; a failed lookup at either step counts as not J1939.
    /// </summary>
    private static bool ReadDatabaseIsJ1939(Kvadblib.Hnd dbHandle)
    {
        Kvadblib.DATABASE flags = default;
        if (Kvadblib.GetFlags(dbHandle, ref flags) == Kvadblib.Status.OK && (flags & Kvadblib.DATABASE.IS_J1939) == Kvadblib.DATABASE.IS_J1939)
        {
            return true;
        }

        if (Kvadblib.GetAttributeByName(dbHandle, "ProtocolType", out Kvadblib.AttributeHnd attribute) == Kvadblib.Status.OK
            && Kvadblib.GetAttributeValueString(attribute, out string? value) == Kvadblib.Status.OK
            && string.Equals((value ?? string.Empty).Trim(), "J1939", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// An empty definition list comes back when the first lookup reports Err_NoAttrib; any other
    /// failure throws through Check.
    /// </summary>
    private static List<DbcAttributeDefinition> ReadAttributeDefinitions(Kvadblib.Hnd dbHandle)
    {
        List<DbcAttributeDefinition> definitions = [];
        Kvadblib.Status status = Kvadblib.GetFirstAttributeDefinition(dbHandle, out Kvadblib.AttributeDefHnd definitionHandle);
        if (status == Kvadblib.Status.Err_NoAttrib)
        {
            return definitions;
        }

        Check(status, "GetFirstAttributeDefinition");

        while (true)
        {
            definitions.Add(ReadAttributeDefinition(definitionHandle));

            // The same handle variable is passed as source and destination, so the cursor advances
            // in place.
            status = Kvadblib.GetNextAttributeDefinition(definitionHandle, ref definitionHandle);
            if (status == Kvadblib.Status.Err_NoAttrib)
            {
                break;
            }

            Check(status, "GetNextAttributeDefinition");
        }

        return definitions;
    }

    /// <summary>
    /// Reads the name, type and owner first; type-specific defaults and limits are filled only for
    /// the five types the switch covers, and any other type keeps its model defaults while its type
    /// label comes from the enum's ToString.
    /// </summary>
    private static DbcAttributeDefinition ReadAttributeDefinition(Kvadblib.AttributeDefHnd definitionHandle)
    {
        Kvadblib.AttributeOwner attributeOwner = default;
        Check(Kvadblib.GetAttributeDefinitionName(definitionHandle, out string name), "GetAttributeDefinitionName");
        Check(Kvadblib.GetAttributeDefinitionType(definitionHandle, out Kvadblib.AttributeType attributeType), "GetAttributeDefinitionType");
        Check(Kvadblib.GetAttributeDefinitionOwner(definitionHandle, ref attributeOwner), "GetAttributeDefinitionOwner");

        DbcAttributeDefinition definition = new()
        {
            Name = name ?? string.Empty,
            Type = ToAttributeType(attributeType),
            Owner = ToAttributeOwner(attributeOwner)
        };

        switch (attributeType)
        {
            case Kvadblib.AttributeType.INT:
            // The "Hex" type shares the integer path, so its default and limits come from the
            // integer getter.
            case Kvadblib.AttributeType when attributeType.Equals(HexAttributeType):
                Check(Kvadblib.GetAttributeDefinitionInt(definitionHandle, out int intDefault, out int intMinimum, out int intMaximum), "GetAttributeDefinitionInt");
                definition.IntegerDefault = intDefault;
                definition.IntegerMinimum = intMinimum;
                definition.IntegerMaximum = intMaximum;
                break;

            case Kvadblib.AttributeType.FLOAT:
                Check(Kvadblib.GetAttributeDefinitionFloat(definitionHandle, out float floatDefault, out float floatMinimum, out float floatMaximum), "GetAttributeDefinitionFloat");
                definition.FloatDefault = floatDefault;
                definition.FloatMinimum = floatMinimum;
                definition.FloatMaximum = floatMaximum;
                break;

            case Kvadblib.AttributeType.ENUM:
                // EnumDefault is the value reported by the SDK for the default, stored as given;
                // the enum labels are read separately below.
                Check(Kvadblib.GetAttributeDefinitionEnumeration(definitionHandle, out int enumDefault), "GetAttributeDefinitionEnumeration");
                definition.EnumDefault = enumDefault;
                definition.EnumValues.AddRange(ReadAttributeEnumValues(definitionHandle));
                break;

            case Kvadblib.AttributeType.STRING:
                Check(Kvadblib.GetAttributeDefinitionString(definitionHandle, out string? defaultString), "GetAttributeDefinitionString");
                definition.StringDefault = defaultString ?? string.Empty;
                break;
        }

        return definition;
    }

    /// <summary>
    /// Walks the enum labels of one definition in order, pairing each reported value with its name.
    /// </summary>
    private static List<DbcAttributeEnumValue> ReadAttributeEnumValues(Kvadblib.AttributeDefHnd definitionHandle)
    {
        List<DbcAttributeEnumValue> values = [];
        Kvadblib.Status status = Kvadblib.GetAttributeDefinitionEnumFirst(definitionHandle, out int enumValue, out string enumName);
        if (status == Kvadblib.Status.Err_NoAttrib)
        {
            return values;
        }

        // The loop runs while the SDK returns OK; Err_NoAttrib ends it normally, and any other
        // status, including a failing first call, is thrown through Check.
        while (status == Kvadblib.Status.OK)
        {
            values.Add(new DbcAttributeEnumValue
            {
                Value = enumValue,
                Name = enumName ?? string.Empty
            });

            status = Kvadblib.GetAttributeDefinitionEnumNext(definitionHandle, ref enumValue, ref enumName);
        }

        if (status != Kvadblib.Status.Err_NoAttrib)
        {
            Check(status, "GetAttributeDefinitionEnumNext");
        }

        return values;
    }

    /// <summary>
    /// Merges native nodes whose names differ only in case into one model node; the first one seen
    /// keeps its name spelling and order.
    /// </summary>
    private static List<DbcNode> BuildDistinctNodes(IEnumerable<NativeNodeInfo> nativeNodes)
    {
        List<DbcNode> nodes = [];
        Dictionary<string, DbcNode> byName = new(StringComparer.OrdinalIgnoreCase);

        foreach (NativeNodeInfo nativeNode in nativeNodes)
        {
            if (byName.TryGetValue(nativeNode.Name, out DbcNode? existing))
            {
                // A later duplicate fills the comment only when the kept node has none, and adds
                // only attributes whose names, ignoring case, are not yet present, so the first
                // value of an attribute wins; for example, if both entries have "NodeLayer", the
                // first entry's value stays.
                if (string.IsNullOrWhiteSpace(existing.Comment) && !string.IsNullOrWhiteSpace(nativeNode.Comment))
                {
                    existing.Comment = nativeNode.Comment;
                }

                foreach (DbcAttributeValue attribute in nativeNode.Attributes)
                {
                    if (!existing.Attributes.Exists(existingAttribute => existingAttribute.Name.Equals(attribute.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.Attributes.Add(attribute);
                    }
                }

                continue;
            }

            var node = new DbcNode
            {
                Name = nativeNode.Name,
                Comment = nativeNode.Comment
            };

            node.Attributes.AddRange(nativeNode.Attributes);

            nodes.Add(node);
            byName[nativeNode.Name] = node;
        }

        return nodes;
    }

    /// <summary>
    /// Builds one message model: identity and flags first, then comment and attributes, the J1939
    /// decision, transmitters, and finally the signals, which need the message's mux name and the
    /// native node list.
    /// </summary>
    private static DbcMessage ReadMessage(Kvadblib.MessageHnd msgHandle, IReadOnlyList<NativeNodeInfo> nativeNodes)
    {
        var msg = new DbcMessage();

        Check(Kvadblib.GetMsgIdEx(msgHandle, out int extId), "GetMsgIdEx");
        Check(Kvadblib.GetMsgName(msgHandle, out string name), "GetMsgName");
        Check(Kvadblib.GetMsgDlc(msgHandle, out int dlc), "GetMsgDlc");
        Check(Kvadblib.GetCanMsgFlags(msgHandle, out int canFlags), "GetCanMsgFlags");

        // GetMsgIdEx returns an int, and its bits are kept as they are by the unsigned cast; a
        // negative DLC is clamped to 0.
        msg.Id = (uint)extId;
        msg.Name = name ?? string.Empty;
        msg.Dlc = (uint)Math.Max(0, dlc);
        msg.FrameFormat = ToFrameFormat(canFlags);
        msg.Brs = (canFlags & CanFdMsgBrs) != 0;

        if (Kvadblib.GetMsgComment(msgHandle, out string comment) == Kvadblib.Status.OK)
        {
            msg.Comment = comment ?? string.Empty;
        }

        msg.Attributes.AddRange(ReadMessageAttributes(msgHandle));
        // J1939 detection needs the attributes read just above, and a J1939 message's frame format
        // always becomes "J1939PGN", replacing the CAN or CAN FD value set from the flags; Brs is
        // kept either way.
        msg.IsJ1939 = ReadMessageIsJ1939(msgHandle, msg.Attributes);
        if (msg.IsJ1939)
        {
            msg.FrameFormat = "J1939PGN";
        }

        List<string> transmitters = [];
        // Transmitter names that cannot be read or are blank are skipped quietly, but the loop
        // must end with Err_NoNode; any other final status, including a failing first call,
        // throws.
        Kvadblib.Status txStatus = Kvadblib.GetFirstMsgSendNode(msgHandle, out Kvadblib.NodeHnd txHandle);
        string? txName = default;
        while (txStatus == Kvadblib.Status.OK)
        {
            if (Kvadblib.GetNodeName(txHandle, ref txName) == Kvadblib.Status.OK && !string.IsNullOrWhiteSpace(txName))
            {
                transmitters.Add(txName);
            }

            txStatus = Kvadblib.GetNextMsgSendNode(msgHandle, ref txHandle);
        }

        if (txStatus != Kvadblib.Status.Err_NoNode)
        {
            Check(txStatus, "GetNextMsgSendNode");
        }

        // Transmitter names go through NodeNameList.Format in SDK order, with no dedupe here.
        msg.TxNode = NodeNameList.Format(transmitters);

        // The message-level mux signal name serves only as a fallback selector for multiplexed
        // signals; the handle is checked for null and a zero pointer before its name is asked for,
        // and any failure leaves the name empty.
        string? messageMuxName = string.Empty;
        if (Kvadblib.GetMsgMux(msgHandle, out Kvadblib.SignalHnd messageMuxHandle) == Kvadblib.Status.OK
            && messageMuxHandle != null
            && messageMuxHandle.handle != IntPtr.Zero
            && Kvadblib.GetSignalName(messageMuxHandle, out string muxName) == Kvadblib.Status.OK)
        {
            messageMuxName = muxName ?? string.Empty;
        }

        // A message with no signals is valid; Err_NoSignal from either the first or a later call
        // ends reading, and any other status throws.
        Kvadblib.Status status = Kvadblib.GetFirstSignal(msgHandle, out Kvadblib.SignalHnd signalHandle);
        if (status == Kvadblib.Status.OK)
        {
            while (true)
            {
                msg.Signals.Add(ReadSignal(signalHandle, messageMuxName, nativeNodes));
                status = Kvadblib.GetNextSignal(msgHandle, out signalHandle);
                if (status == Kvadblib.Status.Err_NoSignal)
                {
                    break;
                }

                Check(status, "GetNextSignal");
            }
        }
        else if (status != Kvadblib.Status.Err_NoSignal)
        {
            Check(status, "GetFirstSignal");
        }

        return msg;
    }

    /// <summary>
    /// Treats a message as J1939 when its SDK flags have the IS_J1939 bit set, or, failing that,
    /// when its attributes include VFrameFormat with the trimmed string value "3"; names are
    /// compared without case.
    /// </summary>
    private static bool ReadMessageIsJ1939(Kvadblib.MessageHnd msgHandle, List<DbcAttributeValue> attributes)
    {
        if (Kvadblib.GetMsgFlags(msgHandle, out Kvadblib.MESSAGE flags) == Kvadblib.Status.OK && (flags & Kvadblib.MESSAGE.IS_J1939) == Kvadblib.MESSAGE.IS_J1939)
        {
            return true;
        }

        return attributes.Exists(attribute =>
            string.Equals(attribute.Name, "VFrameFormat", StringComparison.OrdinalIgnoreCase)
            && string.Equals((attribute.Value ?? string.Empty).Trim(), "3", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads a signal's layout, scaling, limits, text, attributes, receivers, multiplexing and
    /// value table; later multiplexing queries refine or replace what the earlier ones set, so
    /// their order matters.
    /// </summary>
    private static DbcSignal ReadSignal(
        Kvadblib.SignalHnd sigHandle,
        string? messageMuxName,
        IReadOnlyList<NativeNodeInfo> nativeNodes)
    {
        var signal = new DbcSignal();

        Check(Kvadblib.GetSignalName(sigHandle, out string name), "GetSignalName");
        Check(Kvadblib.GetSignalValueSize(sigHandle, out int sdkStartBit, out int length), "GetSignalValueSize");
        Check(Kvadblib.GetSignalEncoding(sigHandle, out Kvadblib.SignalEncoding byteOrder), "GetSignalEncoding");
        Check(Kvadblib.GetSignalRepresentationType(sigHandle, out Kvadblib.SignalType valueType), "GetSignalRepresentationType");
        Check(Kvadblib.GetSignalValueScaling(sigHandle, out double factor, out double offset), "GetSignalValueScaling");
        Check(Kvadblib.GetSignalValueLimits(sigHandle, out double minimum, out double maximum), "GetSignalValueLimits");

        signal.Name = name ?? string.Empty;
        // Any encoding other than MOTOROLA is reported as Intel.
        signal.ByteOrder = byteOrder == Kvadblib.SignalEncoding.MOTOROLA ? "Motorola" : "Intel";
        signal.ValueType = ToValueType(valueType);
        // The start bit is converted for Motorola signals only, and a negative result or length is
        // clamped to 0 before the unsigned cast.
        signal.StartBit = (uint)Math.Max(0, ToDbcStartBit(sdkStartBit, length, signal.ByteOrder));
        signal.Length = (uint)Math.Max(0, length);
        signal.Factor = factor;
        signal.Offset = offset;
        signal.Minimum = minimum;
        signal.Maximum = maximum;

        if (Kvadblib.GetSignalUnit(sigHandle, out string unit) == Kvadblib.Status.OK)
        {
            signal.Unit = unit ?? string.Empty;
        }

        if (Kvadblib.GetSignalComment(sigHandle, out string comment) == Kvadblib.Status.OK)
        {
            signal.Comment = comment ?? string.Empty;
        }

        signal.Attributes.AddRange(ReadSignalAttributes(sigHandle));

        List<string> receivers = [];
        // Receivers are found by asking the SDK, for each native node handle, whether the signal
        // lists it; Err_NoNode means "not a receiver", and any other non-OK status throws.
        foreach (NativeNodeInfo node in nativeNodes)
        {
            Kvadblib.Status rxStatus = Kvadblib.SignalContainsReceiveNode(sigHandle, node.Handle);
            if (rxStatus == Kvadblib.Status.OK)
            {
                receivers.Add(node.Name);
            }
            else if (rxStatus != Kvadblib.Status.Err_NoNode)
            {
                Check(rxStatus, "SignalContainsReceiveNode");
            }
        }

        signal.Receivers = NodeNameList.Format(receivers);

        // The mux state helper gives a fallback: a signal with a mux value of 0 or more gets the
        // message's mux name as selector and a one-value range, for example value 5 gives the
        // range 5 to 5, unless a selector or range is already present.
        if (KvaDbLibMuxState.Read(sigHandle, out bool isMultiplexor, out int muxValue) == Kvadblib.Status.OK)
        {
            signal.Multiplexing = KvaDbLibMuxState.Format(isMultiplexor, muxValue);

            if (string.IsNullOrWhiteSpace(signal.MuxSelector) && muxValue >= 0 && !string.IsNullOrWhiteSpace(messageMuxName))
            {
                signal.MuxSelector = messageMuxName;
            }

            if (signal.MuxRanges.Count == 0 && muxValue >= 0)
            {
                signal.MuxRanges.Add(new DbcSignalMuxRange
                {
                    From = (uint)muxValue,
                    To = (uint)muxValue
                });
            }
        }

        long from = default;
        long to = default;

        // A selector resolved from the signal's own mux handle replaces the message-level fallback
        // set above.
        if (Kvadblib.GetSignalMux(sigHandle, out Kvadblib.SignalHnd muxHandle) == Kvadblib.Status.OK
            && muxHandle != null
            && muxHandle.handle != IntPtr.Zero
            && Kvadblib.GetSignalName(muxHandle, out string muxName) == Kvadblib.Status.OK)
        {
            signal.MuxSelector = muxName ?? string.Empty;
        }

        // When the SDK reports explicit ranges, they replace the single-value fallback; ranges
        // that fail to read or have a negative end are skipped one by one, so the list may end up
        // shorter than the count.
        if (Kvadblib.GetSignalMuxRangeCount(sigHandle, out int rangeCount) == Kvadblib.Status.OK && rangeCount > 0)
        {
            signal.MuxRanges.Clear();
            for (int i = 0; i < rangeCount; i++)
            {
                if (Kvadblib.GetSignalMuxRange(sigHandle, i, ref from, ref to) == Kvadblib.Status.OK
                    && from >= 0
                    && to >= 0)
                {
                    signal.MuxRanges.Add(new DbcSignalMuxRange
                    {
                        From = (uint)from,
                        To = (uint)to
                    });
                }
            }
        }

        // Value-table pairs are read until the SDK returns anything other than OK; unlike the
        // other walks, a failing status here ends the list without an exception.
        Kvadblib.Status enumStatus = Kvadblib.GetFirstEnumValuePair(sigHandle, out Kvadblib.EnumValueHnd enumHandle, out int enumValue, out string enumText);
        while (enumStatus == Kvadblib.Status.OK)
        {
            signal.SignalValues.Add(new DbcSignalValue
            {
                Value = enumValue,
                Text = enumText ?? string.Empty
            });

            enumStatus = Kvadblib.GetNextEnumValuePair(sigHandle, out enumHandle, out enumValue, out enumText);
        }

        return signal;
    }

    /// <summary>
    /// These four wrappers differ only in which owner's first attribute they fetch; the shared
    /// walker gets the first handle and its status.
    /// </summary>
    private static List<DbcAttributeValue> ReadMessageAttributes(Kvadblib.MessageHnd messageHandle)
    {
        Kvadblib.Status status = Kvadblib.GetFirstMsgAttribute(messageHandle, out Kvadblib.AttributeHnd attributeHandle);
        return ReadAttributes(attributeHandle, status);
    }

    private static List<DbcAttributeValue> ReadDatabaseAttributes(Kvadblib.Hnd dbHandle)
    {
        Kvadblib.Status status = Kvadblib.GetFirstAttribute(dbHandle, out Kvadblib.AttributeHnd attributeHandle);
        return ReadAttributes(attributeHandle, status);
    }

    private static List<DbcAttributeValue> ReadNodeAttributes(Kvadblib.NodeHnd nodeHandle)
    {
        Kvadblib.Status status = Kvadblib.GetFirstNodeAttribute(nodeHandle, out Kvadblib.AttributeHnd attributeHandle);
        return ReadAttributes(attributeHandle, status);
    }

    private static List<DbcAttributeValue> ReadSignalAttributes(Kvadblib.SignalHnd signalHandle)
    {
        Kvadblib.Status status = Kvadblib.GetFirstSignalAttribute(signalHandle, out Kvadblib.AttributeHnd attributeHandle);
        return ReadAttributes(attributeHandle, status);
    }

    /// <summary>
    /// Walks an attribute chain from a first handle; Err_NoAttrib on the first call gives an empty
    /// list, and every failure is reported under the "GetFirstAttribute" or "GetNextAttribute"
    /// label whichever owner it belongs to.
    /// </summary>
    private static List<DbcAttributeValue> ReadAttributes(Kvadblib.AttributeHnd attributeHandle, Kvadblib.Status status)
    {
        List<DbcAttributeValue> values = [];
        if (status == Kvadblib.Status.Err_NoAttrib)
        {
            return values;
        }

        Check(status, "GetFirstAttribute");

        Kvadblib.AttributeHnd nextHandle = default;
        while (true)
        {
            values.Add(ReadAttributeValue(attributeHandle));

            // The next handle goes into a separate variable and is copied back only after the
            // status is checked, so the current handle is still the one that was read when an
            // error is thrown.
            status = Kvadblib.GetNextAttribute(attributeHandle, ref nextHandle);
            if (status == Kvadblib.Status.Err_NoAttrib)
            {
                break;
            }

            Check(status, "GetNextAttribute");
            attributeHandle = nextHandle;
        }

        return values;
    }

    /// <summary>
    /// Every value is stored as a string: numbers are formatted with the invariant culture, an enum
    /// attribute stores its reported integer and not its label, and types outside the switch store
    /// an empty string.
    /// </summary>
    private static DbcAttributeValue ReadAttributeValue(Kvadblib.AttributeHnd attributeHandle)
    {
        Check(Kvadblib.GetAttributeName(attributeHandle, out string name), "GetAttributeName");
        Check(Kvadblib.GetAttributeType(attributeHandle, out Kvadblib.AttributeType attributeType), "GetAttributeType");

        DbcAttributeValue attribute = new()
        {
            Name = name ?? string.Empty
        };

        switch (attributeType)
        {
            case Kvadblib.AttributeType.INT:
            case Kvadblib.AttributeType when attributeType.Equals(HexAttributeType):
                Check(Kvadblib.GetAttributeValueInt(attributeHandle, out int intValue), "GetAttributeValueInt");
                attribute.Value = intValue.ToString(CultureInfo.InvariantCulture);
                break;

            case Kvadblib.AttributeType.FLOAT:
                Check(Kvadblib.GetAttributeValueFloat(attributeHandle, out float floatValue), "GetAttributeValueFloat");
                attribute.Value = floatValue.ToString(CultureInfo.InvariantCulture);
                break;

            case Kvadblib.AttributeType.ENUM:
                Check(Kvadblib.GetAttributeValueEnumeration(attributeHandle, out int enumValue), "GetAttributeValueEnumeration");
                attribute.Value = enumValue.ToString(CultureInfo.InvariantCulture);
                break;

            case Kvadblib.AttributeType.STRING:
                Check(Kvadblib.GetAttributeValueString(attributeHandle, out string? stringValue), "GetAttributeValueString");
                attribute.Value = stringValue ?? string.Empty;
                break;

            default:
                attribute.Value = string.Empty;
                break;
        }

        return attribute;
    }

    /// <summary>
    /// Starts at the SDK's bit and steps up length - 1 bits, moving to bit 0 of the previous byte
    /// after bit 7; for example, SDK bit 8 with length 4 gives 9, 10, 11, so 11 is returned, while
    /// bit 14 with length 4 gives 15, then byte 0 bit 0, then 1, so 1 is returned.
    /// </summary>
    private static int ToDbcStartBit(int sdkStartBit, int length, string byteOrder)
    {
        // For Motorola signals, walk the remaining bits from the SDK-reported
        // start bit to find the start bit the editor expects.
        if (!string.Equals(byteOrder, "Motorola", StringComparison.OrdinalIgnoreCase) || length <= 1)
        {
            return sdkStartBit;
        }

        int byteIndex = sdkStartBit / 8;
        int bitInByte = sdkStartBit % 8;

        for (int bit = length - 1; bit > 0; bit--)
        {
            if (bitInByte == 7)
            {
                byteIndex--;
                bitInByte = 0;
            }
            else
            {
                bitInByte++;
            }
        }

        // A walk that runs past byte 0 gives a negative position, which is clamped to 0; for
        // example, bit 6 with length 4 ends at byte -1 bit 1, which is -7, so 0 is returned.
        return Math.Max(0, (byteIndex * 8) + bitInByte);
    }

    /// <summary>
    /// The FD flag is checked first, so the four combinations map to CANFD, CANFDExtended,
    /// StandardCAN and ExtendedCAN by the extended flag.
    /// </summary>
    private static string ToFrameFormat(int canFlags)
    {
        bool ext = (canFlags & CanMsgExt) != 0;
        bool fd = (canFlags & CanFdMsgFdf) != 0;
        if (fd)
        {
            return ext ? "CANFDExtended" : "CANFD";
        }

        return ext ? "ExtendedCAN" : "StandardCAN";
    }

    private static string ToValueType(Kvadblib.SignalType signalType)
    {
        // Any representation other than signed or the two float types, including unknown values,
        // is reported as Unsigned.
        return signalType switch
        {
            Kvadblib.SignalType.SIGNED => "Signed",
            Kvadblib.SignalType.FLOATSINGLEPREC => "Float32",
            Kvadblib.SignalType.FLOATDOUBLEPREC => "Float64",
            _ => "Unsigned"
        };
    }

    private static string ToAttributeType(Kvadblib.AttributeType attributeType)
    {
        // Unmatched values fall back to the enum's own ToString, so an unnamed value appears as
        // its number.
        return attributeType switch
        {
            Kvadblib.AttributeType.INT => "Integer",
            Kvadblib.AttributeType t when t.Equals(HexAttributeType) => "Hex",
            Kvadblib.AttributeType.FLOAT => "Float",
            Kvadblib.AttributeType.ENUM => "Enumeration",
            Kvadblib.AttributeType.STRING => "String",
            _ => attributeType.ToString()
        };
    }

    private static string ToAttributeOwner(Kvadblib.AttributeOwner attributeOwner)
    {
        return attributeOwner switch
        {
            Kvadblib.AttributeOwner.DB => "Database",
            Kvadblib.AttributeOwner.MESSAGE => "Message",
            Kvadblib.AttributeOwner.NODE => "Node",
            Kvadblib.AttributeOwner.SIGNAL => "Signal",
            Kvadblib.AttributeOwner.ENVVAR => "Environment",
            _ => attributeOwner.ToString()
        };
    }

    /// <summary>
    /// Turns any non-OK status into an InvalidOperationException that names the SDK call; TryLoad's
    /// outer catch converts it into the returned error text.
    /// </summary>
    private static void Check(Kvadblib.Status status, string action)
    {
        if (status != Kvadblib.Status.OK)
        {
            throw new InvalidOperationException(action + " failed: " + status);
        }
    }

    /// <summary>
    /// Only a parse failure (Err_DbFileParse) gets the SDK's last parse error added; other
    /// statuses, or a runtime without that export, keep only the status text.
    /// </summary>
    private static string FormatReadFileError(Kvadblib.Status status)
    {
        string message = "ReadFile failed: " + status;
        if (status != Kvadblib.Status.Err_DbFileParse)
        {
            return message;
        }

        try
        {
            if (Kvadblib.GetLastParseError(out string lastParseError) == Kvadblib.Status.OK && !string.IsNullOrWhiteSpace(lastParseError))
            {
                return message + ". " + lastParseError.Trim();
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Keep the native status when the SDK runtime does not expose parse details.
        }

        return message;
    }

    /// <summary>
    /// Adds the inner exception text after " | Inner: " when one exists; a null exception gives an
    /// empty string.
    /// </summary>
    private static string FormatExceptionDetails(Exception ex)
    {
        if (ex == null)
        {
            return string.Empty;
        }

        string message = ex.ToString();
        if (ex.InnerException != null)
        {
            message = message + " | Inner: " + ex.InnerException;
        }

        return message;
    }

    /// <summary>
    /// Holds a native node handle with its trimmed name, comment and attributes, so that ReadSignal
    /// can test receivers against the handle and report the name; the handle is only valid while
    /// the database is open.
    /// </summary>
    private sealed class NativeNodeInfo
    {
        public NativeNodeInfo()
        {
            Attributes = [];
        }

        public Kvadblib.NodeHnd Handle { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public List<DbcAttributeValue> Attributes { get; set; }
    }
}
