/*
 * Tests the Seltator library's cache file, its result calculation and its workbook export. The
 * constructor calls TestEnvironment.Start before every test, and CacheFile is where the
 * calculation test writes its cached factors. Test parallelization is turned off because these
 * tests write shared files: the cache file and the workbook under the user's application data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using Seltator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests
{
    static readonly string CacheFile = TestEnvironment.CacheFile;

    public LibraryTests() => TestEnvironment.Start();

    /// <summary>
    /// Builds one cache entry as JSON sees it: Value carries the factor, Status defaults to OK, and
    /// Thickness 0.0 matches the last part of the CacheKey looked up below.
    /// </summary>
    static object Entry(string name, double factor, string status = "OK") =>
        new { Category = "Frame", Class = "IfcBeam", Name = name, Type = "T", Unit = "M3", Thickness = 0.0, IdData = "id-" + name, DataLabel = name, Value = factor, Classification = "", Status = status, Warning = "" };

    static MaterialInfo Material(string name, double volume) =>
        new MaterialInfo { Category = "Frame", Class = "IfcBeam", Material = name, Type = "T", Unit = "M3", Volume = volume };

    [Fact]
    public void CacheFileRoundTripKeepsTheLastOfRepeatedKeys()
    {
        var path = Path.GetTempFileName();
        var api = new Interface();
        // Key "a" appears twice, with factors 1 and 2, so the cache must hold two keys, and "a"
        // must hold the later factor, 2.
        File.WriteAllText(path, JsonConvert.SerializeObject(new[] { Entry("a", 1), Entry("a", 2), Entry("b", 3) }));
        var cache = api.TestGetCache(path);
        Assert.Equal(2, cache.Count);
        Assert.Equal(2, cache[new CacheKey("Frame", "IfcBeam", "a", "T", "M3", 0)].Item3);

        // After a reset the same file reads as an empty cache, while a file that does not exist
        // reads as null.
        api.ResetCache(path);
        Assert.Empty(api.TestGetCache(path));
        Assert.Null(api.TestGetCache(path + ".missing"));
    }

    [Fact]
    public void CachedMaterialsGetTotalsSharesAndBothQuintileRankings()
    {
        // Factor i and volume 420/i² give absolute 420/i: the two rankings run opposite ways.
        var entries = Enumerable.Range(1, 7).Select(i => Entry("m" + i, i)).Append(Entry("ignored", 0, "IGNORED"));
        File.WriteAllText(CacheFile, JsonConvert.SerializeObject(entries));
        // The seven absolute results add up to 420+210+140+105+84+70+60 = 1089. The first result's
        // share is therefore 420/1089 ≈ 38.57, which rounds to 38.6 percent. The IGNORED material
        // contributes 0 and gets quintile 0 in both rankings.
        var materials = Enumerable.Range(1, 7).Select(i => Material("m" + i, 420.0 / (i * i))).Append(Material("ignored", 5)).ToList();

        var results = new Interface().StartCalculationRequest("demo", materials, "2018i", "1.0", new List<string>(), 0, UnitTypes.METRIC, "token", "test", false).ToList();

        Assert.Equal(8, results.Count);
        Assert.Equal(new double[] { 420, 210, 140, 105, 84, 70, 60, 0 }, results.Select(r => Math.Round(r.ResultAbsolute)));
        Assert.Equal(38.6, results[0].PercentOfTotal);
        Assert.Equal(new[] { 1, 2, 2, 3, 4, 4, 5, 0 }, results.Select(r => r.AbsoluteShareQuintile));
        Assert.Equal(new double[] { 5, 4, 4, 3, 2, 2, 1, 0 }, results.Select(r => r.IntensityQuintile));
        Assert.Equal("m3", results[0].Unit);
        Assert.Equal("IGNORED", results[7].ResultStatus);
    }

    [Fact]
    public void FillSheetWritesTheWorkbookWhereInterfaceLooksForIt()
    {
        new ExcelExport().FillSheet("sheet", new List<MaterialInfo> { Material("Concrete", 2.5) }, "2018i", new List<string> { "FireClass" }, 120, UnitTypes.METRIC);

        // The workbook is found under %Appdata%\Seltator\LCA plus the version argument, here
        // "2018i". The test also checks that the extra list entry lands in the Project sheet at
        // row 2, column 1.
        var path = Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Seltator\\LCA2018i\\sheet.xlsx";
        using (var file = File.OpenRead(path))
        {
            var workbook = new XSSFWorkbook(file);
            var header = workbook.GetSheet("Materials").GetRow(0).Cells.Select(c => c.StringCellValue).ToList();
            var row = workbook.GetSheet("Materials").GetRow(1);
            Assert.Equal("Concrete", row.GetCell(header.IndexOf("Material")).StringCellValue);
            Assert.Equal(2.5, row.GetCell(header.IndexOf("Volume")).NumericCellValue);
            Assert.Equal("FireClass", workbook.GetSheet("Project").GetRow(2).GetCell(1).StringCellValue);
        }
    }
}
