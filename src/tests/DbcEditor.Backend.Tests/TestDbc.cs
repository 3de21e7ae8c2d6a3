/*
 * Holds one service instance shared by all tests, the DBC sample texts, and a temp folder for each
 * instance. A test creates a TestDbc in a using, writes texts into its folder and opens them to
 * get a session id. It then passes that id to the static helpers, which build the request, call
 * the rpc and unwrap the reply. Disposal deletes the folder and every file saved into it.
 */
using DbcEditor.Backend.Grpc;
using DbcEditor.Backend.Interop;
using DbcEditor.Backend.Services;
using Grpc.Core;

namespace DbcEditor.Backend.Tests;

/// <summary>
/// The DBC texts the tests use, a temp folder they are written to, and short calls into the service as
/// Program.cs joins it (the service never reads its ServerCallContext).
/// </summary>
internal sealed class TestDbc : IDisposable
{
    /// <summary>
    /// The field is static, so every test in every class uses this one service; tests stay apart
    /// because each works only on the session ids it opened.
    /// </summary>
    public static readonly DbcEditorGrpcService Service = new(new KvaserDbcDataSource());

    /// <summary>
    /// Standard, extended, J1939 and CAN FD (BRS) messages, several transmitters, Motorola, signed and float
    /// signals, M / m1M / m0 / m2 multiplexing with SG_MUL_VAL_, attribute definitions of each type with
    /// defaults and values, comments, a value table with a negative entry, and a CAN message with DLC 10.
    /// </summary>
    public const string Rich = """
        VERSION ""

        NS_ :

        BS_:

        BU_: ECU1 ECU2 Gateway

        BO_ 100 Engine: 8 ECU1
         SG_ Speed : 0|16@1+ (0.1,0) [0|6553.5] "km/h" ECU2,Gateway
         SG_ Pressure : 23|12@0+ (1,0) [0|4095] "kPa" ECU2
         SG_ Temp : 24|4@1- (1,0) [-8|7] "degC" ECU2
         SG_ Ratio : 32|32@1- (1,0) [0|1] "" ECU2

        BO_ 2147484672 Ext: 8 ECU2
         SG_ Counter : 0|8@1+ (1,0) [0|255] "" ECU1

        BO_ 2364540158 Eec1: 8 ECU1
         SG_ Rpm : 24|16@1+ (0.125,0) [0|8031.875] "rpm" Gateway

        BO_ 512 Fd: 64 Gateway
         SG_ Payload : 0|32@1+ (1,0) [0|0] "" ECU1

        BO_ 768 Mux: 8 ECU2
         SG_ Mode M : 0|8@1+ (1,0) [0|3] "" ECU1
         SG_ Sub m1M : 8|8@1+ (1,0) [0|255] "" ECU1
         SG_ Level m0 : 16|16@1+ (1,0) [0|65535] "" ECU1
         SG_ Detail m2 : 16|16@1+ (1,0) [0|65535] "" ECU1

        BO_ 1000 OddLen: 10 ECU1

        BO_TX_BU_ 100 : ECU1,Gateway;
        CM_ BU_ ECU1 "Engine controller";
        CM_ BO_ 100 "Engine data";
        CM_ SG_ 100 Speed "Vehicle speed";
        BA_DEF_ "BusType" STRING ;
        BA_DEF_ "DbName" STRING ;
        BA_DEF_ BU_ "NodeLayer" INT 0 10;
        BA_DEF_ BO_ "GenMsgCycleTime" INT 0 10000;
        BA_DEF_ BO_ "MsgCode" HEX 0 255;
        BA_DEF_ SG_ "SigScale" FLOAT 0 10;
        BA_DEF_ SG_ "SigKind" ENUM "Plain","Counter","Checksum";
        BA_DEF_ BO_ "VFrameFormat" ENUM "StandardCAN","ExtendedCAN","reserved","J1939PG","reserved","reserved","reserved","reserved","reserved","reserved","reserved","reserved","reserved","reserved","StandardCAN_FD","ExtendedCAN_FD";
        BA_DEF_ BO_ "CANFD_BRS" ENUM "0","1";
        BA_DEF_DEF_ "BusType" "CAN FD";
        BA_DEF_DEF_ "DbName" "";
        BA_DEF_DEF_ "NodeLayer" 1;
        BA_DEF_DEF_ "GenMsgCycleTime" 100;
        BA_DEF_DEF_ "MsgCode" 16;
        BA_DEF_DEF_ "SigScale" 1.5;
        BA_DEF_DEF_ "SigKind" "Plain";
        BA_DEF_DEF_ "VFrameFormat" "StandardCAN";
        BA_DEF_DEF_ "CANFD_BRS" "0";
        BA_ "BusType" "CAN FD";
        BA_ "DbName" "Powertrain";
        BA_ "NodeLayer" BU_ ECU1 3;
        BA_ "GenMsgCycleTime" BO_ 100 20;
        BA_ "MsgCode" BO_ 100 171;
        BA_ "SigScale" SG_ 100 Speed 2.5;
        BA_ "SigKind" SG_ 100 Speed 1;
        BA_ "VFrameFormat" BO_ 2364540158 3;
        BA_ "VFrameFormat" BO_ 512 14;
        BA_ "CANFD_BRS" BO_ 512 1;
        VAL_ 100 Temp 0 "Normal" 7 "High" -1 "Invalid" ;
        SIG_VALTYPE_ 100 Ratio : 1;
        SG_MUL_VAL_ 768 Sub Mode 1-1;
        SG_MUL_VAL_ 768 Detail Sub 2-4, 6-6;

        """;

    /// <summary>Written as Windows-1252 bytes (see <see cref="WriteLatin1"/>).</summary>
    public const string Legacy = """
        VERSION ""

        BU_: ECU1

        BO_ 100 Oil: 8 ECU1
         SG_ OilTemp : 0|8@1+ (1,-40) [-40|215] "°C" ECU1

        CM_ BU_ ECU1 "Müller";

        """;

    /// <summary>A signal m1 in a message without an M multiplexor: kvaDbLib reads it, the writer refuses it.</summary>
    public const string WriterRefuses = """
        VERSION ""

        BU_: ECU1

        BO_ 100 Msg: 8 ECU1
         SG_ Part m1 : 0|8@1+ (1,0) [0|255] "" ECU1

        """;

    /// <summary>
    /// "abc" stands where BO_ needs a numeric message id, so this text fails to parse.
    /// </summary>
    public const string BrokenMessageLine = """
        VERSION ""

        BU_: ECU1

        BO_ abc Msg: 8 Vector__XXX

        """;

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each instance, so tests that
    /// use the same file names do not collide.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("dbceditor-tests-").FullName;

    public string PathOf(string name) => Path.Combine(Folder, name);

    public string Write(string name, string text)
    {
        // File.WriteAllText writes UTF-8 without a byte order mark.
        File.WriteAllText(PathOf(name), text);
        return PathOf(name);
    }

    /// <summary>Latin-1 and Windows-1252 agree on the characters the tests use (° is 0xB0, ü is 0xFC).</summary>
    public string WriteLatin1(string name, string text)
    {
        // Encoding.Latin1 writes each character as one byte.
        File.WriteAllBytes(PathOf(name), System.Text.Encoding.Latin1.GetBytes(text));
        return PathOf(name);
    }

    /// <summary>
    /// Writes the text into this instance's folder, then opens it and returns the session id.
    /// </summary>
    public async Task<string> OpenAsync(string name, string text) => await OpenAsync(Write(name, text));

    /// <summary>
    /// The delete is recursive, so files saved by tests are removed with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, recursive: true);

    public static async Task<string> OpenAsync(string path)
        => (await Service.OpenDatabase(new OpenDatabaseRequest { Path = path }, null!)).SessionId;

    /// <summary>
    /// The repeated field is copied into a List so tests can index it and build dictionaries from
    /// it.
    /// </summary>
    public static async Task<List<MessageDto>> MessagesAsync(string session)
        => [.. (await Service.ListMessages(new ListMessagesRequest { SessionId = session }, null!)).Messages];

    /// <summary>
    /// Single throws unless exactly one message has the name.
    /// </summary>
    public static async Task<MessageDto> MessageAsync(string session, string name)
        => (await MessagesAsync(session)).Single(m => m.Name == name);

    public static async Task<List<NodeDto>> NodesAsync(string session)
        => [.. (await Service.ListNodes(new ListNodesRequest { SessionId = session }, null!)).Nodes];

    public static async Task<List<AttributeDefinitionDto>> DefinitionsAsync(string session)
        => [.. (await Service.ListAttributeDefinitions(new ListAttributeDefinitionsRequest { SessionId = session }, null!)).AttributeDefinitions];

    public static Task<UpdateMessageReply> UpdateMessageAsync(string session, MessageDto message)
        => Service.UpdateMessage(new UpdateMessageRequest { SessionId = session, Message = message }, null!);

    /// <summary>
    /// AllowUnsafeEditedSave stays off unless a test asks for it.
    /// </summary>
    public static Task<SaveDatabaseReply> SaveAsync(string session, string path, bool allowUnsafe = false)
        => Service.SaveDatabase(new SaveDatabaseRequest { SessionId = session, OutputPath = path, AllowUnsafeEditedSave = allowUnsafe }, null!);

    /// <summary>
    /// Reopening the saved path makes the test read what was written to disk, not the edited
    /// session.
    /// </summary>
    public static async Task<string> SaveAndReopenAsync(string session, string path)
    {
        Assert.True((await SaveAsync(session, path)).Success);
        return await OpenAsync(path);
    }

    /// <summary>
    /// Returns the exception so callers can check the error code in Status.Detail.
    /// </summary>
    public static async Task<RpcException> FailsAsync(StatusCode code, Func<Task> call)
    {
        var ex = await Assert.ThrowsAsync<RpcException>(call);
        Assert.Equal(code, ex.StatusCode);
        return ex;
    }

    /// <summary>
    /// Receivers is a comma-separated node list; the rest builds a plain 8-bit unsigned Intel
    /// signal with factor 1 and range 0 to 255, with Minimum left at its default of 0.
    /// </summary>
    public static SignalDto Signal(string name, uint startBit, string receivers)
        => new() { Name = name, StartBit = startBit, Length = 8, ByteOrder = "Intel", ValueType = "Unsigned", Factor = 1, Maximum = 255, Receivers = receivers };
}
