// The Seltator library's example: uses Seltator.Interface as a plug-in would, against the LCA
// service whose address App.config gives.
// Start: SeltatorExample.exe <materials file> <user> <password> <security token>
namespace SeltatorExample
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Seltator;

    public static class Program
    {
        private const string Version = "2018i";

        /// <summary>
        /// Reads four arguments by position: materials file, user name, password and security
        /// token.
        /// </summary>
        public static void Main(string[] args)
        {
            var api = new Interface();
            // A null user means the login was refused, and the example stops after printing that.
            var user = api.ApiLogin(args[1], args[2]);
            Console.WriteLine("ApiLogin: " + (user == null ? "refused" : "token " + user.Token + ", expires " + user.ExpiredDateTime));
            if (user == null)
            {
                return;
            }

            var materials = ReadMaterials(args[0]);
            // The command-line security token, not the login's user.Token, goes to every later
            // call.
            var token = args[3];
            var none = new List<string>();
            // A null reply is read as an upload and any other reply as cached results; the
            // repeated call below differs only in its final argument, true here and false there.
            var uploaded = api.StartCalculationRequest("example", materials, Version, "1.0", none, 1000, UnitTypes.METRIC, token, "Example", true) == null;
            Console.WriteLine("StartCalculationRequest: " + (uploaded ? "materials uploaded" : "answered from the cache"));
            var results = api.GetCalculationResult("example", Version, "1.0", token);
            Print("GetCalculationResult", results);
            Print("StartCalculationRequest again, answered from the cache", api.StartCalculationRequest("example", materials, Version, "1.0", none, 1000, UnitTypes.METRIC, token, "Example", false));

            Console.WriteLine("StartCalculationOnWeb: " + api.StartCalculationOnWeb("web", materials, Version, "1.0", none, 1000, UnitTypes.METRIC, token, "Example"));
            // Version "2018i" gives %Appdata%\Seltator\LCA2018i, the folder ExcelExport.FillSheet
            // creates for the same version string.
            var folder = Path.Combine(Environment.ExpandEnvironmentVariables("%Appdata%"), "Seltator", "LCA" + Version);
            var workbook = Path.Combine(folder, "example.xlsx");
            api.TestWriteExcel(workbook, Version, "1.0");
            api.TestWriteAll(workbook, Version, "1.0");
            // A search pattern with a three-letter extension also matches longer ones, so
            // results*.xls lists .xlsx files too.
            Console.WriteLine("TestWriteExcel, TestWriteAll wrote: " + string.Join(", ", Directory.GetFiles(folder, "results*.xls")));
            Print("TestGetResults", api.TestGetResults(workbook, Version, "1.0"));
            Console.WriteLine("UpdateResourceLibrary: " + api.UpdateResourceLibrary(Path.Combine(folder, "resources.csv"), token));
            Console.WriteLine("UpdateMaterials: " + api.UpdateMaterials(Path.Combine(folder, "materials.csv"), token));
            Console.WriteLine("UpdateBenchmarks: " + api.UpdateBenchmarks(Path.Combine(folder, "benchmarks.csv"), token));
            Console.WriteLine("UpdateBenchmarks2: " + api.UpdateBenchmarks2(Path.Combine(folder, "benchmarks2.csv"), token));
            // Reads the file UpdateMaterials downloaded above, with line breaks turned into
            // separators so it prints on one line.
            Console.WriteLine("Downloaded to " + folder + ": " + File.ReadAllText(Path.Combine(folder, "materials.csv")).Replace("\n", " | "));
            // First throws when GetCalculationResult returned no rows.
            var id = results.First().IdData;
            Console.WriteLine("TestLcaProfile(" + id + "): " + api.TestLcaProfile(id, "1.0"));

            // The cache file lies beside the executable, not in the Appdata folder.
            var cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache.bin");
            Console.WriteLine("TestGetCache: " + api.TestGetCache(cache).Count + " cached factors");
            api.ResetCache(cache);
            // Counting again after ResetCache shows what the reset left.
            Console.WriteLine("ResetCache: " + api.TestGetCache(cache).Count + " cached factors");
            api.ApiLogout();
            // A fresh User loaded from the settings shows which token and expiry stay stored after
            // the logout.
            user = new User();
            user.Load();
            Console.WriteLine("ApiLogout: stored key '" + user.Token + "', expires " + user.ExpiredDateTime);
        }

        /// <summary>
        /// A header line of MaterialInfo property names, then a line per material, split on ';'.
        /// </summary>
        private static List<MaterialInfo> ReadMaterials(string path)
        {
            // The first line must name MaterialInfo properties exactly, case included; an unknown
            // name gives a null entry that throws at SetValue.
            var lines = File.ReadAllLines(path);
            var header = lines[0].Split(';').Select(name => typeof(MaterialInfo).GetProperty(name)).ToArray();
            var materials = new List<MaterialInfo>();
            foreach (var line in lines.Skip(1))
            {
                var material = new MaterialInfo();
                var values = line.Split(';');
                for (var i = 0; i < header.Length; i++)
                {
                    // Invariant culture makes "2.5" parse as 2.5 whatever the machine's locale; a
                    // line with fewer fields than the header throws at values[i].
                    header[i].SetValue(material, Convert.ChangeType(values[i], header[i].PropertyType, CultureInfo.InvariantCulture));
                }

                materials.Add(material);
            }

            return materials;
        }

        private static void Print(string call, IEnumerable<CalculationResult> results)
        {
            Console.WriteLine(call + ":");
            foreach (var r in results)
            {
                // A ResultByVolume of 0.12345 prints as 0.123 in an eight-wide column, and a
                // ResultAbsolute of 1234.56 as 1234.6.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,-16} {1,-4} {2,8:0.###} kg CO2e/unit {3,10:0.0} kg CO2e {4,5:0.0} %  quintiles absolute {5}, intensity {6}  {7} {8}", r.IFCMaterial, r.Unit, r.ResultByVolume, r.ResultAbsolute, r.PercentOfTotal, r.AbsoluteShareQuintile, r.IntensityQuintile, r.ResultStatus, r.Warning));
            }
        }
    }
}
