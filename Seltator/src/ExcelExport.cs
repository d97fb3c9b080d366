namespace Seltator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using NPOI.XSSF.UserModel;

    /// <summary>
    /// Writes the materials workbook that is uploaded to the LCA service.
    /// </summary>
    public class ExcelExport
    {
        /// <summary>
        /// Writes %Appdata%\Seltator\LCA(revitversion)\(fileName).xlsx, the path Interface rebuilds,
        /// and creates its folder. The sheet Materials holds a header row of the MaterialInfo
        /// property names and a row per material. The sheet Project holds the gross area, the unit
        /// system of the thicknesses and the additional property names.
        /// </summary>
        public void FillSheet(string fileName, List<MaterialInfo> materials, string revitversion, List<string> addPropnames, double grossArea, UnitTypes thicknessUnits)
        {
            var folder = Path.Combine(Environment.ExpandEnvironmentVariables("%Appdata%"), "Seltator", "LCA" + revitversion);
            Directory.CreateDirectory(folder);

            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet("Materials");
            var properties = typeof(MaterialInfo).GetProperties();
            var row = sheet.CreateRow(0);
            for (var i = 0; i < properties.Length; i++)
            {
                row.CreateCell(i).SetCellValue(properties[i].Name);
            }

            for (var r = 0; r < materials.Count; r++)
            {
                row = sheet.CreateRow(r + 1);
                for (var i = 0; i < properties.Length; i++)
                {
                    var value = properties[i].GetValue(materials[r]);
                    if (value is double || value is int)
                    {
                        row.CreateCell(i).SetCellValue(Convert.ToDouble(value));
                    }
                    else
                    {
                        row.CreateCell(i).SetCellValue(Convert.ToString(value));
                    }
                }
            }

            var project = workbook.CreateSheet("Project");
            project.CreateRow(0).CreateCell(0).SetCellValue("GrossArea");
            project.GetRow(0).CreateCell(1).SetCellValue(grossArea);
            project.CreateRow(1).CreateCell(0).SetCellValue("ThicknessUnits");
            project.GetRow(1).CreateCell(1).SetCellValue(thicknessUnits.ToString());
            row = project.CreateRow(2);
            row.CreateCell(0).SetCellValue("AdditionalProperties");
            for (var i = 0; i < addPropnames.Count; i++)
            {
                row.CreateCell(i + 1).SetCellValue(addPropnames[i]);
            }

            using (var file = new FileStream(Path.Combine(folder, fileName + ".xlsx"), FileMode.Create))
            {
                workbook.Write(file);
            }
        }
    }
}
