// Stands in for Excel's COM interop, as Excel can't run here: only the members the export program
// calls. OpenText reads delimited text into cells, numbers as numbers; SaveAs writes a real .xlsx
// through NPOI.
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using NPOI.SS.Util;
    using NPOI.XSSF.UserModel;

    public enum XlTextParsingType
    {
        xlDelimited = 1,
        xlFixedWidth = 2,
    }

    public enum XlTextQualifier
    {
        xlTextQualifierDoubleQuote = 1,
        xlTextQualifierSingleQuote = 2,
        xlTextQualifierNone = -4142,
    }

    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51,
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1,
        xlShared = 2,
        xlExclusive = 3,
    }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
            this.Workbooks.Close();
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> open = new List<Workbook>();

        /// <summary>
        /// The open workbooks, counted from 1.
        /// </summary>
        public Workbook this[object index] => this.open[Convert.ToInt32(index) - 1];

        /// <summary>
        /// Opens a text file as a workbook of one sheet. Delimited text is split on tabs and on
        /// semicolons where those arguments are true; other text keeps a line per cell.
        /// </summary>
        public void OpenText(string Filename, object Origin, object StartRow, object DataType, XlTextQualifier TextQualifier, object ConsecutiveDelimiter, object Tab, object Semicolon)
        {
            var delimiters = new List<char>();
            if (DataType as XlTextParsingType? == XlTextParsingType.xlDelimited)
            {
                if (Tab as bool? == true)
                {
                    delimiters.Add('\t');
                }

                if (Semicolon as bool? == true)
                {
                    delimiters.Add(';');
                }
            }

            var rows = File.ReadAllLines(Filename).Select(line => line.Split(delimiters.ToArray())).ToList();
            this.open.Add(new Workbook(Path.GetFileNameWithoutExtension(Filename), rows));
        }

        public void Close()
        {
            this.open.Clear();
        }
    }

    public class Workbook
    {
        private readonly string name;

        private readonly List<string[]> rows;

        internal Workbook(string name, List<string[]> rows)
        {
            this.name = name;
            this.rows = rows;
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(this.name));
            for (var r = 0; r < this.rows.Count; r++)
            {
                var row = sheet.CreateRow(r);
                for (var c = 0; c < this.rows[r].Length; c++)
                {
                    if (double.TryParse(this.rows[r][c], NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
                    {
                        row.CreateCell(c).SetCellValue(number);
                    }
                    else
                    {
                        row.CreateCell(c).SetCellValue(this.rows[r][c]);
                    }
                }
            }

            using (var file = new FileStream((string)Filename, FileMode.Create))
            {
                workbook.Write(file);
            }
        }
    }
}
