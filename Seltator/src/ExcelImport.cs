namespace Seltator
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using NPOI.SS.UserModel;

    /// <summary>
    /// Reads and saves the results workbook that the LCA service returns.
    /// </summary>
    public class ExcelImport
    {
        /// <summary>
        /// The first sheet holds a header row of CalculationResult property names and a row per
        /// result. Columns with other headers are skipped.
        /// </summary>
        public IEnumerable<CalculationResult> GetCalculationResults(Stream stream)
        {
            var sheet = WorkbookFactory.Create(stream).GetSheetAt(0);
            var header = sheet.GetRow(0);
            var results = new List<CalculationResult>();
            for (var r = 1; r <= sheet.LastRowNum; r++)
            {
                var result = new CalculationResult();
                foreach (var cell in sheet.GetRow(r).Cells)
                {
                    var property = typeof(CalculationResult).GetProperty(header.GetCell(cell.ColumnIndex).StringCellValue);
                    if (property != null)
                    {
                        var value = cell.CellType == CellType.Numeric ? (object)cell.NumericCellValue : cell.CellType == CellType.Boolean ? (object)cell.BooleanCellValue : cell.StringCellValue;
                        property.SetValue(result, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                }

                results.Add(result);
            }

            return results;
        }

        public void WriteExcel(Stream stream, string path)
        {
            using (var file = new FileStream(path, FileMode.Create))
            {
                stream.CopyTo(file);
            }
        }
    }
}
