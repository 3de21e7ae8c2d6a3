/*
 * Each test opens the Rich text in its own temp folder through TestDbc and makes one or more edit
 * calls on the shared service. It then reads the result back through the list calls rather than
 * trusting the reply. For rejected edits, the nodes and definitions are captured before the call
 * and compared after it.
 */
using DbcEditor.Backend.Grpc;
using Grpc.Core;
using static DbcEditor.Backend.Tests.TestDbc;

namespace DbcEditor.Backend.Tests;

/// <summary>The rules edits rest on: DLC and BRS per frame format, node references and rejected edits.</summary>
public sealed class EditTests
{
    /// <summary>
    /// Rows: a StandardCAN DLC of 12 is expected cut to 8, a CAN FD DLC of 10 raised to the next FD
    /// length 12, a J1939 DLC of 2000 capped at 1785 (255 × 7, the J1939 transport limit), and
    /// OddLen's existing DLC of 10 kept as it is.
    /// </summary>
    [Theory]
    [InlineData("Engine", "StandardCAN", 12u, 8u)]
    [InlineData("Engine", "CANFD", 10u, 12u)]
    [InlineData("Engine", "J1939PGN", 2000u, 1785u)]
    [InlineData("OddLen", "StandardCAN", 10u, 10u)]
    public async Task UpdateMessage_FitsDlcToFrameFormatAndKeepsBrsOnlyForCanFd(string name, string frameFormat, uint dlc, uint expectedDlc)
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);
        var message = await MessageAsync(session, name);
        (message.FrameFormat, message.Dlc, message.Brs) = (frameFormat, dlc, true);

        // BRS was set to true on every row, so the assertion below shows it survives only for
        // CANFD.
        await UpdateMessageAsync(session, message);

        var updated = await MessageAsync(session, name);
        Assert.Equal((expectedDlc, frameFormat == "CANFD"), (updated.Dlc, updated.Brs));
    }

    [Fact]
    public async Task Nodes_AreCreatedForNewReferencesAndRenamesFollowIntoMessages()
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);

        // TxNode and Receivers are comma-separated lists, and NewTx and NewRx name no node in
        // Rich.
        await UpdateMessageAsync(session, new MessageDto
        {
            Id = 0x321, Name = "New", Dlc = 8, FrameFormat = "StandardCAN", TxNode = "ECU1, NewTx", Signals = { Signal("Level", 0, "NewRx, ECU2") },
        });
        // The expected order puts the new nodes after the existing ones, transmitter before
        // receiver.
        Assert.Equal(["ECU1", "ECU2", "Gateway", "NewTx", "NewRx"], (await NodesAsync(session)).Select(n => n.Name));

        // OriginalName picks the node to rename and Name gives its new name.
        await Service.UpdateNode(new UpdateNodeRequest { SessionId = session, Node = new NodeDto { OriginalName = "ECU2", Name = "Body" } }, null!);

        Assert.Equal(["ECU1", "Body", "Gateway", "NewTx", "NewRx"], (await NodesAsync(session)).Select(n => n.Name));
        var messages = (await MessagesAsync(session)).ToDictionary(m => m.Name);
        Assert.Equal("Body", messages["Ext"].TxNode);
        Assert.Equal("Body, Gateway", messages["Engine"].Signals[0].Receivers);
        Assert.Equal("NewRx, Body", messages["New"].Signals[0].Receivers);
    }

    /// <summary>
    /// Rows: renaming ECU2 onto the existing ECU1, renaming MsgCode onto the existing
    /// GenMsgCycleTime, an owner Bus, a type Boolean, and an Integer default that is not a number;
    /// each expects InvalidArgument.
    /// </summary>
    [Theory]
    [InlineData("ECU2", "ECU1", null, "", "")]
    [InlineData("MsgCode", "GenMsgCycleTime", "Message", "Integer", "1")]
    [InlineData("", "NewDef", "Bus", "Integer", "1")]
    [InlineData("", "NewDef", "Message", "Boolean", "1")]
    [InlineData("", "NewDef", "Message", "Integer", "one")]
    public async Task Edit_RejectsNameClashesAndUnsupportedDefinitionsLeavingDatabaseUnchanged(
        string originalName, string name, string? owner, string type, string defaultValue)
    {
        using var dbc = new TestDbc();
        var session = await dbc.OpenAsync("rich.dbc", Rich);
        var nodes = await NodesAsync(session);
        var definitions = await DefinitionsAsync(session);

        // The cast gives the conditional a common type, since the two calls return different reply
        // tasks; a null owner picks the node-rename row.
        await FailsAsync(StatusCode.InvalidArgument, () => owner is null
            ? (Task)Service.UpdateNode(new UpdateNodeRequest { SessionId = session, Node = new NodeDto { OriginalName = originalName, Name = name } }, null!)
            : Service.UpdateAttributeDefinition(new UpdateAttributeDefinitionRequest
            {
                SessionId = session,
                AttributeDefinition = new AttributeDefinitionDto { OriginalName = originalName, Name = name, Owner = owner, Type = type, DefaultValue = defaultValue, Minimum = "0", Maximum = "9" },
            }, null!));

        // Generated protobuf messages compare by content, so any changed field fails these checks.
        Assert.Equal(nodes, await NodesAsync(session));
        Assert.Equal(definitions, await DefinitionsAsync(session));
    }
}
