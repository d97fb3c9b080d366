/*
 * Holds shared settings: output, settings, backup and log file names, a column limit, the security
 * token and the service endpoints.
 */
namespace Tekla_MIVITIX_export
{
    static class Constants
    {
        public static string APPLICATION_NAME = "One Click LCA © 2023";
        public static string APPLICATION_EXE = "Tekla_MIVITIX_export.exe";
        public static string EXPORT_SETTINGS_FILE = "MIVITIX_ExportSettings.xml";
        public static string BACKUP_FILE_EXTENSION = ".backup";
        public static string CSV_DATA_FILE = "MIVITIX_Data.csv";
        public static string XLSX_DATA_FILE = "MIVITIX_Data.xlsx";
        public static string LOG_FILE = "OneClickLCA_export.log";
        public static int MAX_NUMBER_OF_COLUMNS = 38;
        public static string TEKLA_SECURITY_TOKEN = "YOUR_SECURITY_TOKEN";
        public static string LOGIN_URL = "https://oneclicklcaapp.com/app/api/login";
        public static string POST_URL = "https://oneclicklcaapp.com/app/api/startCalculationRequest";
        /// <summary>
        /// WriteExcelBy_Web_API replaces {importFilePath} with the body returned by a successful
        /// upload.
        /// </summary>
        public static string OPEN_BROWSER_URL = "https://oneclicklcaapp.com/app/sec/importMapper?applicationId=IFC&importMapperId=IFCFromSimpleBIM&importFilePath={importFilePath}";
    }
}
