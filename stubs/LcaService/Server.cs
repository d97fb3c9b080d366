// Stands in for the LCA web service that the Seltator library and the export program call. It is
// not the real service: a small HttpListener server on 127.0.0.1 that does the service's work on
// what it receives, with the resource table and benchmarks in its data folder. Its endpoints are
// listed in the README under "The LCA service contract".
// Start: LcaService.exe <port> <security token> <user:password>...
namespace LcaService
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Web;
    using Newtonsoft.Json.Linq;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;

    public class Server
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly Dictionary<string, string> QuantityColumns = new Dictionary<string, string> { { "M3", "Volume" }, { "M2", "Area" }, { "M", "Length" }, { "KG", "Mass" }, { "UNIT", "Pcs" } };

        private static readonly string[] ResultColumns = { "Category", "Class", "Type", "Unit", "IFCMaterial", "ResultStatus", "ResultAbsolute", "ResultByVolume", "IdData", "DataLabel", "Warning", "IsValidThickness", "Thickness", "UserClassification" };

        private readonly HttpListener listener = new HttpListener();

        private readonly string address;

        private readonly string securityToken;

        private readonly Dictionary<string, string> accounts;

        /// <summary>
        /// The access tokens that logins were given.
        /// </summary>
        private readonly HashSet<string> accessTokens = new HashSet<string>();

        /// <summary>
        /// Rows of data\resources.csv: resource id, name, unit and kg CO2e per unit.
        /// </summary>
        private readonly List<string[]> resources;

        public Server(int port, string securityToken, IEnumerable<string> accounts)
        {
            this.address = "http://127.0.0.1:" + port + "/";
            this.securityToken = securityToken;
            this.accounts = accounts.Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0], a => a[1]);
            this.resources = File.ReadAllLines(Path.Combine(Folder, "data", "resources.csv")).Skip(1).Select(line => line.Split(';')).ToList();
            Directory.CreateDirectory(Path.Combine(Folder, "uploads"));
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1], args.Skip(2)).Start();
            Console.WriteLine("LCA service stand-in listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Prefixes.Add(this.address);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, int status, string text, string contentType = "text/plain")
        {
            Reply(context, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        private static string Page(string title, IEnumerable<IEnumerable<string>> rows)
        {
            var table = string.Concat(rows.Select(row => "<tr>" + string.Concat(row.Select(cell => "<td>" + WebUtility.HtmlEncode(cell) + "</td>")) + "</tr>"));
            return "<html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1><table border=\"1\">" + table + "</table></body></html>";
        }

        private static string Text(ICell cell)
        {
            return cell == null ? string.Empty : cell.CellType == CellType.Numeric ? cell.NumericCellValue.ToString("R", CultureInfo.InvariantCulture) : cell.ToString();
        }

        private static List<List<string>> Rows(string workbookPath)
        {
            var sheet = WorkbookFactory.Create(workbookPath, null, true).GetSheetAt(0);
            return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(row => row != null)
                .Select(row => Enumerable.Range(0, row.LastCellNum).Select(i => Text(row.GetCell(i))).ToList()).ToList();
        }

        /// <summary>
        /// An upload's file, named by its file token without folders.
        /// </summary>
        private static string Upload(string fileToken)
        {
            return Path.Combine(Folder, "uploads", Path.GetFileName(fileToken ?? string.Empty));
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                var context = this.listener.GetContext();
                try
                {
                    this.Handle(context, context.Request.Url.AbsolutePath, context.Request.QueryString);
                }
                catch (Exception e)
                {
                    Reply(context, 500, e.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context, string path, System.Collections.Specialized.NameValueCollection query)
        {
            var tokenValid = query["securityToken"] == this.securityToken;
            var resource = this.resources.FirstOrDefault(r => r[0] == query["resourceId"]);
            if (path == "/app/api/login")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                if (form["username"] != null && this.accounts.TryGetValue(form["username"], out var password) && password == form["password"])
                {
                    var token = Guid.NewGuid().ToString();
                    this.accessTokens.Add(token);
                    Reply(context, 200, new JObject { ["token"] = token, ["expires"] = DateTime.Now.AddHours(1) }.ToString(), "application/json");
                }
                else
                {
                    Reply(context, 401, "Wrong user name or password");
                }
            }
            else if (path == "/app/api/startCalculationRequest")
            {
                this.StartCalculationRequest(context);
            }
            else if (path == "/app/api/getCalculationResults" && tokenValid)
            {
                if (File.Exists(Upload(query["fileToken"])))
                {
                    Reply(context, 200, "application/vnd.ms-excel", this.Results(Upload(query["fileToken"])));
                }
                else
                {
                    Reply(context, 404, "No upload named " + query["fileToken"]);
                }
            }
            else if (path == "/app/api/download/resourceLibrary" && tokenValid)
            {
                Reply(context, 200, File.ReadAllText(Path.Combine(Folder, "data", "resources.csv")));
            }
            else if (path == "/app/api/download/materials" && tokenValid)
            {
                Reply(context, 200, string.Join("\n", new[] { "name;unit" }.Concat(this.resources.Select(r => r[1] + ";" + r[2]))));
            }
            else if ((path == "/app/api/download/benchmarks" || path == "/app/api/download/benchmarks2") && tokenValid)
            {
                Reply(context, 200, File.ReadAllText(Path.Combine(Folder, "data", path.Substring("/app/api/download/".Length) + ".csv")));
            }
            else if (path == "/app/api/materialLink" && resource != null)
            {
                Reply(context, 200, this.address + "app/sec/resource?resourceId=" + Uri.EscapeDataString(resource[0]));
            }
            else if (path == "/app/sec/resource" && resource != null)
            {
                Reply(context, 200, Page("Resource " + resource[1], new[] { new[] { "id", "name", "unit", "kg CO2e per unit" }, resource }), "text/html");
            }
            else if (path == "/app/sec/importMapper" && File.Exists(Upload(query["importFilePath"])))
            {
                Reply(context, 200, Page("Import " + Path.GetFileName(query["importFilePath"]), Rows(Upload(query["importFilePath"]))), "text/html");
            }
            else
            {
                Reply(context, path.StartsWith("/app/api/download/") || path == "/app/api/getCalculationResults" ? 403 : 404, "Refused: " + path);
            }
        }

        /// <summary>
        /// Stores the multipart upload's importFile under its fileToken and answers with the stored
        /// import file path. A wrong securityToken, or a Bearer access token that no login was
        /// given, gets an HTML error page.
        /// </summary>
        private void StartCalculationRequest(HttpListenerContext context)
        {
            var content = new StreamContent(context.Request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(context.Request.ContentType);
            var fields = content.ReadAsMultipartAsync().Result.Contents.ToDictionary(part => part.Headers.ContentDisposition.Name.Trim('"'), part => part.ReadAsByteArrayAsync().Result);
            if (Encoding.UTF8.GetString(fields["securityToken"]) != this.securityToken)
            {
                Reply(context, 403, Page("Import refused: the security token is not valid", new string[0][]), "text/html");
                return;
            }

            var authorization = context.Request.Headers["Authorization"];
            if (authorization != null && !this.accessTokens.Contains(authorization.Substring("Bearer".Length).Trim()))
            {
                Reply(context, 401, Page("Import refused: the access token is not valid", new string[0][]), "text/html");
                return;
            }

            var fileToken = Path.GetFileName(Encoding.UTF8.GetString(fields["fileToken"]));
            File.WriteAllBytes(Upload(fileToken), fields["importFile"]);
            Reply(context, 200, "uploads/" + fileToken);
        }

        /// <summary>
        /// Computes a result row for each row of the uploaded materials workbook. A row matches the
        /// resource of its ResourceId, else the resource of its Material's name; its quantity is
        /// the column of the resource's unit. A row that matches none is IGNORED with a warning.
        /// </summary>
        private byte[] Results(string uploadPath)
        {
            var rows = Rows(uploadPath);
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Results");
            var header = sheet.CreateRow(0);
            for (var i = 0; i < ResultColumns.Length; i++)
            {
                header.CreateCell(i).SetCellValue(ResultColumns[i]);
            }

            foreach (var row in rows.Skip(1))
            {
                Func<string, string> get = column => row.ElementAtOrDefault(rows[0].IndexOf(column)) ?? string.Empty;
                var resource = this.resources.FirstOrDefault(r => r[0] == get("ResourceId") || string.Equals(r[1], get("Material"), StringComparison.OrdinalIgnoreCase));
                var unit = resource == null ? get("Unit") : resource[2];
                var factor = resource == null ? 0 : double.Parse(resource[3], CultureInfo.InvariantCulture);
                var quantity = resource == null ? 0 : double.Parse(get(QuantityColumns[unit.ToUpperInvariant()]), CultureInfo.InvariantCulture);
                var values = new object[]
                {
                    get("Category"), get("Class"), get("Type"), unit.ToLowerInvariant(), get("Material"), resource == null ? "IGNORED" : "OK", factor * quantity, factor,
                    resource == null ? string.Empty : resource[0], resource == null ? string.Empty : resource[1], resource == null ? "No resource matches " + get("Material") : string.Empty,
                    get("IsValidThickness"), double.Parse(get("Thickness"), CultureInfo.InvariantCulture), get("UserClassification"),
                };
                var result = sheet.CreateRow(sheet.LastRowNum + 1);
                for (var i = 0; i < values.Length; i++)
                {
                    if (values[i] is double)
                    {
                        result.CreateCell(i).SetCellValue((double)values[i]);
                    }
                    else
                    {
                        result.CreateCell(i).SetCellValue((string)values[i]);
                    }
                }
            }

            var stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }
    }
}
