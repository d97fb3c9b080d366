/*
 * Runs the export program's jobs end to end on a copied sample model in its own folder under
 * Appdata. Each test first opens a model by setting TEKLA_MODEL, TEKLA_VERSION and XSBIN. It then
 * drives Form1's click handlers, Work, CustomFunctions, DataTransfer or the built executable, and
 * checks the files left in the model folder. Environment variables and static Constants fields are
 * process-wide, so a test that changes TEKLA_SECURITY_TOKEN restores it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NPOI.XSSF.UserModel;
using Seltator;
using Tekla.Structures.Model;
using Tekla_MIVITIX_export;
using Xunit;

/// <summary>
/// The export program's jobs through its own classes, with the Tekla, Excel and LCA service
/// stand-ins.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Four levels up from the test binaries' folder; the tests expect the stubs and
    /// Tekla_MIVITIX_export folders directly beneath it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    /// <summary>
    /// The built program's output folder, used as the default XSBIN and as the source of the copied
    /// DLL and executable.
    /// </summary>
    static readonly string ProgramFolder = Path.Combine(Root, "Tekla_MIVITIX_export", "bin", "Debug", "net48");

    /// <summary>
    /// xUnit makes a new instance for every test, but Start returns at once after its first run, so
    /// the service and URLs are set up only once.
    /// </summary>
    public ProgramTests() => TestEnvironment.Start();

    /// <summary>
    /// Opens a fresh copy of the sample model, with the shipped settings file, as the open model.
    /// </summary>
    static string OpenSampleModel(string version, string xsbin)
    {
        // A new GUID folder for each call, so no two tests share a model, settings copy or log.
        var model = TestEnvironment.Folder("model-" + Guid.NewGuid());
        File.Copy(Path.Combine(Root, "stubs", "SampleModel", "model.txt"), Path.Combine(model, "model.txt"));
        // Tests that edit the settings change only this copy, never the shipped file.
        File.Copy(Path.Combine(Root, "Tekla_MIVITIX_export", Constants.EXPORT_SETTINGS_FILE), Path.Combine(model, Constants.EXPORT_SETTINGS_FILE));
        // These variables are process-wide, so each call replaces the previous model, version and
        // XSBIN for all code that runs afterwards.
        Environment.SetEnvironmentVariable("TEKLA_MODEL", model);
        Environment.SetEnvironmentVariable("TEKLA_VERSION", version);
        Environment.SetEnvironmentVariable("XSBIN", xsbin);
        return model;
    }

    /// <summary>
    /// Version 2023.0 with the build folder as XSBIN; the snippet test passes 2018i and a folder of
    /// its own instead.
    /// </summary>
    static string OpenSampleModel() => OpenSampleModel("2023.0", ProgramFolder);

    [Fact]
    public void ExportWritesTheModelsRowsAndUploadsTheWorkbook()
    {
        var model = OpenSampleModel();
        // Logs in first, so a token is stored for the upload that ends the export.
        new Interface().ApiLogin("tester", "pw");

        // Calls the handler directly with a null sender, as the button would.
        new Form1().buttonExport_Click(null, EventArgs.Empty);

        var sheet = new XSSFWorkbook(Path.Combine(model, Constants.XLSX_DATA_FILE)).GetSheetAt(0);
        // Each row becomes its cells joined with ";", so an empty cell shows as an empty field,
        // e.g. the REBAR row's missing VOLUME_M3.
        var rows = Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => string.Join(";", sheet.GetRow(r).Cells.Select(c => c.ToString()))).ToList();
        Assert.Equal("OBJECT_TYPE;FATHER_TYPE;GRADE;PROFILE;LENGTH_M;VOLUME_M3;WEIGHT_KG;FIRE_CLASS;UNIT_PCS", rows[0]);
        // One header row plus six data rows.
        Assert.Equal(7, rows.Count);
        Assert.Contains("BEAM;;S355J2;HEA300;6;0.136;1065.4;60;2", rows);
        Assert.Contains("REBAR;PLATE;B500B;D12;5.9;;110.04;0;2", rows);
        Assert.Contains("PLATE;;C30;200;6;7.2;;0;1", rows);
        Assert.Contains("BOLT;BEAM;8.8;M20;0;;2.36;0;1", rows);
        // The log's upload line holds the path that the service gave the workbook.
        Assert.Contains("importFilePath=uploads/MIVITIX_Data_", File.ReadAllText(Path.Combine(model, Constants.LOG_FILE)));
    }

    [Fact]
    public void RowsThatRoundingMakesAlikeAreJoined()
    {
        var model = OpenSampleModel();
        // Appends two assemblies, each with one beam whose values match the sample beams except
        // for a length of 6000.2 mm.
        File.AppendAllLines(Path.Combine(model, "model.txt"), new[] { "ASSEMBLY;5;0", "BEAM;501;5;NAME=BEAM;MATERIAL=S355J2;PROFILE=HEA300;LENGTH=6000.2;VOLUME=67860000;WEIGHT=532.7;UDA:int:FIRE_CLASS=60", "ASSEMBLY;6;0", "BEAM;601;6;NAME=BEAM;MATERIAL=S355J2;PROFILE=HEA300;LENGTH=6000.2;VOLUME=67860000;WEIGHT=532.7;UDA:int:FIRE_CLASS=60" });
        var settings = Path.Combine(model, Constants.EXPORT_SETTINGS_FILE);
        // Replace changes every setting written with unit m from precision 2 to 4.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("unit=\"m\" precision=\"2\"", "unit=\"m\" precision=\"4\""));
        // Drives Work directly instead of the form, so its DataStrings can be read after rounding.
        var work = new Work(new Log(Path.Combine(model, Constants.LOG_FILE)));
        var assemblies = new Model().GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);
        while (assemblies.MoveNext())
        {
            work.WriteAssemblyData(assemblies.Current as Assembly);
        }

        work.RoundValues();
        // A key is a row without its UNIT_PCS value, and the value is the piece count; 4 means all
        // four beams ended on one key, and their weight is 4 × 532.7 = 2130.8.
        Assert.Equal(4, work.DataStrings["BEAM;;S355J2;HEA300;6;0.272;2130.8;60;"]);
    }

    [Fact]
    public void SnippetsCompileAgainstTheOldModelDllAndASnippetThatDoesNotGivesNoTypeButLoggedErrors()
    {
        // A fake XSBIN holding only plugins/Tekla.Structures.Model.dll, copied from the build, for
        // a 2018i model.
        var xsbin = TestEnvironment.Folder("xsbin-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(xsbin, "plugins"));
        File.Copy(Path.Combine(ProgramFolder, "Tekla.Structures.Model.dll"), Path.Combine(xsbin, "plugins", "Tekla.Structures.Model.dll"));
        var model = OpenSampleModel("2018i", xsbin);
        var log = new Log(Path.Combine(model, Constants.LOG_FILE));
        var config = Cereal.DeserializeData(Path.Combine(model, Constants.EXPORT_SETTINGS_FILE));
        // A non-null result means the settings file's snippets compiled.
        Assert.NotNull(CustomFunctions.Create(log, config));

        // A snippet that returns an int where GetPartType needs another type; CS0029 is the C#
        // error for a missing implicit conversion.
        config.GetPartType = "return 1;";
        // When compiling fails, Create returns null and the compiler errors go to the log.
        Assert.Null(CustomFunctions.Create(log, config));
        Assert.Contains("CS0029", File.ReadAllText(Path.Combine(model, Constants.LOG_FILE)));
    }

    [Fact]
    public void AnUploadWithAWrongSecurityOrAccessTokenIsSavedAsHtml()
    {
        var model = OpenSampleModel();
        // The CSV file is the upload's input here: a header and one BEAM row.
        File.WriteAllLines(Path.Combine(model, Constants.CSV_DATA_FILE), new[] { "OBJECT_TYPE;UNIT_PCS", "BEAM;2" });
        // Constants is static, so the finally block restores the token for every later test.
        Constants.TEKLA_SECURITY_TOKEN = "wrong";
        try
        {
            new DataTransfer(Path.Combine(model, Constants.XLSX_DATA_FILE), new Log(Path.Combine(model, Constants.LOG_FILE))).WriteExcelBy_Web_API("token");
        }
        finally
        {
            Constants.TEKLA_SECURITY_TOKEN = TestEnvironment.Token;
        }

        // The service's error page is saved as MIVITIX_Data.html in the model folder.
        Assert.Contains("the security token is not valid", File.ReadAllText(Path.Combine(model, "MIVITIX_Data.html")));

        File.WriteAllLines(Path.Combine(model, Constants.CSV_DATA_FILE), new[] { "OBJECT_TYPE;UNIT_PCS", "BEAM;2" });
        // With the right security token back, this call can fail only on the access token, which
        // no login issued.
        new DataTransfer(Path.Combine(model, Constants.XLSX_DATA_FILE), new Log(Path.Combine(model, Constants.LOG_FILE))).WriteExcelBy_Web_API("not given by a login");
        Assert.Contains("the access token is not valid", File.ReadAllText(Path.Combine(model, "MIVITIX_Data.html")));
    }

    [Fact]
    public void AnUnexpiredTokenIsReusedWithoutTheDialogAndACancelledLoginGivesNone()
    {
        var user = new User { Token = "kept", ExpiredDateTime = DateTime.Now.AddMinutes(5) };
        // An unexpired token is returned as is, with no dialog.
        Assert.Equal("kept", DataTransfer.GetAccessToken(ref user));

        // An expired token opens the login dialog, which TestEnvironment's background thread
        // closes as a cancel, so the result is empty.
        user = new User { Token = "kept", ExpiredDateTime = DateTime.Now.AddMinutes(-1) };
        Assert.Equal(string.Empty, DataTransfer.GetAccessToken(ref user));
    }

    [Fact]
    public void TheUdaListShowsTheModelsAttributesWithTheirTypes()
    {
        OpenSampleModel();
        var form = new Form1();
        form.buttonUdas_Click(null, EventArgs.Empty);
        // Each item's text is the attribute name, and its second subitem is the attribute type.
        Assert.Equal(new[] { "COMMENT string", "FIRE_CLASS int", "SURFACE_AREA double", "CUSTOM string" }, form.listViewUdas.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text));
    }

    [Fact]
    public void SavingTheSettingsWritesTheirDocumentedFormAndKeepsTheOldFile()
    {
        var settings = Path.Combine(OpenSampleModel(), Constants.EXPORT_SETTINGS_FILE);
        // Drops the lines starting with "<!--", leaving the settings without their documentation
        // comments.
        var old = string.Join("\n", File.ReadLines(settings).Where(line => !line.StartsWith("<!--")));
        File.WriteAllText(settings, old);

        new Form1().buttonSaveSettings_Click(null, EventArgs.Empty);

        // The file as it was before saving is kept under the backup extension.
        Assert.Equal(old, File.ReadAllText(settings + Constants.BACKUP_FILE_EXTENSION));
        Assert.Contains("<!--Bolt group quantity type: bolt-->", File.ReadAllText(settings));
        // The saved form still reads back with all eight columns.
        Assert.Equal(8, Cereal.DeserializeData(settings).Columns.Length);
    }

    [Fact]
    public void AdditionalConfigLinesAreMergedBeforeStartAndTheProgramRestarts()
    {
        // A copy of the whole program folder, so config edits and restarts never touch the build
        // output.
        var folder = TestEnvironment.Folder("program-" + Guid.NewGuid());
        foreach (var file in Directory.GetFiles(ProgramFolder))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        var config = Path.Combine(folder, Constants.APPLICATION_EXE + ".config");
        // Adds an autoflushing trace listener to trace.log, so the trace lines of both runs
        // survive each exit.
        File.WriteAllText(config, File.ReadAllText(config).Replace("</configuration>", "<system.diagnostics><trace autoflush=\"true\"><listeners><add name=\"file\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"trace.log\" /></listeners></trace></system.diagnostics></configuration>"));
        // The program merges this file's lines into its config when it starts.
        File.WriteAllText(config + ".additional", "<!-- added line -->");

        // Without a display the restarted program can't open its window and ends; its trace shows that it ran.
        var start = new ProcessStartInfo("mono", Constants.APPLICATION_EXE) { WorkingDirectory = folder, UseShellExecute = false };
        start.EnvironmentVariables.Remove("DISPLAY");
        // WaitForExit waits only for the first process; the restarted one runs on its own, so the
        // loop below polls for its trace line.
        Process.Start(start).WaitForExit();
        // Polls at most 100 × 200 ms, i.e. 20 s.
        for (var i = 0; i < 100 && !File.ReadAllText(Path.Combine(folder, "trace.log")).Contains("exeWasFixed == False"); i++)
        {
            Thread.Sleep(200);
        }

        Assert.False(File.Exists(config + ".additional"));
        var lines = File.ReadAllLines(config).ToList();
        // The merged line goes just before the closing assemblyBinding tag.
        Assert.Equal("<!-- added line -->", lines[lines.FindIndex(line => line.Contains("</assemblyBinding>")) - 1]);
        // The first run traces True and the restarted run traces False.
        Assert.Contains("exeWasFixed == True", File.ReadAllText(Path.Combine(folder, "trace.log")));
        Assert.Contains("exeWasFixed == False", File.ReadAllText(Path.Combine(folder, "trace.log")));
    }
}
