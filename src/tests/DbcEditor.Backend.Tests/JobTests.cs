/*
 * Each test opens or creates a session on the static service in TestDbc and checks one rpc's
 * reply. Where the reply alone proves little, the test saves into the temp folder and reopens the
 * file as a new session, so the assertions hold for what reached disk.
 * Start_ResolvesBindingFromOptions is the only test that needs no session or folder. Expected
 * counts and values come from the Rich text in TestDbc.
 */
using DbcEditor.Backend.Grpc;
using DbcEditor.Backend.Startup;
using static DbcEditor.Backend.Tests.TestDbc;

namespace DbcEditor.Backend.Tests;

/// <summary>One short test for each job the backend does: its start and each rpc.</summary>
public sealed class JobTests
{
    [Fact]
    public void Start_ResolvesBindingFromOptions()
    {
        // With no options, the expected binding is TCP on localhost:50051 without TLS.
        var defaults = BackendBindingResolver.ResolveBinding([]);
        Assert.Equal(BackendTransport.Tcp, defaults.Transport);
        Assert.Equal("localhost", defaults.TcpHost);
        Assert.Equal(50051, defaults.TcpPort);
        Assert.Equal("http://localhost:50051", defaults.DisplayAddress);
        Assert.False(defaults.UseTls);

        // A unix transport is shown as "unix:" plus the socket path, and a certificate path with
        // its password turns TLS on.
        var unix = BackendBindingResolver.ResolveBinding(
            ["--transport", "unix", "--socket-path", "/tmp/dbe.sock", "--tls-cert", "cert.pfx", "--tls-cert-password", "pw"]);
        Assert.Equal(BackendTransport.UnixSocket, unix.Transport);
        Assert.Equal("unix:/tmp/dbe.sock", unix.DisplayAddress);
        Assert.True(unix.UseTls);
        Assert.Equal(("cert.pfx", "pw"), (unix.TlsCertPath, unix.TlsCertPassword));

        // An unknown transport value throws, and the message is expected to name the option that
        // was wrong.
        var wrong = Assert.Throws<ArgumentException>(() => BackendBindingResolver.ResolveBinding(["--transport", "udp"]));
        Assert.Contains("--transport", wrong.Message);
    }

    [Fact]
    public async Task CreateDatabase_StartsEmptySessionThatSavesAsJ1939()
    {
        using var dbc = new TestDbc();
        // No path is given, so SourcePath is empty; the new session is expected to hold no
        // messages and to be savable losslessly.
        var created = await Service.CreateDatabase(new CreateDatabaseRequest { IsJ1939 = true }, null!);
        Assert.False(string.IsNullOrEmpty(created.SessionId));
        Assert.True(created.IsJ1939);
        Assert.True(created.CanSaveLosslessly);
        Assert.Equal(string.Empty, created.SourcePath);
        Assert.Empty(await MessagesAsync(created.SessionId));

        // Saving and reopening checks that the J1939 flag is written into the file, not only held
        // in the session.
        var reopened = await SaveAndReopenAsync(created.SessionId, dbc.PathOf("new.dbc"));
        var summary = await Service.GetDatabaseSummary(new DatabaseSummaryRequest { SessionId = reopened }, null!);
        Assert.True(summary.IsJ1939);
        Assert.Equal(0, summary.MessageCount);
    }

    [Fact]
    public async Task OpenDatabase_AnswersSessionPathAndSafety()
    {
        using var dbc = new TestDbc();
        var path = dbc.Write("rich.dbc", Rich);

        var reply = await Service.OpenDatabase(new OpenDatabaseRequest { Path = path }, null!);

        Assert.False(string.IsNullOrEmpty(reply.SessionId));
        Assert.Equal(path, reply.SourcePath);
        Assert.False(reply.IsJ1939);
        // The safety message is passed as the assertion message, so a failure shows why the file
        // was judged unsafe.
        Assert.True(reply.CanSaveLosslessly, reply.SaveSafetyMessage);
        Assert.Equal(string.Empty, reply.SaveSafetyMessage);
    }

    [Fact]
    public async Task GetDatabaseSummary_CountsMessages()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        var summary = await Service.GetDatabaseSummary(new DatabaseSummaryRequest { SessionId = session }, null!);

        Assert.Equal(session, summary.SessionId);
        Assert.Equal(dbc.PathOf("rich.dbc"), summary.SourcePath);
        // Rich has six BO_ lines: Engine, Ext, Eec1, Fd, Mux and OddLen.
        Assert.Equal(6, summary.MessageCount);
        Assert.False(summary.IsJ1939);
        Assert.True(summary.CanSaveLosslessly);
    }

    [Fact]
    public async Task ListMessages_ListsMessagesAndSignalsInFileOrder()
    {
        using var dbc = new TestDbc();
        // The CANFD_BRS default is raised to 1, yet the Brs row expects true only for Fd, the CAN
        // FD message that sets CANFD_BRS itself.
        var session = await dbc.OpenAsync("rich.dbc", Rich.Replace("""BA_DEF_DEF_ "CANFD_BRS" "0";""", """BA_DEF_DEF_ "CANFD_BRS" "1";"""));

        var messages = (await Service.ListMessages(new ListMessagesRequest { SessionId = session }, null!)).Messages;

        Assert.Equal(["Engine", "Ext", "Eec1", "Fd", "Mux", "OddLen"], messages.Select(m => m.Name));
        Assert.Equal([false, false, false, true, false, false], messages.Select(m => m.Brs));
        var engine = messages[0];
        // Id 100, DLC 8 and the comment come from the BO_ 100 line and its CM_ BO_ line.
        Assert.Equal((100u, 8u, "StandardCAN", "Engine data"), (engine.Id, engine.Dlc, engine.FrameFormat, engine.Comment));
        Assert.Equal(["Speed", "Pressure", "Temp", "Ratio"], engine.Signals.Select(s => s.Name));
        var speed = engine.Signals[0];
        // Factor 0.1 and maximum 6553.5 come from "(0.1,0) [0|6553.5]" on the Speed line.
        Assert.Equal((0u, 16u, 0.1, 6553.5, "km/h", "Vehicle speed"), (speed.StartBit, speed.Length, speed.Factor, speed.Maximum, speed.Unit, speed.Comment));
        // 20 is the BA_ value for message 100, not the definition's default of 100.
        Assert.Contains(engine.Attributes, a => a.Name == "GenMsgCycleTime" && a.Value == "20");
    }

    [Fact]
    public async Task ListNodes_ListsNodesWithCommentsAndAttributes()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        var nodes = (await Service.ListNodes(new ListNodesRequest { SessionId = session }, null!)).Nodes;

        Assert.Equal(["ECU1", "ECU2", "Gateway"], nodes.Select(n => n.Name));
        // OriginalName is expected to equal Name, as UpdateNode uses OriginalName to find the
        // node.
        Assert.Equal(("ECU1", "Engine controller"), (nodes[0].OriginalName, nodes[0].Comment));
        // ECU1 lists its BA_ value 3, not the NodeLayer default of 1.
        Assert.Equal(("NodeLayer", "3"), (nodes[0].Attributes.Single().Name, nodes[0].Attributes.Single().Value));
    }

    [Fact]
    public async Task ListDatabaseAttributes_ListsDatabaseValues()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        var attributes = (await Service.ListDatabaseAttributes(new ListDatabaseAttributesRequest { SessionId = session }, null!)).Attributes;

        // Both are database-wide BA_ values; sorting keeps the check independent of list order.
        Assert.Equal(["BusType=CAN FD", "DbName=Powertrain"], attributes.Select(a => a.Name + "=" + a.Value).Order());
    }

    [Fact]
    public async Task ListAttributeDefinitions_MapsEachTypeWithDefaultsAndRanges()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        // Each definition is flattened into one string: owner, type, default, [min|max], then
        // value:name pairs for enums.
        var definitions = (await Service.ListAttributeDefinitions(new ListAttributeDefinitionsRequest { SessionId = session }, null!))
            .AttributeDefinitions.ToDictionary(d => d.Name, d => $"{d.Owner} {d.Type} {d.DefaultValue} [{d.Minimum}|{d.Maximum}] {string.Join(",", d.EnumValues.Select(v => v.Value + ":" + v.Name))}");

        // A STRING definition is expected with an empty default and an empty range.
        Assert.Equal("Database String  [|] ", definitions["DbName"]);
        Assert.Equal("Node Integer 1 [0|10] ", definitions["NodeLayer"]);
        Assert.Equal("Message Integer 100 [0|10000] ", definitions["GenMsgCycleTime"]);
        // MsgCode is HEX and keeps its range 0 to 255 and its default 16.
        Assert.Equal("Message Hex 16 [0|255] ", definitions["MsgCode"]);
        Assert.Equal("Signal Float 1.5 [0|10] ", definitions["SigScale"]);
        // BA_DEF_DEF_ gives the default by name, "Plain", and it is expected as its index 0; enums
        // carry no range.
        Assert.Equal("Signal Enumeration 0 [|] 0:Plain,1:Counter,2:Checksum", definitions["SigKind"]);
    }

    [Fact]
    public async Task ReplaceDatabase_ReplacesContentAndKeepsSourcePath()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);
        // One node and one message are meant to replace all of Rich's content.
        var snapshot = new DatabaseSnapshotDto
        {
            Nodes = { new NodeDto { Name = "Hub", Comment = "Only node" } },
            Messages = { new MessageDto { Id = 5, Name = "Only", Dlc = 4, FrameFormat = "StandardCAN", TxNode = "Hub", Signals = { Signal("Level", 0, "Hub") } } },
        };

        var reply = await Service.ReplaceDatabase(new ReplaceDatabaseRequest { SessionId = session, Database = snapshot }, null!);

        Assert.True(reply.Success);
        var summary = await Service.GetDatabaseSummary(new DatabaseSummaryRequest { SessionId = session }, null!);
        // The count drops to 1 while SourcePath still names rich.dbc.
        Assert.Equal((1, dbc.PathOf("rich.dbc")), (summary.MessageCount, summary.SourcePath));
        var reopened = await SaveAndReopenAsync(session, dbc.PathOf("replaced.dbc"));
        var only = Assert.Single(await MessagesAsync(reopened));
        Assert.Equal(("Only", 5u, 4u, "Hub", "Level"), (only.Name, only.Id, only.Dlc, only.TxNode, only.Signals.Single().Name));
        var hub = Assert.Single(await NodesAsync(reopened));
        Assert.Equal(("Hub", "Only node"), (hub.Name, hub.Comment));
    }

    [Fact]
    public async Task UpdateAttributeDefinition_AddsAndChangesDefinitions()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        // No OriginalName is set, so the definition is expected to be added as new.
        var added = await Service.UpdateAttributeDefinition(new UpdateAttributeDefinitionRequest
        {
            SessionId = session,
            AttributeDefinition = new AttributeDefinitionDto { Name = "Priority", Owner = "Message", Type = "Integer", DefaultValue = "3", Minimum = "0", Maximum = "7" },
        }, null!);
        // OriginalName SigKind with Name SignalKind renames the definition and cuts its values to
        // Plain and Counter.
        await Service.UpdateAttributeDefinition(new UpdateAttributeDefinitionRequest
        {
            SessionId = session,
            AttributeDefinition = new AttributeDefinitionDto { OriginalName = "SigKind", Name = "SignalKind", Owner = "Signal", Type = "Enumeration", DefaultValue = "1", EnumValues = { new AttributeEnumValueDto { Value = 0, Name = "Plain" }, new AttributeEnumValueDto { Value = 1, Name = "Counter" } } },
        }, null!);

        Assert.True(added.Success);
        var definitions = await DefinitionsAsync(await SaveAndReopenAsync(session, dbc.PathOf("edited.dbc")));
        var priority = definitions.Single(d => d.Name == "Priority");
        Assert.Equal(("Message", "Integer", "3", "0", "7"), (priority.Owner, priority.Type, priority.DefaultValue, priority.Minimum, priority.Maximum));
        var kind = definitions.Single(d => d.Name == "SignalKind");
        // Two enum values remain once Checksum is dropped.
        Assert.Equal(("Signal", "Enumeration", "1", 2), (kind.Owner, kind.Type, kind.DefaultValue, kind.EnumValues.Count));
        // The old name is gone rather than kept beside the new one.
        Assert.DoesNotContain(definitions, d => d.Name == "SigKind");
    }

    [Fact]
    public async Task UpdateMessage_ChangesMessageThatSavesAndReopens()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);
        var engine = await MessageAsync(session, "Engine");
        engine.Comment = "Edited";
        // 6 is within the StandardCAN limit of 8, so the DLC is expected to be kept as given.
        engine.Dlc = 6;
        engine.Signals[0].Unit = "mph";

        var reply = await UpdateMessageAsync(session, engine);

        Assert.True(reply.Success);
        var reopened = await SaveAndReopenAsync(session, dbc.PathOf("edited.dbc"));
        var saved = await MessageAsync(reopened, "Engine");
        Assert.Equal(("Edited", 6u, "mph"), (saved.Comment, saved.Dlc, saved.Signals[0].Unit));
        // The count stays at six: the update replaces Engine rather than adding a copy.
        Assert.Equal(6, (await MessagesAsync(reopened)).Count);
    }

    [Fact]
    public async Task UpdateNode_ChangesNodeThatSavesAndReopens()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        // The node keeps its name, so only its comment and its NodeLayer value change.
        var reply = await Service.UpdateNode(new UpdateNodeRequest
        {
            SessionId = session,
            Node = new NodeDto { OriginalName = "ECU1", Name = "ECU1", Comment = "Engine ECU", Attributes = { new AttributeValueDto { Name = "NodeLayer", Value = "5" } } },
        }, null!);

        Assert.True(reply.Success);
        var node = (await NodesAsync(await SaveAndReopenAsync(session, dbc.PathOf("edited.dbc")))).Single(n => n.Name == "ECU1");
        Assert.Equal(("Engine ECU", "NodeLayer", "5"), (node.Comment, node.Attributes.Single().Name, node.Attributes.Single().Value));
    }

    [Fact]
    public async Task SaveDatabase_UnchangedSaveCopiesTheFileByteForByte()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);
        var output = dbc.PathOf("copy.dbc");

        var reply = await Service.SaveDatabase(new SaveDatabaseRequest { SessionId = session, OutputPath = output }, null!);

        Assert.Equal((true, output), (reply.Success, reply.OutputPath));
        // An unchanged session is expected to save as an exact byte copy of the opened file.
        Assert.Equal(File.ReadAllBytes(dbc.PathOf("rich.dbc")), File.ReadAllBytes(output));
        // After a save, the session's SourcePath follows the output path.
        Assert.Equal(output, (await Service.GetDatabaseSummary(new DatabaseSummaryRequest { SessionId = session }, null!)).SourcePath);
    }
}
