namespace DbcEditor.Backend.Startup;

internal enum BackendTransport
{
    Tcp,
    NamedPipe,
    UnixSocket
}
