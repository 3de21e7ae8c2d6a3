/*
 * Turns command-line arguments into a BackendBinding that says which transport the backend listens
 * on and at what address. ResolveBinding reads each option through GetOption and fills in a
 * default for any that is absent. It throws ArgumentException for an unknown transport or a
 * non-numeric port.
 */
namespace DbcEditor.Backend.Startup;

internal enum BackendTransport
{
    Tcp,
    NamedPipe,
    UnixSocket
}

internal sealed class BackendBinding
{
    public BackendTransport Transport { get; init; }
    public string TcpHost { get; init; } = "localhost";
    public int TcpPort { get; init; } = 50051;
    public string NamedPipeName { get; init; } = "dbceditor-backend";
    public string UnixSocketPath { get; init; } = string.Empty;
    /// <summary>
    /// TLS is on exactly when a certificate path is given; DisplayAddress uses it to choose https
    /// over http.
    /// </summary>
    public bool UseTls => !string.IsNullOrWhiteSpace(TlsCertPath);
    public string TlsCertPath { get; init; } = string.Empty;
    public string? TlsCertPassword { get; init; }

    public string DisplayAddress => Transport switch
    {
        BackendTransport.NamedPipe => "pipe:" + NamedPipeName,
        BackendTransport.UnixSocket => "unix:" + UnixSocketPath,
        _ => $"{(UseTls ? "https" : "http")}://{TcpHost}:{TcpPort}"
    };
}

internal static class BackendBindingResolver
{
    public static BackendBinding ResolveBinding(string[] args)
    {
        // The value is trimmed and lower-cased, so " PIPE " selects the named pipe; a missing
        // --transport means tcp.
        var transport = (GetOption(args, "--transport") ?? "tcp").Trim().ToLowerInvariant() switch
        {
            "tcp" => BackendTransport.Tcp,
            "pipe" => BackendTransport.NamedPipe,
            "unix" => BackendTransport.UnixSocket,
            var other => throw new ArgumentException($"Unknown value '{other}' for --transport; use tcp, pipe or unix.")
        };

        var port = 50051;
        var rawPort = GetOption(args, "--port");
        if (rawPort != null && !int.TryParse(rawPort, out port))
        {
            throw new ArgumentException($"The value '{rawPort}' for --port is not a number.");
        }

        return new BackendBinding
        {
            Transport = transport,
            TcpHost = GetOption(args, "--host") ?? "localhost",
            TcpPort = port,
            NamedPipeName = GetOption(args, "--pipe-name") ?? "dbceditor-backend",
            UnixSocketPath = GetOption(args, "--socket-path") ?? Path.Combine(Path.GetTempPath(), "dbceditor-backend.sock"),
            TlsCertPath = GetOption(args, "--tls-cert") ?? string.Empty,
            TlsCertPassword = GetOption(args, "--tls-cert-password")
        };
    }

    /// <summary>
    /// Returns the argument after the first one matching name, ignoring case, whatever that
    /// argument is. A name given last returns null and counts as absent, and "--port --host" reads
    /// "--host" as the port, which then throws.
    /// </summary>
    private static string? GetOption(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
