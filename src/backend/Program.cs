/*
 * Starts the DBC editor's gRPC backend. It resolves a transport binding from the command-line
 * arguments, prepares the native library path and an invariant culture, then builds a Kestrel host
 * whose listeners speak HTTP/2 on a named pipe, a Unix socket or TCP. ConfigureKestrel picks the
 * listener by transport, and ConfigureTcpListener picks the TCP bind address from the host text. A
 * Unix socket file is deleted before binding and again when the app stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DbcEditor.Backend.Interop;
using DbcEditor.Backend.Services;
using DbcEditor.Backend.Startup;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DbcEditor.Backend;

/// <summary>
/// Kestrel entry point for the gRPC-based DBC backend.
/// </summary>
internal static class Program
{
    // Raises grpc-dotnet's default 4 MB message cap.
    private const int GrpcMaxMessageSizeBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Configures gRPC on the selected local transport and keeps the process alive until shutdown.
    /// </summary>
    public static void Main(string[] args)
    {
        // The match ignores case, so "--NO-WAIT" also counts; the flag stays in args and is still
        // passed to CreateBuilder.
        var noWait = args.Any(
            a => string.Equals(a, "--no-wait", StringComparison.OrdinalIgnoreCase));
        var binding = BackendBindingResolver.ResolveBinding(args);
        KvaserNativeBootstrapper.ConfigureProcessPath();
        // Runs before the host is built, so culture-sensitive formatting during startup already
        // uses invariant rules.
        ConfigureInvariantProcessCulture();
        WriteStartupConfiguration(binding);

        var builder = WebApplication.CreateBuilder(args);
        // UseNamedPipes is Windows-only, so the platform check guards the call as well as the
        // transport choice.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
            binding.Transport == BackendTransport.NamedPipe)
        {
            EnableNamedPipeTransport(builder);
        }

        builder.WebHost.ConfigureKestrel(options => ConfigureKestrel(options, binding));
        builder.Services.AddGrpc(options =>
        {
            options.MaxReceiveMessageSize = GrpcMaxMessageSizeBytes;
            options.MaxSendMessageSize = GrpcMaxMessageSizeBytes;
        });
        // A single instance is created here and shared by every request that resolves
        // IDbcDataSource.
        builder.Services.AddSingleton<IDbcDataSource>(new KvaserDbcDataSource());
        builder.Services.AddSingleton<DbcEditorGrpcService>();

        var app = builder.Build();
        // Deleting on ApplicationStopping removes the socket file on a graceful shutdown, in
        // either wait mode.
        if (binding.Transport == BackendTransport.UnixSocket)
        {
            app.Lifetime.ApplicationStopping.Register(
                () => DeleteUnixSocket(binding.UnixSocketPath));
        }
        app.MapGrpcService<DbcEditorGrpcService>();

        // With --no-wait, Run blocks until the host shuts down, for example on Ctrl+C. The message
        // prints before the listeners are bound.
        if (noWait)
        {
            Console.WriteLine($"DBC Editor backend is running on {binding.DisplayAddress}.");
            app.Run();
        }
        else
        {
            // Otherwise the host starts first, so the message prints only after binding succeeds.
            // Any line or end of input on stdin then triggers a stop.
            app.StartAsync().GetAwaiter().GetResult();
            Console.WriteLine($"DBC Editor backend is running on {binding.DisplayAddress}.");
            Console.WriteLine("Press ENTER to stop the server.");
            Console.ReadLine();
            app.StopAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Setting the default thread cultures covers threads created later, and the current cultures
    /// cover the main thread, so numbers format as "1.5", never "1,5".
    /// </summary>
    private static void ConfigureInvariantProcessCulture()
    {
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture =
            System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture =
            System.Globalization.CultureInfo.InvariantCulture;

        System.Globalization.CultureInfo.CurrentCulture =
            System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.CurrentUICulture =
            System.Globalization.CultureInfo.InvariantCulture;
    }

    private static void WriteStartupConfiguration(BackendBinding binding)
    {
        Console.WriteLine("Backend startup configuration:");
        Console.WriteLine($"  Transport: {binding.Transport}");
        Console.WriteLine($"  Endpoint: {binding.DisplayAddress}");
        // Only the certificate path is printed, never the password.
        Console.WriteLine($"  TLS: {(binding.UseTls ? "on" : "off")}");
        if (binding.UseTls)
        {
            Console.WriteLine($"  TLS certificate: {binding.TlsCertPath}");
        }
    }

    private static void ConfigureKestrel(
        KestrelServerOptions options,
        BackendBinding binding)
    {
        // Any transport other than NamedPipe or UnixSocket falls through to TCP.
        switch (binding.Transport)
        {
            case BackendTransport.NamedPipe:
                options.ListenNamedPipe(binding.NamedPipeName, listenOptions =>
                {
                    listenOptions.Protocols = HttpProtocols.Http2;
                });
                break;
            case BackendTransport.UnixSocket:
                // Removes a leftover socket file first, because binding fails if the path already
                // exists.
                DeleteUnixSocket(binding.UnixSocketPath);
                options.ListenUnixSocket(binding.UnixSocketPath, listenOptions =>
                {
                    listenOptions.Protocols = HttpProtocols.Http2;
                });
                break;
            default:
                ConfigureTcpListener(options, binding);
                break;
        }
    }

    private static void ConfigureTcpListener(
        KestrelServerOptions options,
        BackendBinding binding)
    {
        var configureListener = new Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions>(
            listenOptions =>
            {
                listenOptions.Protocols = HttpProtocols.Http2;
                if (binding.UseTls)
                {
                    listenOptions.UseHttps(binding.TlsCertPath, binding.TlsCertPassword);
                }
            });
        // Loopback spellings use ListenLocalhost, which binds both IPv4 and IPv6 loopback, so
        // "::1" also serves 127.0.0.1.
        if (string.Equals(binding.TcpHost, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(binding.TcpHost, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(binding.TcpHost, "::1", StringComparison.OrdinalIgnoreCase))
        {
            options.ListenLocalhost(binding.TcpPort, configureListener);
        }
        else if (IPAddress.TryParse(binding.TcpHost, out var address))
        {
            options.Listen(address, binding.TcpPort, configureListener);
        }
        else
        {
            // A host that is not an IP literal, such as a machine name, binds every interface on
            // the port.
            options.ListenAnyIP(binding.TcpPort, configureListener);
        }
    }

    private static void DeleteUnixSocket(string socketPath)
    {
        // A null or blank path means there is nothing to delete.
        if (string.IsNullOrWhiteSpace(socketPath))
        {
            return;
        }

        try
        {
            if (File.Exists(socketPath))
            {
                File.Delete(socketPath);
            }
        }
        catch
        {
            // Stale socket cleanup is best-effort; Kestrel will report a real bind failure.
        }
    }

    /// <summary>
    /// Marks the method Windows-only for the platform analyzer; Main calls it only after its
    /// IsOSPlatform check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EnableNamedPipeTransport(WebApplicationBuilder builder)
    {
        builder.WebHost.UseNamedPipes();
    }
}
