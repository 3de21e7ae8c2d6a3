/*
 * Each test writes a DBC text into a temp folder and opens it through the service. It then checks
 * status codes, the error codes in the status detail, or the saved file's bytes and contents. The
 * round-trip test compares two kvaDbLib reads directly, besides checking the service's listing of
 * the reopened file.
 */
using DbcEditor.Backend.Grpc;
using DbcEditor.Backend.Interop;
using Grpc.Core;
using static DbcEditor.Backend.Tests.TestDbc;

namespace DbcEditor.Backend.Tests;

/// <summary>The rules opening and saving rest on: errors, kvaDbLib round trips, save safety and encodings.</summary>
public sealed class OpenSaveTests
{
    [Fact]
    public async Task Open_RejectsMissingFileBrokenFileAndUnknownSession()
    {
        using var dbc = new TestDbc();

        // A missing file is an argument error, a file that fails to parse is Internal with
        // DBE-OPEN-001, and an unknown session id is NotFound.
        await FailsAsync(StatusCode.InvalidArgument, () => Service.OpenDatabase(new() { Path = dbc.PathOf("missing.dbc") }, null!));
        var broken = await FailsAsync(StatusCode.Internal, () => Service.OpenDatabase(new() { Path = dbc.Write("broken.dbc", BrokenMessageLine) }, null!));
        Assert.Contains("DBE-OPEN-001", broken.Status.Detail);
        await FailsAsync(StatusCode.NotFound, () => Service.GetDatabaseSummary(new() { SessionId = "no-such-session" }, null!));
    }

    [Fact]
    public async Task EditedSave_KeepsEverythingKvaDbLibReadsThroughSaveAndReopen()
    {
        using var dbc = new TestDbc();
        var source = dbc.Write("rich.dbc", Rich);
        var session = await OpenAsync(source);
        var edited = await MessageAsync(session, "Engine");
        edited.Comment = "Edited";
        await UpdateMessageAsync(session, edited);
        var saved = dbc.PathOf("saved.dbc");
        await SaveAsync(session, saved);
        var reopened = await Service.OpenDatabase(new() { Path = saved }, null!);

        // The expected database is the source read again with the same comment edit applied, so
        // any other difference after save and reopen fails the comparison.
        Assert.True(KvaDbLibSdkReader.TryLoad(source, out var expected, out var error), error);
        expected.Messages.Single(m => m.Name == "Engine").Comment = "Edited";
        Assert.True(KvaDbLibSdkReader.TryLoad(saved, out var actual, out error), error);
        Assert.True(DatabaseRoundTripComparer.TryCompare(expected, actual, out var difference), difference);

        Assert.True(reopened.CanSaveLosslessly, reopened.SaveSafetyMessage);
        // Temp's VAL_ line holds the negative entry -1 "Invalid"; reopening the saved file is
        // expected to report that one entry was restored.
        Assert.Contains(reopened.ParseWarnings, w => w.StartsWith("Restored 1 value table entry for signal 'Temp' in message 'Engine'"));
        Assert.Contains("SG_ Pressure : 23|12@0+", File.ReadAllText(saved));
        var messages = (await MessagesAsync(reopened.SessionId)).ToDictionary(m => m.Name);
        var engine = messages["Engine"];
        // Gateway, Engine's second transmitter, comes from BO_TX_BU_, and the listing joins
        // transmitters with ", ".
        Assert.Equal(("Edited", "ECU1, Gateway"), (engine.Comment, engine.TxNode));
        Assert.Equal(["GenMsgCycleTime=20", "MsgCode=171"], engine.Attributes.Where(a => a.Name is "GenMsgCycleTime" or "MsgCode").Select(a => a.Name + "=" + a.Value).Order());
        var s = engine.Signals.ToDictionary(x => x.Name);
        Assert.Equal(("ECU2, Gateway", "Unsigned"), (s["Speed"].Receivers, s["Speed"].ValueType));
        Assert.Equal(["SigKind=1", "SigScale=2.5"], s["Speed"].Attributes.Select(a => a.Name + "=" + a.Value).Order());
        Assert.Equal(("Motorola", 23u, 12u), (s["Pressure"].ByteOrder, s["Pressure"].StartBit, s["Pressure"].Length));
        Assert.Equal(("Signed", -8.0), (s["Temp"].ValueType, s["Temp"].Minimum));
        Assert.Equal(["0 Normal", "7 High", "-1 Invalid"], s["Temp"].SignalValues.Select(v => v.Value + " " + v.Text));
        Assert.Equal("Float32", s["Ratio"].ValueType);
        // 2147484672 is 0x80000000 + 1024: the top bit marks an extended id and is not part of Id.
        Assert.Equal((1024u, "ExtendedCAN", false), (messages["Ext"].Id, messages["Ext"].FrameFormat, messages["Ext"].IsJ1939));
        // 2364540158 is 0x80000000 + 0x0CF004FE, and this message's VFrameFormat value 3 selects
        // J1939PG in the enum list.
        Assert.Equal((0x0CF004FEu, "J1939PGN", true), (messages["Eec1"].Id, messages["Eec1"].FrameFormat, messages["Eec1"].IsJ1939));
        Assert.Equal(("CANFD", true, 64u), (messages["Fd"].FrameFormat, messages["Fd"].Brs, messages["Fd"].Dlc));
        Assert.Equal(10u, messages["OddLen"].Dlc);
        // Level (m0) has no SG_MUL_VAL_ line and is expected under Mode with 0-0; Detail (m2) is
        // expected under Sub with its SG_MUL_VAL_ ranges.
        Assert.Equal(
            ["Mode M  ", "Sub m1M Mode 1-1", "Level m0 Mode 0-0", "Detail m2 Sub 2-4,6-6"],
            messages["Mux"].Signals.Select(x => $"{x.Name} {x.Multiplexing} {x.MuxSelector} {string.Join(",", x.MuxRanges.Select(r => r.From + "-" + r.To))}"));
    }

    [Fact]
    public async Task WriterRefusedFile_OpensFlaggedAndItsEditedSaveIsRefused()
    {
        using var dbc = new TestDbc();
        // WriterRefuses has an m1 signal and no M multiplexor; the file opens but is flagged as
        // not savable losslessly.
        var opened = await Service.OpenDatabase(new() { Path = dbc.Write("mux.dbc", WriterRefuses) }, null!);
        Assert.False(opened.CanSaveLosslessly);
        Assert.Contains("DBE-SAFE-001", opened.SaveSafetyMessage);

        var message = await MessageAsync(opened.SessionId, "Msg");
        message.Comment = "Edited";
        await UpdateMessageAsync(opened.SessionId, message);
        var output = dbc.PathOf("out.dbc");

        await FailsAsync(StatusCode.InvalidArgument, () => SaveAsync(opened.SessionId, " "));
        // Without AllowUnsafeEditedSave the save stops at the safety check; with it the writer
        // itself refuses, and no output file is left.
        var blocked = await FailsAsync(StatusCode.FailedPrecondition, () => SaveAsync(opened.SessionId, output));
        Assert.Contains("DBE-SAFE-001", blocked.Status.Detail);
        var refused = await FailsAsync(StatusCode.Internal, () => SaveAsync(opened.SessionId, output, allowUnsafe: true));
        Assert.Contains("DBE-SAVE-002", refused.Status.Detail);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Windows1252File_OpensAndEditedSaveKeepsItsEncoding()
    {
        using var dbc = new TestDbc();
        var session = await OpenAsync(dbc.WriteLatin1("legacy.dbc", Legacy));
        var oil = await MessageAsync(session, "Oil");
        Assert.Equal(("°C", "Müller"), (oil.Signals[0].Unit, (await NodesAsync(session))[0].Comment));
        oil.Comment = "Sump";
        await UpdateMessageAsync(session, oil);
        var output = dbc.PathOf("saved.dbc");

        var reopened = await SaveAndReopenAsync(session, output);

        var bytes = File.ReadAllBytes(output);
        // ° and ü are the single bytes 0xB0 and 0xFC in Windows-1252, while 0xC2 and 0xC3 are
        // their UTF-8 lead bytes, so the test checks that nothing was re-encoded as UTF-8.
        Assert.Contains((byte)0xB0, bytes);
        Assert.Contains((byte)0xFC, bytes);
        Assert.DoesNotContain((byte)0xC2, bytes);
        Assert.DoesNotContain((byte)0xC3, bytes);
        var saved = await MessageAsync(reopened, "Oil");
        Assert.Equal(("°C", "Sump", "Müller"), (saved.Signals[0].Unit, saved.Comment, (await NodesAsync(reopened))[0].Comment));
    }

    [Fact]
    public async Task Windows1252File_EditOutside1252FailsAndLeavesTargetUnchanged()
    {
        using var dbc = new TestDbc();
        var path = dbc.WriteLatin1("legacy.dbc", Legacy);
        var before = File.ReadAllBytes(path);
        var session = await OpenAsync(path);
        var oil = await MessageAsync(session, "Oil");
        // € exists in Windows-1252 but ✓ does not, so this comment cannot be written in the file's
        // encoding.
        oil.Comment = "€ ✓";
        await UpdateMessageAsync(session, oil);

        var failed = await FailsAsync(StatusCode.Internal, () => SaveAsync(session, path));

        Assert.Contains("DBE-SAVE-004", failed.Status.Detail);
        // The source keeps its bytes and the folder holds no other file, so the failed save leaves
        // no partial output.
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Equal([path], Directory.GetFiles(dbc.Folder));
    }
}
