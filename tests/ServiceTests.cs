/*
 * Drives the Seltator library through Interface against the local LCA service that TestEnvironment
 * starts. It covers login and logout with the stored User, calculation uploads and results through
 * the cache file, the web calculation, workbook uploads, downloads and profile links. Most tests
 * share the three materials from Materials: one each in KG, M3 and M2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seltator;
using Xunit;

/// <summary>
/// The library's jobs through Interface, against the LCA service stand-in.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// The empty list passed as the list argument of each calculation call.
    /// </summary>
    static readonly List<string> None = new List<string>();

    /// <summary>
    /// The same token the service was started with, so requests carrying it are accepted.
    /// </summary>
    static readonly string Token = TestEnvironment.Token;

    public ServiceTests() => TestEnvironment.Start();

    /// <summary>
    /// Builds a new list on each call, so no test sees another test's changes.
    /// </summary>
    static List<MaterialInfo> Materials() => new List<MaterialInfo>
    {
        new MaterialInfo { Category = "Frame", Class = "IfcBeam", Material = "Steel S355", Type = "HEA300", Unit = "KG", Mass = 100 },
        new MaterialInfo { Category = "Floors", Class = "IfcSlab", Material = "Concrete C30/37", Type = "Slab", Unit = "M3", Volume = 2, Thickness = 200 },
        new MaterialInfo { Category = "Finishes", Class = "IfcCovering", Material = "Cork board", Type = "Cork", Unit = "M2", Area = 20 },
    };

    [Fact]
    public void LoginKeepsTheKeyWhileLogoutAndAWrongPasswordClearIt()
    {
        var api = new Interface();
        var stored = new User();
        var user = api.ApiLogin("tester", "pw");
        // Load reads into a fresh User what the login stored.
        stored.Load();
        Assert.Equal(user.Token, stored.Token);
        Assert.True(stored.ExpiredDateTime > DateTime.Now);

        Assert.Null(api.ApiLogout());
        stored.Load();
        Assert.Equal(string.Empty, stored.Token);

        api.ApiLogin("tester", "pw");
        // A failed login returns null, clears the stored token and resets its expiry to
        // DateTime.MinValue.
        Assert.Null(api.ApiLogin("tester", "wrong"));
        stored.Load();
        Assert.Equal(string.Empty, stored.Token);
        Assert.Equal(DateTime.MinValue, stored.ExpiredDateTime);
    }

    [Fact]
    public void UploadedMaterialsGetResultsThatRebuildTheCacheForTheNextRequest()
    {
        var api = new Interface();
        // With true as the last argument the request returns null; GetCalculationResult fetches
        // the results.
        Assert.Null(api.StartCalculationRequest("flow", Materials(), "2018i", "1.0", None, 0, UnitTypes.METRIC, Token, "test", true));

        var results = api.GetCalculationResult("flow", "2018i", "1.0", Token).ToList();
        // Rounded to 6 places to drop floating-point noise: 100 kg steel × 1.13 from the resource
        // library gives 113, while the cork row scores 0 and is IGNORED.
        Assert.Equal(new[] { 113, 480, 0.0 }, results.Select(r => Math.Round(r.ResultAbsolute, 6)));
        Assert.Equal(new[] { "OK", "OK", "IGNORED" }, results.Select(r => r.ResultStatus));
        Assert.Equal("r-concrete-c30", results[1].IdData);
        // A new Interface reading the cache file finds an entry for each of the three materials.
        Assert.Equal(3, new Interface().TestGetCache(TestEnvironment.CacheFile).Count);

        // With false as the last argument, the results come back straight from the cache.
        var cached = api.StartCalculationRequest("flow", Materials(), "2018i", "1.0", None, 0, UnitTypes.METRIC, Token, "test", false).ToList();
        // Shares of the total 593: 113 / 593 = 19.1 %, and 480 / 593 = 80.9 %.
        Assert.Equal(new[] { 19.1, 80.9, 0 }, cached.Select(r => r.PercentOfTotal));
        Assert.Equal(new[] { 4, 2, 0 }, cached.Select(r => r.AbsoluteShareQuintile));

        // A name never uploaded gives null rather than an empty list.
        Assert.Null(api.GetCalculationResult("never-uploaded", "2018i", "1.0", Token));
    }

    [Fact]
    public void CalculationOnTheWebReturnsTheServicesReply()
    {
        Assert.Equal("uploads/web.xlsx", new Interface().StartCalculationOnWeb("web", Materials(), "2018i", "1.0", None, 0, UnitTypes.METRIC, Token, "test"));
    }

    [Fact]
    public void AnExistingWorkbookIsUploadedAndItsResultsSavedOrReturned()
    {
        // The test expects FillSheet to write existing.xlsx under Appdata/Seltator/LCA2018i.
        new ExcelExport().FillSheet("existing", Materials(), "2018i", None, 0, UnitTypes.METRIC);
        var folder = TestEnvironment.Folder("Seltator/LCA2018i");
        var workbook = Path.Combine(folder, "existing.xlsx");
        var api = new Interface();
        // Sets the token that the calls without a token argument use.
        Http.SetSecurityToken(Token, "test");

        api.TestWriteExcel(workbook, "2018i", "1.0");
        api.TestWriteAll(workbook, "2018i", "1.0");
        using (var saved = File.OpenRead(Path.Combine(folder, "results.xls")))
        {
            // results.xls holds a result for each of the three materials.
            Assert.Equal(3, new ExcelImport().GetCalculationResults(saved).Count());
        }

        Assert.True(File.Exists(Path.Combine(folder, "resultsall.xls")));
        // Results come back in the workbook's material order.
        Assert.Equal(new[] { "Steel S355", "Concrete C30/37", "Cork board" }, api.TestGetResults(workbook, "2018i", "1.0").Select(r => r.IFCMaterial));
    }

    [Fact]
    public void DownloadsAreWrittenToTheFileUnlessRefused()
    {
        var api = new Interface();
        // Each download overwrites this one file, so each assert checks only the latest download.
        var file = Path.GetTempFileName();
        Assert.True(api.UpdateResourceLibrary(file, Token));
        Assert.Contains("r-steel-s355;Steel S355;KG;1.13", File.ReadAllText(file));
        Assert.True(api.UpdateMaterials(file, Token));
        Assert.Contains("Glulam GL24h;M3", File.ReadAllText(file));
        Assert.True(api.UpdateBenchmarks(file, Token));
        Assert.Contains("A1-A3", File.ReadAllText(file));
        Assert.True(api.UpdateBenchmarks2(file, Token));
        Assert.Contains("A1-C4", File.ReadAllText(file));

        // A refused request returns false.
        Assert.False(api.UpdateBenchmarks(file, "wrong token"));
    }

    [Fact]
    public void TheProfileLinkIsGivenForKnownMaterialsOnly()
    {
        var api = new Interface();
        // The link joins the service address and the resource id; an unknown id gives null.
        Assert.Equal(TestEnvironment.ServiceUrl + "/app/sec/resource?resourceId=r-steel-s355", api.TestLcaProfile("r-steel-s355", "1.0"));
        Assert.Null(api.TestLcaProfile("r-unknown", "1.0"));
    }
}
