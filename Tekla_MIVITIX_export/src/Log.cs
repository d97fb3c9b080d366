using System;
using System.IO;
using System.Windows.Forms;

namespace Tekla_MIVITIX_export
{
    /// <summary>
    /// Appends timestamped lines to the export's log file.
    /// </summary>
    public class Log
    {
        private string _logFile;

        public Log(string logFile)
        {
            _logFile = logFile;
        }

        public void WriteLog(string text)
        {
            WriteLog(text, false);
        }

        /// <summary>
        /// With showMessage the text is also shown to the user in a message box.
        /// </summary>
        public void WriteLog(string text, bool showMessage)
        {
            File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            if (showMessage)
            {
                MessageBox.Show(text, Constants.APPLICATION_NAME);
            }
        }
    }
}
