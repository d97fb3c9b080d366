using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Seltator;
using Tekla_MIVITIX_export;

/// <summary>
/// What every test shares: an Appdata folder, the LCA service stand-in on a free loopback port,
/// where the library's settings and the program's addresses point, and a hand that closes each
/// dialog and message box the program opens, as a user would.
/// </summary>
static class TestEnvironment
{
    public const string Token = "YOUR_SECURITY_TOKEN";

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
        Constants.POST_URL = ServiceUrl + "/app/api/startCalculationRequest";
        Constants.OPEN_BROWSER_URL = ServiceUrl + "/app/sec/importMapper?importFilePath={importFilePath}";
        new Thread(CloseDialogs) { IsBackground = true }.Start();
    }

    static void CloseDialogs()
    {
        while (true)
        {
            Thread.Sleep(200);
            try
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    dialog.BeginInvoke(new MethodInvoker(dialog.Close));
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Environment.ExpandEnvironmentVariables("%Appdata%"), name)).FullName;
}
