/*
 * Converts the exported semicolon-separated CSV into an xlsx workbook through Excel automation and
 * then delivers it to the calculation service. There are two delivery paths: an HTTP multipart
 * upload with a bearer token, or the Seltator library API with credentials typed at the console.
 * The Web path ends by opening a browser page on success, or the error body as an HTML file on
 * failure. GetAccessToken reuses a stored token until it expires and otherwise prompts for a
 * login. Both delivery paths require the CSV to exist beside the xlsx path before they are called.
 */
using Seltator;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tekla_MIVITIX_export
{
   public class DataTransfer
   {
      public DataTransfer(string excelPath, Log log)
      {
         _excelPath = excelPath;
         _log = log;
      }

      /// <summary>
      /// The CSV path is derived by swapping ".xlsx" for ".csv", so both files share a folder and
      /// stem.
      /// </summary>
      private string _excelPath;
      private Log _log;

      /// <summary>
      /// Moves the CSV to a temporary .csv.xls file, opens it in Excel as delimited text and saves
      /// it as an xlsx at _excelPath. For C:\out\MIVITIX_Data.xlsx the source is
      /// C:\out\MIVITIX_Data.csv and the temporary file is C:\out\MIVITIX_Data.csv.xls. Because the
      /// CSV is moved, it must be recreated before another call.
      /// </summary>
      private void ConvertToXlsx(string destfile)
      {
         string csvpath = _excelPath.Replace(".xlsx", ".csv");
         string file = csvpath + ".xls";
         Excel.Application xlApp = new Excel.Application();
         Excel.Workbooks workbooks = xlApp.Workbooks;
         try
         {
            if (File.Exists(file))
            {
               File.Delete(file);
            }
            File.Move(csvpath, file);
            // The true in the Semicolon position makes semicolons the field separator. With no
            // text qualifier, quote characters stay in cell text.
            workbooks.OpenText(file, Type.Missing, Type.Missing, Excel.XlTextParsingType.xlDelimited, Excel.XlTextQualifier.xlTextQualifierNone, Type.Missing, Type.Missing, true);
            if (File.Exists(_excelPath))
            {
               File.Delete(_excelPath);
            }
            // The new Excel instance holds only the opened text file, so index 1 is that workbook.
            // xlOpenXMLWorkbook writes the .xlsx format.
            workbooks[1].SaveAs(_excelPath, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            _log.WriteLog("Data saved to " + destfile);
            if (File.Exists(file))
            {
               File.Delete(file);
            }
         }
         catch (Exception ex)
         {
            _log.WriteLog(csvpath);
            _log.WriteLog(file);
            throw ex;
         }
         finally
         {
            // Runs even when conversion throws, so the Excel instance is asked to quit on every
            // path.
            workbooks.Close();
            xlApp.Quit();
         }
      }

      public static string GetAccessToken(ref User user)
      {
         // A stored user whose expiry is still ahead is reused without prompting.
         if (user != null && user.ExpiredDateTime > DateTime.Now)
         {
            return user.Token;
         }

         Interface api = new Interface();
         string username = "";
         string password = "";

         FormApiLogin login_form = new FormApiLogin();
         // If the dialog is cancelled, the login is still attempted with empty credentials.
         if (login_form.ShowDialog() == DialogResult.OK)
         {
            username = login_form.textBoxUsername.Text;
            password = login_form.textBoxPassword.Text;
         }

         // Any exception during login, including one from a null user, makes the method return an
         // empty string, which callers must treat as no token.
         try
         {
            user = api.ApiLogin(username, password);
            return user.Token;
         }
         catch
         {
         }

         return "";
      }

      public void WriteExcelBy_Web_API(string bearerToken)
      {
         _log.WriteLog("Writing to file " + _excelPath);

         try
         {
            ConvertToXlsx(_excelPath);
         }
         catch (Exception e)
         {
            throw e;
         }

         long numTicks = DateTime.Now.Ticks;
         string dt = DateTime.Now.ToString(CultureInfo.InvariantCulture);
         // Ticks make the file token differ on each call.
         string fileName = "MIVITIX_Data_" + numTicks.ToString();

         try
         {
            byte[] byteData = File.ReadAllBytes(_excelPath);
            using (var client = new HttpClient())
            {
               // The multipart boundary embeds the current time formatted with the invariant
               // culture.
               using (var formData = new MultipartFormDataContent("Upload----" + dt))
               {
                  formData.Headers.ContentType.MediaType = "multipart/form-data";
                  formData.Add(new StreamContent(new MemoryStream(byteData)), "importFile", "MIVITIX_Export.xlsx");
                  formData.Add(new StringContent(fileName), "fileToken");
                  formData.Add(new StringContent(Constants.TEKLA_SECURITY_TOKEN), "securityToken");

                  client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("multipart/form-data"));
                  client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                  // Result blocks the calling thread until the POST and the body read complete.
                  using (var response = client.PostAsync(Constants.POST_URL, formData))
                  {
                     var tmpResponse = response.Result;
                     string contentData = tmpResponse.Content.ReadAsStringAsync().Result;
                     _log.WriteLog("POST result: " + tmpResponse.ReasonPhrase);
                     // On failure, the server's response body is saved as an .html file next to
                     // the workbook and opened for the user.
                     if (!tmpResponse.IsSuccessStatusCode)
                     {
                        string html = _excelPath.Replace(".xlsx", ".html");
                        File.WriteAllText(html, contentData);
                        System.Diagnostics.Process.Start("file:" + html);
                     }
                     else
                     {
                        // The response body is inserted into the URL as-is, without encoding.
                        string openURL = Constants.OPEN_BROWSER_URL.Replace("{importFilePath}", contentData);
                        _log.WriteLog(openURL);
                        System.Diagnostics.Process.Start(openURL);
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            _log.WriteLog("Sending failed: " + e.Message + "\nCheck your network connection", true);
         }
      }

      /// <summary>
      /// Prompts at the console: the username and token are echoed, and the password is masked. It
      /// then starts a calculation request with fixed version and unit arguments.
      /// </summary>
      public void WriteExcelBy_DLL_API()
      {
         _log.WriteLog("Writing to file " + _excelPath);
         ConvertToXlsx(_excelPath);
         Seltator.Interface api;
         _log.WriteLog("Connecting to API");
         api = new Seltator.Interface();
         System.Console.WriteLine("Give username:");
         string username = GetUsername().ToString();
         System.Console.WriteLine();
         System.Console.WriteLine("Give password:");
         string password = GetPassword().ToString();
         System.Console.WriteLine();
         try
         {
            User user = new User();
            user.Load();

            User checkedUser = api.ApiLogin(username, password);

            // Calculation starts only when login returns a user.
            if (checkedUser != null)
            {
               _log.WriteLog("Login successful");
               System.Console.WriteLine("Give access token:");
               string token = GetUsername().ToString();
               System.Console.WriteLine();
               IEnumerable<CalculationResult> results = api.StartCalculationRequest(
                  _excelPath, //string fileName,
                  new List<MaterialInfo>(), //List<MaterialInfo> materials,
                  "2018i", //string revitversion,
                  "1.0", //string pluginversion,
                  new List<string>(), //List<string> addPropnames,
                  0, //double grossArea,
                  Seltator.UnitTypes.METRIC, //UnitTypes thicknessUnits,
                  token, //string securitytoken,
                  "Tekla", //string originatingsystem,
                  false //bool bypassCache
                  );
               _log.WriteLog(results.Count().ToString() + " calculation results returned");
            }
            else
            {
               _log.WriteLog("Login failed");
            }
         }
         catch (Exception ex)
         {
            _log.WriteLog(ex.Message);
         }
         finally
         {
            // Logout runs even after a failed login or a thrown request.
            api.ApiLogout();
         }
      }

      /// <summary>
      /// Collects typed keys until Enter and echoes each one. Backspace drops the last character
      /// and erases it on screen with "\b \b", and keys with no character, such as arrows, are
      /// ignored.
      /// </summary>
      public StringBuilder GetUsername()
      {
         StringBuilder input = new StringBuilder();
         while (true)
         {
            var key = System.Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
            {
               break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
               if (input.Length > 0)
               {
                  input.Remove(input.Length - 1, 1);
                  // move the cursor to the left by one character
                  System.Console.Write("\b \b");
               }
               continue;
            }
            // Ignore any unknown key
            if (key.KeyChar == 0)
            {
               continue;
            }

            System.Console.Write(key.KeyChar);
            input.Append(key.KeyChar);
         }
         return input;
      }

      /// <summary>
      /// Same key handling as GetUsername, but each accepted character is echoed as "*".
      /// </summary>
      public StringBuilder GetPassword()
      {
         StringBuilder pass = new StringBuilder();
         while (true)
         {
            var key = System.Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
            {
               break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
               if (pass.Length > 0)
               {
                  pass.Remove(pass.Length - 1, 1);
                  // move the cursor to the left by one character
                  System.Console.Write("\b \b");
               }
               continue;
            }
            // Ignore any unknown key
            if (key.KeyChar == 0)
            {
               continue;
            }

            // Append the character to the password.
            pass.Append(key.KeyChar);
            // overwrite character so sniffers can't see
            System.Console.Write("*");
         }
         return pass;
      }
   }
}
