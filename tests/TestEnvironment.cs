using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Seltator;

/// <summary>
/// What every test shares: an Appdata folder, and the LCA service stand-in on a free loopback
/// port, where the library's settings point.
/// </summary>
static class TestEnvironment
{
    public const string Token = "test-security-token";

    public static readonly string CacheFile = Path.Combine(Path.GetDirectoryName(typeof(Interface).Assembly.Location), "cache.bin");

    public static string ServiceUrl { get; private set; }

    public static void Start()
    {
        if (ServiceUrl != null)
        {
            return;
        }

        Environment.SetEnvironmentVariable("Appdata", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "appdata-" + Guid.NewGuid())).FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new LcaService.Server(port, Token, new[] { "tester:pw" }).Start();
        ServiceUrl = "http://127.0.0.1:" + port;
        Seltator.Properties.Settings.Default["ServiceUrl"] = ServiceUrl;
    }

    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Environment.ExpandEnvironmentVariables("%Appdata%"), name)).FullName;
}
