/*
 * Keeps in-memory editing sessions of CAN database models and serves them over gRPC. Create or
 * open registers a session under a random id, holding a working model plus a cloned baseline.
 * Every other call looks the session up by that id. List calls map the model to DTOs, update calls
 * change the working model in place, and ReplaceDatabase swaps the whole model. SaveDatabase
 * compares working model and baseline to choose between persisting the unchanged source and
 * writing the edited model, then rebases the session. Message mapping clamps DLC and signal
 * length, clears BRS outside CAN FD and adds nodes named as transmitters or receivers.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Globalization;
using DbcEditor.Backend.Grpc;
using Grpc.Core;
using DbcEditorBackend = DbcEditor.Backend.Grpc.DbcEditor;
using DbcEditor.Backend.Interop;
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Services;

public sealed class DbcEditorGrpcService : DbcEditorBackend.DbcEditorBase
{
    /// <summary>
    /// Cap that NormalizeDlc applies to every J1939 message whatever its frame format; a requested
    /// DLC of 2000 becomes 1785.
    /// </summary>
    private const uint J1939MaxDlc = 1785;
    /// <summary>
    /// Used only by OpenDatabase to load a file into a model.
    /// </summary>
    private readonly IDbcDataSource _dataSource;

    public DbcEditorGrpcService(IDbcDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>
    /// Static, so all service instances share one session map and a session outlives the instance
    /// that created it; nothing in this class removes an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DbcEditorSession> Sessions = new();

    public override Task<OpenDatabaseReply> CreateDatabase(CreateDatabaseRequest request, ServerCallContext context)
    {
        // Format "N" yields 32 hex digits without hyphens, the id every later call must send back.
        var sessionId = Guid.NewGuid().ToString("N");
        // Both models get an empty SourcePath, so SaveDatabase's unchanged check always fails for
        // a new database and its first save takes the edited path; CanSaveLosslessly is true so
        // that path is not blocked.
        Sessions[sessionId] = new DbcEditorSession
        {
            Database = new DbcDatabase
            {
                SourcePath = string.Empty,
                IsJ1939 = request?.IsJ1939 ?? false,
            },
            OriginalDatabase = new DbcDatabase
            {
                SourcePath = string.Empty,
                IsJ1939 = request?.IsJ1939 ?? false,
            },
            CanSaveLosslessly = true,
            SaveSafetyMessage = string.Empty,
        };

        // A null request yields a non-J1939 database, matching the session built above.
        return Task.FromResult(new OpenDatabaseReply
        {
            SessionId = sessionId,
            SourcePath = string.Empty,
            IsJ1939 = request?.IsJ1939 ?? false,
            CanSaveLosslessly = true,
            SaveSafetyMessage = string.Empty,
        });
    }

    public override Task<OpenDatabaseReply> OpenDatabase(OpenDatabaseRequest request, ServerCallContext context)
    {
        // Checked before the try block so a bad path is reported as InvalidArgument rather than
        // wrapped as Internal.
        if (string.IsNullOrWhiteSpace(request.Path) || !File.Exists(request.Path))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Invalid file path."));
        }

        try
        {
            var loadResult = _dataSource.Load(request.Path);
            var db = loadResult.Database;
            // The result decides whether later edited saves need AllowUnsafeEditedSave; it is
            // computed once here and stored on the session.
            var saveSafety = DatabaseSaveSafetyAnalyzer.Analyze(request.Path, db);
            var sessionId = Guid.NewGuid().ToString("N");

            Sessions[sessionId] = new DbcEditorSession
            {
                Database = db,
                OriginalDatabase = DatabaseModelCloner.Clone(db),
                CanSaveLosslessly = saveSafety.CanSaveLosslessly,
                SaveSafetyMessage = saveSafety.Message,
            };

            return Task.FromResult(new OpenDatabaseReply
            {
                SessionId = sessionId,
                SourcePath = db.SourcePath,
                IsJ1939 = db.IsJ1939,
                CanSaveLosslessly = saveSafety.CanSaveLosslessly,
                SaveSafetyMessage = saveSafety.Message ?? string.Empty,
                ParseWarnings = { loadResult.ParseWarnings ?? Array.Empty<string>() },
            });
        }
        catch (RpcException)
        {
            // RpcExceptions pass through unchanged so their status codes are not turned into
            // Internal below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes Internal; its message is shown as is only when
            // UserFacingErrors recognizes it, otherwise the full exception text goes through
            // OpenFailedUnexpected.
            throw new RpcException(new Status(
                StatusCode.Internal,
                UserFacingErrors.IsUserFacingMessage(ex.Message) ? ex.Message : UserFacingErrors.OpenFailedUnexpected(ex.ToString())));
        }
    }

    public override Task<DatabaseSummaryReply> GetDatabaseSummary(DatabaseSummaryRequest request, ServerCallContext context)
    {
        // Message count comes from the working model, the save flags from the session, so the
        // summary reflects unsaved edits and the latest save.
        var session = GetSessionState(request.SessionId);
        var db = session.Database;
        return Task.FromResult(new DatabaseSummaryReply
        {
            SessionId = request.SessionId,
            SourcePath = db.SourcePath,
            MessageCount = db.Messages.Count,
            IsJ1939 = db.IsJ1939,
            CanSaveLosslessly = session.CanSaveLosslessly,
            SaveSafetyMessage = session.SaveSafetyMessage ?? string.Empty,
        });
    }

    public override Task<ListMessagesReply> ListMessages(ListMessagesRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        var reply = new ListMessagesReply();
        // The method group binds to the overload taking a DbcMessage, which builds the DTO.
        reply.Messages.AddRange(db.Messages.Select(MapMessage));
        return Task.FromResult(reply);
    }

    public override Task<ListNodesReply> ListNodes(ListNodesRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        var reply = new ListNodesReply();
        reply.Nodes.AddRange(db.Nodes.Select(MapNode));
        return Task.FromResult(reply);
    }

    public override Task<ListDatabaseAttributesReply> ListDatabaseAttributes(ListDatabaseAttributesRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        var reply = new ListDatabaseAttributesReply();
        // Database-level attribute values with blank names are left out of the reply.
        reply.Attributes.AddRange(MapAttributeValues(db.Attributes));
        return Task.FromResult(reply);
    }

    public override Task<ListAttributeDefinitionsReply> ListAttributeDefinitions(ListAttributeDefinitionsRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        var reply = new ListAttributeDefinitionsReply();
        reply.AttributeDefinitions.AddRange(db.AttributeDefinitions.Select(MapAttributeDefinition));
        return Task.FromResult(reply);
    }

    public override Task<ReplaceDatabaseReply> ReplaceDatabase(ReplaceDatabaseRequest request, ServerCallContext context)
    {
        var session = GetSessionState(request.SessionId);
        // The snapshot becomes the new working model but keeps the old SourcePath; baseline and
        // save flags stay, so the next save compares it against the last opened or saved state.
        // Mapping runs before the assignment, so an invalid attribute definition throws and leaves
        // the session as it was. A null snapshot gives an empty non-J1939 model.
        session.Database = MapDatabaseSnapshot(request.Database, session.Database.SourcePath);
        return Task.FromResult(new ReplaceDatabaseReply { Success = true });
    }

    public override Task<UpdateAttributeDefinitionReply> UpdateAttributeDefinition(UpdateAttributeDefinitionRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        // A null definition becomes an empty DTO and then fails the name check below.
        var requested = request.AttributeDefinition ?? new AttributeDefinitionDto();
        var originalName = (requested.OriginalName ?? string.Empty).Trim();
        var nextName = (requested.Name ?? string.Empty).Trim();

        if (nextName.Length == 0)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Attribute definition name is required."));
        }

        // Validate owner, type and numbers before the session's database is touched.
        _ = MapAttributeDefinition(requested);

        // OriginalName is tried first so a rename finds its entry; then the new name, so a request
        // without OriginalName updates a same-named definition instead of adding one. Both matches
        // ignore case. Example: OriginalName "A", Name "B" updates "A" and renames it unless
        // another "B" exists.
        var existing = db.AttributeDefinitions.FirstOrDefault(definition => definition.Name.Equals(originalName, StringComparison.OrdinalIgnoreCase))
            ?? db.AttributeDefinitions.FirstOrDefault(definition => definition.Name.Equals(nextName, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            // Appended before its fields are set; the parsing below repeats checks that already
            // passed at the validation call above, so it cannot throw halfway and leave a
            // half-filled entry.
            existing = new DbcAttributeDefinition();
            db.AttributeDefinitions.Add(existing);
        }
        else
        {
            // Any other definition already using the new name, in any case, blocks the update.
            var conflict = db.AttributeDefinitions.FirstOrDefault(definition =>
                !ReferenceEquals(definition, existing)
                && definition.Name.Equals(nextName, StringComparison.OrdinalIgnoreCase));
            if (conflict is not null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "An attribute definition with that name already exists."));
            }
        }

        existing.Name = nextName;
        existing.Owner = NormalizeAttributeOwner(requested.Owner);
        existing.Type = NormalizeAttributeType(requested.Type);
        // Every typed field is reset so values from a former type do not linger; only the fields
        // of the new type are filled below.
        existing.IntegerDefault = null;
        existing.IntegerMinimum = null;
        existing.IntegerMaximum = null;
        existing.FloatDefault = null;
        existing.FloatMinimum = null;
        existing.FloatMaximum = null;
        existing.StringDefault = string.Empty;
        existing.EnumDefault = null;
        existing.EnumValues.Clear();

        // Type has been normalized to one of the five names, so exactly one case runs.
        switch (existing.Type)
        {
            case "Integer":
            case "Hex":
                existing.IntegerDefault = ParseOptionalInt(requested.DefaultValue, "default value", required: true);
                existing.IntegerMinimum = ParseOptionalInt(requested.Minimum, "minimum", required: true);
                existing.IntegerMaximum = ParseOptionalInt(requested.Maximum, "maximum", required: true);
                break;
            case "Float":
                existing.FloatDefault = ParseOptionalDouble(requested.DefaultValue, "default value", required: true);
                existing.FloatMinimum = ParseOptionalDouble(requested.Minimum, "minimum", required: true);
                existing.FloatMaximum = ParseOptionalDouble(requested.Maximum, "maximum", required: true);
                break;
            case "String":
                // String defaults are stored untrimmed, unlike names.
                existing.StringDefault = requested.DefaultValue ?? string.Empty;
                break;
            case "Enumeration":
                existing.EnumDefault = ParseOptionalInt(requested.DefaultValue, "default value", required: true);
                // Enumeration values replace the old list; null names become empty strings.
                existing.EnumValues.AddRange(requested.EnumValues.Select(value => new DbcAttributeEnumValue
                {
                    Value = value.Value,
                    Name = value.Name ?? string.Empty,
                }));
                break;
        }

        return Task.FromResult(new UpdateAttributeDefinitionReply { Success = true });
    }

    public override Task<UpdateMessageReply> UpdateMessage(UpdateMessageRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        // Lookup falls back from id plus name, to id alone, to name alone, so changing only the
        // name or only the id still updates the same message. If nothing matches, a new message is
        // appended.
        var existing = db.Messages.FirstOrDefault(m => m.Id == request.Message.Id && m.Name == request.Message.Name)
                       ?? db.Messages.FirstOrDefault(m => m.Id == request.Message.Id)
                       ?? db.Messages.FirstOrDefault(m => m.Name == request.Message.Name);

        if (existing is null)
        {
            existing = new DbcMessage();
            db.Messages.Add(existing);
        }

        // Captured before ApplyMessageUpdate overwrites them, so ResolveDlc can tell whether
        // format or DLC actually changed.
        var previousFrameFormat = existing.FrameFormat;
        var previousDlc = existing.Dlc;
        // A blank frame format is treated as "StandardCAN".
        var requestedFrameFormat = string.IsNullOrWhiteSpace(request.Message.FrameFormat)
            ? "StandardCAN"
            : request.Message.FrameFormat;

        ApplyMessageUpdate(db, existing, request.Message, requestedFrameFormat, previousFrameFormat, previousDlc);

        return Task.FromResult(new UpdateMessageReply { Success = true });
    }

    public override Task<UpdateNodeReply> UpdateNode(UpdateNodeRequest request, ServerCallContext context)
    {
        var db = GetSessionDatabase(request.SessionId);
        var originalName = (request.Node?.OriginalName ?? string.Empty).Trim();
        var nextName = (request.Node?.Name ?? string.Empty).Trim();

        if (nextName.Length == 0)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Node name is required."));
        }

        // Same lookup order as for attribute definitions: original name first, then the new name,
        // both ignoring case.
        var existing = db.Nodes.FirstOrDefault(node => node.Name.Equals(originalName, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = db.Nodes.FirstOrDefault(node => node.Name.Equals(nextName, StringComparison.OrdinalIgnoreCase));
        }

        if (existing is null)
        {
            existing = new DbcNode();
            db.Nodes.Add(existing);
        }
        else
        {
            // A different node already holding the new name, in any case, rejects the rename.
            var conflict = db.Nodes.FirstOrDefault(node =>
                !ReferenceEquals(node, existing)
                && node.Name.Equals(nextName, StringComparison.OrdinalIgnoreCase));
            if (conflict is not null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "A node with that name already exists."));
            }
        }

        // Kept so message and signal references can be rewritten after the rename.
        var previousName = existing.Name;

        existing.Name = nextName;
        existing.Comment = request.Node?.Comment ?? string.Empty;

        // The request's attribute list replaces the node's list entirely; entries with blank names
        // are dropped.
        existing.Attributes.Clear();
        existing.Attributes.AddRange(MapAttributeValues(request.Node?.Attributes));

        // References are rewritten only for a real rename; a new node has no previous name, and a
        // case-only change such as "ecu" to "ECU" leaves existing references spelled as before.
        if (!string.IsNullOrWhiteSpace(previousName) && !previousName.Equals(nextName, StringComparison.OrdinalIgnoreCase))
        {
            RenameNodeReferences(db, previousName, nextName);
        }

        return Task.FromResult(new UpdateNodeReply { Success = true });
    }

    public override Task<SaveDatabaseReply> SaveDatabase(SaveDatabaseRequest request, ServerCallContext context)
    {
        try
        {
            var session = GetSessionState(request.SessionId);
            var db = session.Database;

            // Thrown inside the try but rethrown untouched by the RpcException handler, so it
            // stays InvalidArgument.
            if (string.IsNullOrWhiteSpace(request.OutputPath))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Output path is required."));
            }

            // Counts as unchanged only if the baseline has a source file still on disk and the
            // comparer finds the models equivalent; new databases, with an empty path, never
            // qualify.
            var structurallyUnchanged =
                session.OriginalDatabase is not null &&
                !string.IsNullOrWhiteSpace(session.OriginalDatabase.SourcePath) &&
                File.Exists(session.OriginalDatabase.SourcePath) &&
                IsSemanticallyEquivalent(session.OriginalDatabase, db);

            string? saveError;
            if (structurallyUnchanged)
            {
                // The unchanged path hands the source and output paths to VerifiedDatabaseSaver
                // instead of serializing the model.
                if (!VerifiedDatabaseSaver.TryPersistUnchangedSource(db.SourcePath, request.OutputPath, out saveError))
                {
                    throw new RpcException(new Status(StatusCode.Internal, UserFacingErrors.UnchangedSaveFailed(saveError)));
                }
            }
            else
            {
                // Edited saves are refused with FailedPrecondition when the check made at open
                // failed, unless the client sets AllowUnsafeEditedSave; the stored message is
                // shown, or fixed text when it is blank.
                if (!session.CanSaveLosslessly && !request.AllowUnsafeEditedSave)
                {
                    throw new RpcException(new Status(
                        StatusCode.FailedPrecondition,
                        string.IsNullOrWhiteSpace(session.SaveSafetyMessage)
                            ? "Edited saving is blocked because this database did not pass the kvaDbLib round-trip safety check."
                            : session.SaveSafetyMessage));
                }

                // Serialization errors reach the client verbatim only when recognized as
                // user-facing; otherwise they are wrapped.
                if (!VerifiedDatabaseSaver.TrySave(request.OutputPath, db, out saveError))
                {
                    throw new RpcException(new Status(
                        StatusCode.Internal,
                        UserFacingErrors.IsUserFacingMessage(saveError) ? saveError! : UserFacingErrors.EditedSaveFailedThroughKvaDbLib(saveError)));
                }
            }

            // After a successful save the session is rebased on the output file: a fresh baseline
            // clone means a save without further edits takes the unchanged path, and edited saves
            // are no longer blocked.
            db.SourcePath = request.OutputPath;
            session.OriginalDatabase = DatabaseModelCloner.Clone(db);
            session.OriginalDatabase.SourcePath = request.OutputPath;
            session.CanSaveLosslessly = true;
            session.SaveSafetyMessage = string.Empty;

            return Task.FromResult(new SaveDatabaseReply
            {
                Success = true,
                OutputPath = request.OutputPath,
            });
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new RpcException(new Status(
                StatusCode.Internal,
                UserFacingErrors.IsUserFacingMessage(ex.Message) ? ex.Message : UserFacingErrors.SaveFailedUnexpected(ex.ToString())));
        }
    }

    /// <summary>
    /// Clamps a requested DLC by message kind. J1939 caps at J1939MaxDlc. CAN FD rounds up to the
    /// next allowed length: 10 gives 12, 33 gives 48, 70 gives the fallback 64. Every other format,
    /// including unknown strings, caps at 8.
    /// </summary>
    private static uint NormalizeDlc(bool isJ1939Message, string frameFormat, uint dlc)
    {
        if (isJ1939Message)
        {
            return dlc <= J1939MaxDlc ? dlc : J1939MaxDlc;
        }

        if (frameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase) ||
            frameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase))
        {
            // Non-J1939 CAN FD supports discrete payload lengths up to 64 bytes.
            uint[] validCanfdDlcs = [0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64];
            // The FirstOrDefault overload with a default value returns 64 when no allowed length
            // is at least the request.
            return validCanfdDlcs.FirstOrDefault(valid => valid >= dlc, 64u);
        }

        // Standard/Extended CAN payload length is 0-8 bytes.
        return dlc <= 8 ? dlc : 8;
    }

    /// <summary>
    /// Decides whether a DLC is kept verbatim or normalized. A blank previous format normalizes. An
    /// unchanged format, compared ignoring case, with an unchanged DLC keeps the old value even if
    /// out of range, so a CAN FD message with DLC 10 stays 10. Any change normalizes, so switching
    /// that message to StandardCAN yields 8.
    /// </summary>
    private static uint ResolveDlc(bool isJ1939Message, string previousFrameFormat, uint previousDlc, string requestedFrameFormat, uint requestedDlc)
    {
        if (string.IsNullOrWhiteSpace(previousFrameFormat))
        {
            return NormalizeDlc(isJ1939Message, requestedFrameFormat, requestedDlc);
        }

        var frameFormatChanged = !string.Equals(previousFrameFormat, requestedFrameFormat, StringComparison.OrdinalIgnoreCase);
        if (!frameFormatChanged && requestedDlc == previousDlc)
        {
            // Preserve unchanged files byte-for-byte even when they use custom J1939/CAN-FD DLC values.
            return previousDlc;
        }

        return NormalizeDlc(isJ1939Message, requestedFrameFormat, requestedDlc);
    }

    /// <summary>
    /// Returns the start bit as given; no range is imposed.
    /// </summary>
    private static uint NormalizeSignalUnsigned(uint value)
    {
        return value;
    }

    /// <summary>
    /// Clamps signal length to 1 through 64: 0 becomes 1, 100 becomes 64.
    /// </summary>
    private static uint NormalizeSignalLength(uint value)
    {
        if (value < 1)
        {
            return 1;
        }

        return value > 64 ? 64 : value;
    }

    /// <summary>
    /// A blank id or an unknown id both yield NotFound.
    /// </summary>
    private static DbcEditorSession GetSessionState(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || !Sessions.TryGetValue(sessionId, out var session))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Session not found."));
        }

        return session;
    }

    /// <summary>
    /// A null side counts as changed; otherwise the comparer's verdict is used and its difference
    /// details are discarded.
    /// </summary>
    private static bool IsSemanticallyEquivalent(DbcDatabase left, DbcDatabase right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        return DatabaseRoundTripComparer.TryCompare(left, right, out _);
    }

    private static DbcDatabase GetSessionDatabase(string sessionId)
    {
        return GetSessionState(sessionId).Database;
    }

    /// <summary>
    /// Adds a bare node, with only the trimmed name, when no node matches ignoring case; blank
    /// names are ignored.
    /// </summary>
    private static void EnsureNodeExists(DbcDatabase db, string nodeName)
    {
        var trimmed = (nodeName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        if (db.Nodes.Any(node => node.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        db.Nodes.Add(new DbcNode { Name = trimmed });
    }

    /// <summary>
    /// Only message transmitters and signal receivers are rewritten; how names inside each list are
    /// matched is left to NodeNameList.Replace.
    /// </summary>
    private static void RenameNodeReferences(DbcDatabase db, string previousName, string nextName)
    {
        foreach (var message in db.Messages)
        {
            message.TxNode = NodeNameList.Replace(message.TxNode, previousName, nextName);

            foreach (var signal in message.Signals)
            {
                signal.Receivers = NodeNameList.Replace(signal.Receivers, previousName, nextName);
            }
        }
    }

    /// <summary>
    /// Matching is case-sensitive after trimming, so "message" is rejected with InvalidArgument.
    /// </summary>
    private static string NormalizeAttributeOwner(string owner)
    {
        var normalized = (owner ?? string.Empty).Trim();
        return normalized switch
        {
            "Database" => "Database",
            "Message" => "Message",
            "Node" => "Node",
            "Signal" => "Signal",
            "Environment" => "Environment",
            _ => throw new RpcException(new Status(StatusCode.InvalidArgument, "Unsupported attribute definition owner.")),
        };
    }

    /// <summary>
    /// Same exact-match rule as owners; anything else is rejected with InvalidArgument.
    /// </summary>
    private static string NormalizeAttributeType(string type)
    {
        var normalized = (type ?? string.Empty).Trim();
        return normalized switch
        {
            "Integer" => "Integer",
            "Hex" => "Hex",
            "Float" => "Float",
            "String" => "String",
            "Enumeration" => "Enumeration",
            _ => throw new RpcException(new Status(StatusCode.InvalidArgument, "Unsupported attribute definition type.")),
        };
    }

    /// <summary>
    /// Blank input throws when required, otherwise yields null. NumberStyles.Integer with the
    /// invariant culture allows only an optional sign and digits, so text like "0x1F" is rejected
    /// even for Hex definitions.
    /// </summary>
    private static int? ParseOptionalInt(string? rawValue, string fieldName, bool required)
    {
        var trimmed = (rawValue ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            if (required)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Attribute definition " + fieldName + " is required."));
            }

            return null;
        }

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Attribute definition " + fieldName + " must be an integer."));
        }

        return parsed;
    }

    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts a sign, a point and an exponent, so
    /// "1e3" parses but "1,5" is rejected.
    /// </summary>
    private static double? ParseOptionalDouble(string? rawValue, string fieldName, bool required)
    {
        var trimmed = (rawValue ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            if (required)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "Attribute definition " + fieldName + " is required."));
            }

            return null;
        }

        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Attribute definition " + fieldName + " must be numeric."));
        }

        return parsed;
    }

    /// <summary>
    /// Copies a model message into a DTO, including its attributes and mapped signals.
    /// </summary>
    private static MessageDto MapMessage(DbcMessage msg)
    {
        var dto = new MessageDto
        {
            Id = msg.Id,
            Name = msg.Name,
            Dlc = msg.Dlc,
            FrameFormat = msg.FrameFormat,
            IsJ1939 = msg.IsJ1939,
            Brs = msg.Brs,
            TxNode = msg.TxNode,
            Comment = msg.Comment,
        };

        dto.Attributes.AddRange(MapAttributeValues(msg.Attributes));
        dto.Signals.AddRange(msg.Signals.Select(MapSignal));

        return dto;
    }

    /// <summary>
    /// Copies every signal field unchanged; only attribute names are filtered on the way out.
    /// </summary>
    private static SignalDto MapSignal(DbcSignal signal)
    {
        var signalDto = new SignalDto
        {
            Name = signal.Name,
            StartBit = signal.StartBit,
            Length = signal.Length,
            ByteOrder = signal.ByteOrder,
            ValueType = signal.ValueType,
            Factor = signal.Factor,
            Offset = signal.Offset,
            Minimum = signal.Minimum,
            Maximum = signal.Maximum,
            Unit = signal.Unit,
            Receivers = signal.Receivers,
            Multiplexing = signal.Multiplexing,
            MuxSelector = signal.MuxSelector,
            Comment = signal.Comment,
        };

        signalDto.Attributes.AddRange(MapAttributeValues(signal.Attributes));

        signalDto.SignalValues.AddRange(signal.SignalValues.Select(value => new SignalValueDto
        {
            Value = value.Value,
            Text = value.Text,
        }));

        signalDto.MuxRanges.AddRange(signal.MuxRanges.Select(range => new SignalMuxRangeDto
        {
            From = range.From,
            To = range.To,
        }));

        return signalDto;
    }

    /// <summary>
    /// OriginalName equals Name so the client can send it back to UpdateNode to locate the node
    /// after editing the name.
    /// </summary>
    private static NodeDto MapNode(DbcNode node)
    {
        return new NodeDto
        {
            OriginalName = node.Name,
            Name = node.Name,
            Comment = node.Comment,
            Attributes = { MapAttributeValues(node.Attributes) },
        };
    }

    /// <summary>
    /// Builds a model from a snapshot in order: nodes, attribute definitions, database attributes,
    /// then messages. Messages go through ApplyMessageUpdate, so nodes named only as transmitters
    /// or receivers are appended after the snapshot's own nodes. An invalid attribute definition
    /// throws and aborts the whole build.
    /// </summary>
    private static DbcDatabase MapDatabaseSnapshot(DatabaseSnapshotDto? database, string sourcePath)
    {
        var db = new DbcDatabase
        {
            SourcePath = sourcePath ?? string.Empty,
            IsJ1939 = database?.IsJ1939 ?? false,
        };

        if (database is null)
        {
            return db;
        }

        db.Nodes.AddRange(database.Nodes.Select(MapNode));
        db.AttributeDefinitions.AddRange(database.AttributeDefinitions.Select(MapAttributeDefinition));
        db.Attributes.AddRange(MapAttributeValues(database.Attributes));
        foreach (var message in database.Messages)
        {
            db.Messages.Add(MapMessage(db, message));
        }

        return db;
    }

    private static DbcMessage MapMessage(DbcDatabase db, MessageDto message)
    {
        // A null entry becomes an empty DTO rather than failing.
        var messageDto = message ?? new MessageDto();
        var requestedFrameFormat = string.IsNullOrWhiteSpace(messageDto.FrameFormat)
            ? "StandardCAN"
            : messageDto.FrameFormat;

        var dbcMessage = new DbcMessage
        {
            FrameFormat = requestedFrameFormat,
            Dlc = messageDto.Dlc,
        };

        // The requested format and DLC are also passed as the previous ones, so ResolveDlc always
        // keeps the snapshot's DLC verbatim; only BRS and signal length are normalized.
        ApplyMessageUpdate(db, dbcMessage, messageDto, requestedFrameFormat, requestedFrameFormat, messageDto.Dlc);
        return dbcMessage;
    }

    /// <summary>
    /// Numbers are written with the invariant culture, so ParseOptionalInt and ParseOptionalDouble
    /// can read them back.
    /// </summary>
    private static AttributeDefinitionDto MapAttributeDefinition(DbcAttributeDefinition definition)
    {
        var dto = new AttributeDefinitionDto
        {
            OriginalName = definition.Name,
            Name = definition.Name,
            Owner = definition.Owner,
            Type = definition.Type,
            DefaultValue = SerializeAttributeDefaultValue(definition),
            Minimum = SerializeAttributeMinimum(definition),
            Maximum = SerializeAttributeMaximum(definition),
        };

        dto.EnumValues.AddRange(definition.EnumValues.Select(value => new AttributeEnumValueDto
        {
            Value = value.Value,
            Name = value.Name,
        }));

        return dto;
    }

    /// <summary>
    /// Only the name is trimmed; a blank name is not rejected here.
    /// </summary>
    private static DbcNode MapNode(NodeDto? node)
    {
        var dbcNode = new DbcNode
        {
            Name = (node?.Name ?? string.Empty).Trim(),
            Comment = node?.Comment ?? string.Empty,
        };

        dbcNode.Attributes.AddRange(MapAttributeValues(node?.Attributes));

        return dbcNode;
    }

    /// <summary>
    /// Validates and converts in one pass: owner and type must be known names, and numeric fields
    /// are required and parsed per type. A blank name passes here; UpdateAttributeDefinition checks
    /// it separately.
    /// </summary>
    private static DbcAttributeDefinition MapAttributeDefinition(AttributeDefinitionDto? definition)
    {
        var dto = definition ?? new AttributeDefinitionDto();
        var dbcDefinition = new DbcAttributeDefinition
        {
            Name = (dto.Name ?? string.Empty).Trim(),
            Owner = NormalizeAttributeOwner(dto.Owner),
            Type = NormalizeAttributeType(dto.Type),
            StringDefault = string.Empty,
        };

        switch (dbcDefinition.Type)
        {
            case "Integer":
            case "Hex":
                dbcDefinition.IntegerDefault = ParseOptionalInt(dto.DefaultValue, "default value", required: true);
                dbcDefinition.IntegerMinimum = ParseOptionalInt(dto.Minimum, "minimum", required: true);
                dbcDefinition.IntegerMaximum = ParseOptionalInt(dto.Maximum, "maximum", required: true);
                break;
            case "Float":
                dbcDefinition.FloatDefault = ParseOptionalDouble(dto.DefaultValue, "default value", required: true);
                dbcDefinition.FloatMinimum = ParseOptionalDouble(dto.Minimum, "minimum", required: true);
                dbcDefinition.FloatMaximum = ParseOptionalDouble(dto.Maximum, "maximum", required: true);
                break;
            case "String":
                dbcDefinition.StringDefault = dto.DefaultValue ?? string.Empty;
                break;
            case "Enumeration":
                dbcDefinition.EnumDefault = ParseOptionalInt(dto.DefaultValue, "default value", required: true);
                dbcDefinition.EnumValues.AddRange(dto.EnumValues.Select(value => new DbcAttributeEnumValue
                {
                    Value = value.Value,
                    Name = value.Name ?? string.Empty,
                }));
                break;
        }

        return dbcDefinition;
    }

    private static void ApplyMessageUpdate(DbcDatabase db, DbcMessage existing, MessageDto message, string requestedFrameFormat, string previousFrameFormat, uint previousDlc)
    {
        existing.Name = message.Name;
        existing.Id = message.Id;
        existing.FrameFormat = requestedFrameFormat;
        // A "J1939PGN" format forces the J1939 flag on even when the DTO leaves it off. It must be
        // set before ResolveDlc, whose cap depends on it.
        existing.IsJ1939 = message.IsJ1939 || requestedFrameFormat.Equals("J1939PGN", StringComparison.OrdinalIgnoreCase);
        existing.Brs = message.Brs;
        // The stored format keeps the caller's spelling, for example "canfd", since every
        // comparison ignores case.
        existing.Dlc = ResolveDlc(existing.IsJ1939, previousFrameFormat, previousDlc, existing.FrameFormat, message.Dlc);

        // BRS is only valid for CAN-FD frame formats.
        if (!existing.FrameFormat.Equals("CANFD", StringComparison.OrdinalIgnoreCase) &&
            !existing.FrameFormat.Equals("CANFDExtended", StringComparison.OrdinalIgnoreCase))
        {
            existing.Brs = false;
        }

        // Parsing and formatting puts the transmitter list into NodeNameList's standard form
        // before it is stored and used to create nodes.
        existing.TxNode = NodeNameList.Format(NodeNameList.Parse(message.TxNode));
        EnsureReferencedNodesExist(db, existing.TxNode);
        existing.Comment = message.Comment ?? string.Empty;

        // Attributes and signals are replaced wholesale, not merged, so omitting them in a request
        // clears them.
        existing.Attributes.Clear();
        existing.Attributes.AddRange(MapAttributeValues(message.Attributes));

        existing.Signals.Clear();
        foreach (var signal in message.Signals)
        {
            var mappedSignal = MapSignal(signal);
            // Each receiver named on a signal is added as a node if missing.
            EnsureReferencedNodesExist(db, mappedSignal.Receivers);
            existing.Signals.Add(mappedSignal);
        }
    }

    /// <summary>
    /// Converts a signal DTO to a model signal: start bit passes through, length is clamped to 1
    /// through 64, and null texts become empty strings.
    /// </summary>
    private static DbcSignal MapSignal(SignalDto signal)
    {
        var mapped = new DbcSignal
        {
            Name = signal.Name,
            StartBit = NormalizeSignalUnsigned(signal.StartBit),
            Length = NormalizeSignalLength(signal.Length),
            ByteOrder = signal.ByteOrder,
            ValueType = signal.ValueType,
            Factor = signal.Factor,
            Offset = signal.Offset,
            Minimum = signal.Minimum,
            Maximum = signal.Maximum,
            Unit = signal.Unit,
            Receivers = signal.Receivers ?? string.Empty,
            Multiplexing = signal.Multiplexing,
            MuxSelector = signal.MuxSelector ?? string.Empty,
            Comment = signal.Comment ?? string.Empty,
        };

        mapped.Attributes.AddRange(MapAttributeValues(signal.Attributes));

        mapped.SignalValues.AddRange(signal.SignalValues.Select(value => new DbcSignalValue
        {
            Value = value.Value,
            Text = value.Text ?? string.Empty,
        }));

        mapped.MuxRanges.AddRange(signal.MuxRanges.Select(range => new DbcSignalMuxRange
        {
            From = range.From,
            To = range.To,
        }));

        return mapped;
    }

    /// <summary>
    /// Nodes are created one at a time, so a name listed twice is added only once.
    /// </summary>
    private static void EnsureReferencedNodesExist(DbcDatabase db, string nodeList)
    {
        foreach (var nodeName in NodeNameList.Parse(nodeList))
        {
            EnsureNodeExists(db, nodeName);
        }
    }

    /// <summary>
    /// Drops entries with blank names and trims the rest; a null value becomes an empty string.
    /// </summary>
    private static DbcAttributeValue[] MapAttributeValues(IEnumerable<AttributeValueDto>? values)
    {
        return (values ?? Array.Empty<AttributeValueDto>())
            .Where(value => !string.IsNullOrWhiteSpace(value?.Name))
            .Select(value => new DbcAttributeValue
            {
                Name = (value.Name ?? string.Empty).Trim(),
                Value = value.Value ?? string.Empty,
            })
            .ToArray();
    }

    /// <summary>
    /// The reverse direction also drops blank names but does not trim them.
    /// </summary>
    private static AttributeValueDto[] MapAttributeValues(IEnumerable<DbcAttributeValue>? values)
    {
        return (values ?? Array.Empty<DbcAttributeValue>())
            .Where(value => !string.IsNullOrWhiteSpace(value?.Name))
            .Select(value => new AttributeValueDto
            {
                Name = value.Name ?? string.Empty,
                Value = value.Value ?? string.Empty,
            })
            .ToArray();
    }

    /// <summary>
    /// Type is trimmed before matching; an unknown type yields an empty string.
    /// </summary>
    private static string SerializeAttributeDefaultValue(DbcAttributeDefinition definition)
    {
        return (definition.Type ?? string.Empty).Trim() switch
        {
            "Integer" or "Hex" => definition.IntegerDefault?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "Float" => definition.FloatDefault?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "Enumeration" => definition.EnumDefault?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "String" => definition.StringDefault ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Only numeric types have a minimum; String and Enumeration return an empty string.
    /// </summary>
    private static string SerializeAttributeMinimum(DbcAttributeDefinition definition)
    {
        return (definition.Type ?? string.Empty).Trim() switch
        {
            "Integer" or "Hex" => definition.IntegerMinimum?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "Float" => definition.FloatMinimum?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Mirrors SerializeAttributeMinimum for the upper bound.
    /// </summary>
    private static string SerializeAttributeMaximum(DbcAttributeDefinition definition)
    {
        return (definition.Type ?? string.Empty).Trim() switch
        {
            "Integer" or "Hex" => definition.IntegerMaximum?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "Float" => definition.FloatMaximum?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            _ => string.Empty,
        };
    }

}
