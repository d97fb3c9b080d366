/*
 * Starts the Windows Forms export window, but first checks for a pending file of extra
 * assembly-binding lines next to the executable. If that file exists and the executable's config
 * has an assemblyBinding section, the lines are inserted and the extra file is deleted. The
 * program is then started again as a new process so the runtime reads the changed config, and the
 * current process ends without showing a form. Any exception that escapes startup is shown in a
 * message box with its stack trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tekla_MIVITIX_export
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                // A true result means a new process has already been started with the patched
                // config, so this one returns without opening Form1.
                if (!ApplyNeededAdditionalAppConfigLines())
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
        }

        //In development Tekla provides different (dev) dlls, and app.config from the user doesn't include needed assemblyBindings.
        //Appends the base app.config with needed assemblyBindings, before actually running the actual app.
        static bool ApplyNeededAdditionalAppConfigLines()
        {
            // Stays false on every early return and on any exception, so Main then opens the form
            // as usual.
            bool exeWasFixed = false;
            try
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a URI, so the path is unescaped before it is split into folder and
                // file name. For example, "Tool.exe" leads to "Tool.exe.config.additional" and
                // "Tool.exe.config" in the same folder.
                string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                string exeName = Path.GetFileName(Uri.UnescapeDataString(uri.Path));
                string configExtension = ".config";
                string extraLinesExtension = configExtension + ".additional";

                var addConfigFile = Path.Combine(path, exeName + extraLinesExtension);
                Trace.WriteLine("[GARRIVEL] FixExeConfig File.Exists: " + addConfigFile + "??");
                if (File.Exists(addConfigFile))
                {
                    Trace.WriteLine("[GARRIVEL] FixExeConfig File.Exists: " + addConfigFile + " == true");

                    var addLines = File.ReadAllLines(addConfigFile).ToList();

                    var configFile = Path.Combine(path, exeName + configExtension);
                    if (File.Exists(configFile))
                    {
                        var originalLines = File.ReadAllLines(configFile).ToList();
                        // Without a closing assemblyBinding tag there is nowhere to insert, so the
                        // config is left unchanged and the extra file is kept.
                        if (!originalLines.Any(line => line.Contains("</assemblyBinding>")))
                        {
                            return exeWasFixed;
                        }

                        for (int i = 0; i < originalLines.Count; i++)
                        {
                            if (originalLines[i].Contains("</assemblyBinding>"))
                            {
                                Trace.WriteLine("[GARRIVEL] FixExeConfig found </assemblyBinding>, adding missing lines.");
                                // Inserting at the index of the closing tag puts the extra lines
                                // just before it, inside the first assemblyBinding element only.
                                originalLines.InsertRange(i, addLines);
                                break;
                            }
                        }

                        File.WriteAllLines(configFile, originalLines);
                    }
                    else
                    {
                        Trace.WriteLine("[GARRIVEL] FixExeConfig Original config file was missing!");
                        return exeWasFixed;
                    }

                    Trace.WriteLine("[GARRIVEL] FixExeConfig delete " + addConfigFile);
                    // Deleting the extra file makes the patch run once; later starts find no file
                    // and go straight to the form.
                    File.Delete(addConfigFile);

                    // Relaunches the same executable from its folder, because the running process
                    // has already loaded its config.
                    Process procMyapp = new Process();
                    procMyapp.StartInfo.FileName = exeName;
                    procMyapp.StartInfo.WorkingDirectory = path;
                    Trace.WriteLine("[GARRIVEL] FixExeConfig start " + procMyapp.StartInfo.FileName + " in " + procMyapp.StartInfo.WorkingDirectory);
                    procMyapp.Start();

                    exeWasFixed = true;
                }
                Trace.WriteLine($"[GARRIVEL] FixExeConfig return exeWasFixed == {exeWasFixed}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to apply needed lines into app.config\n" + ex.Message + "\n" + ex.StackTrace);
            }
            return exeWasFixed;
        }
    }
}
