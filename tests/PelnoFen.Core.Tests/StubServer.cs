/*
 * Starts the stub server as a child dotnet process on a free loopback port and points AppConfig at
 * it. It then blocks until the server answers HTTP. xUnit shares one instance across the stub
 * collection and disposes it at the end, which kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PelnoFen.Core.Common;
using Xunit;

namespace PelnoFen.Core.Tests;

/// <summary>
/// Runs the stand-in portal and provider (stubs/PelnoFen.StubServer, built with the tests) on a
/// free loopback port, and points the core's portal setting at it.
/// </summary>
public sealed class StubServer : IDisposable
{
    readonly Process _process;

    public string Url { get; }

    public StubServer()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory); // tests/…/bin/<configuration>/<framework>
        // Walks up from the output folder until it finds the solution file.
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "PelnoFen.slnx"))) root = root.Parent!;
        // The stub's build folder reuses the configuration and framework names of the two
        // innermost test output folders.
        var dll = Path.Combine(root.FullName, "stubs", "PelnoFen.StubServer", "bin", output.Parent!.Name, output.Name,
            "PelnoFen.StubServer.dll");
        // Port 0 lets the OS choose a free port, which is read and then released for the child
        // process to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, port.ToString() } })!;
        AppConfig.OverrideServiceForTesting(Url + "/");

        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Any HTTP answer, whatever its status, means the server is up.
                http.GetAsync(Url + "/player_api.php").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 300)
            {
                // Retries every 100 ms. After 300 failed attempts the filter no longer matches and
                // the exception ends construction.
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree so the server does not outlive the test run.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/// <summary>
/// Tests marked [Collection("stub")] share this one StubServer and don't run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;
