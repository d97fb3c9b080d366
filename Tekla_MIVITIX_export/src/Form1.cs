using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Seltator;
using Tekla.Structures.Model;

namespace Tekla_MIVITIX_export
{
    /// <summary>
    /// The main window: exports the open model, lists its UDAs and writes its settings file back.
    /// </summary>
    public partial class Form1 : Form
    {
        private User _user = new User();

        /// <summary>
        /// The config's appSettings PostUrl and OpenBrowserUrl, where present, replace the service
        /// addresses in Constants. The last login kept in the settings is reused while it is valid.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            Text = Constants.APPLICATION_NAME;
            Constants.POST_URL = ConfigurationManager.AppSettings["PostUrl"] ?? Constants.POST_URL;
            Constants.OPEN_BROWSER_URL = ConfigurationManager.AppSettings["OpenBrowserUrl"] ?? Constants.OPEN_BROWSER_URL;
            _user.Load();
        }

        /// <summary>
        /// Writes every assembly of the model to the CSV file in the model folder, then converts it
        /// to the workbook and sends it: through the Seltator library when the check box is set,
        /// else to the web service with the login's access token.
        /// </summary>
        internal void buttonExport_Click(object sender, EventArgs e)
        {
            Model model = new Model();
            string modelPath = model.GetInfo().ModelPath;
            Log log = new Log(modelPath + "\\" + Constants.LOG_FILE);
            try
            {
                Work work = new Work(log);
                if (work.Config.Columns.Length > Constants.MAX_NUMBER_OF_COLUMNS)
                {
                    log.WriteLog("The settings file has " + work.Config.Columns.Length + " columns, more than " + Constants.MAX_NUMBER_OF_COLUMNS, true);
                    return;
                }

                ModelObjectEnumerator assemblies = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);
                while (assemblies.MoveNext())
                {
                    work.WriteAssemblyData(assemblies.Current as Assembly);
                }
                work.RoundValues();

                List<string> lines = new List<string> { work.GetHeaders() };
                lines.AddRange(work.DataStrings.Select(row => row.Key + row.Value));
                File.WriteAllLines(modelPath + "\\" + Constants.CSV_DATA_FILE, lines);
                labelStatus.Text = work.DataStrings.Count + " rows exported";

                DataTransfer transfer = new DataTransfer(modelPath + "\\" + Constants.XLSX_DATA_FILE, log);
                if (checkBoxLibrary.Checked)
                {
                    transfer.WriteExcelBy_DLL_API();
                }
                else
                {
                    transfer.WriteExcelBy_Web_API(DataTransfer.GetAccessToken(ref _user));
                }
            }
            catch (Exception ex)
            {
                log.WriteLog(ex.Message, true);
            }
        }

        internal void buttonUdas_Click(object sender, EventArgs e)
        {
            listViewUdas.Items.Clear();
            foreach (KeyValuePair<string, string> uda in ModelUdas.Get(new Model()))
            {
                listViewUdas.Items.Add(new ListViewItem(new[] { uda.Key, uda.Value }));
            }
        }

        /// <summary>
        /// Writes the model folder's settings file back in its documented form, keeping the old
        /// file beside it.
        /// </summary>
        internal void buttonSaveSettings_Click(object sender, EventArgs e)
        {
            string configFile = new Model().GetInfo().ModelPath + "\\" + Constants.EXPORT_SETTINGS_FILE;
            ExportData config = Cereal.DeserializeData(configFile);
            File.Copy(configFile, configFile + Constants.BACKUP_FILE_EXTENSION, true);
            Cereal.SerializeData(config, configFile);
            labelStatus.Text = "Settings written, the old ones kept as " + Constants.EXPORT_SETTINGS_FILE + Constants.BACKUP_FILE_EXTENSION;
        }
    }
}
