/*
 * Turns Tekla model objects into semicolon-separated rows for export, driven by the ExportData
 * configuration loaded in the constructor. WriteAssemblyData walks an assembly, its secondaries
 * and its sub-assemblies. WritePartData writes a row for each part plus its reinforcement and the
 * bolt groups bolted to it. CreateDataRow builds one cell per Column by filling property-name
 * templates through GetPropertyValue, which resolves [RPT:], [UDA:], [CUSTOM:] and [HARDCODED:]
 * keys. WriteResult then merges each row into DataStrings, where rows that agree on every
 * non-summing column become one key with summed values and a piece count. RoundValues rounds the
 * rows present when it is called and merges rows that become equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Tekla.Structures.Model;

namespace Tekla_MIVITIX_export
{
    public class Work
    {
        /// <summary>
        /// Each key is a full row: one value per column, each followed by ";", so splitting gives
        /// the column values plus an empty last field. The int is the number of objects merged into
        /// that row, matching the UNIT_PCS header that GetHeaders appends.
        /// </summary>
        public Dictionary<string, int> DataStrings { get; set; } = new Dictionary<string, int>();
        private Log _log;
        private ExportData _config;
        /// <summary>
        /// Type holding the static GetPartType, GetQuantityType and CustomProperty&lt;name&gt;
        /// methods that are called by reflection.
        /// </summary>
        private Type _customFunctions;

        public Work(Log log)
        {
            _log = log;
            var tsModel = new Model();
            // The config file is looked up in the current model's folder.
            var configFile = tsModel.GetInfo().ModelPath + "\\" + Constants.EXPORT_SETTINGS_FILE;
            _config = Cereal.DeserializeData(configFile);
            _log.WriteLog("Configuration file " + configFile + ". " + _config.Columns.Length + " columns", false);
            // Created after the config is loaded, because the config is passed in.
            _customFunctions = CustomFunctions.Create(_log, _config);
        }

        public ExportData Config { get { return _config; } }

        /// <summary>
        /// A null assembly writes nothing. Sub-assemblies are handled by recursion, so every nested
        /// part gets its own row.
        /// </summary>
        public void WriteAssemblyData(Assembly element)
        {
            if (element != null)
            {
                var mainPart = element.GetMainPart() as Part;
                WritePartData(mainPart);
                foreach (Part part in element.GetSecondaries())
                {
                    WritePartData(part); //secondaries could be cast or fitting plates, not to be omitted
                }
                foreach (Assembly sub in element.GetSubAssemblies())
                {
                    WriteAssemblyData(sub);
                }
            }
        }

        /// <summary>
        /// Builds a new dictionary. Each row's numeric fields are rounded to 3 decimals, and the
        /// row is then merged into the first earlier rounded row that matches on all non-summing
        /// columns, adding the counts and the summing columns. Example with a non-summing length
        /// and a summing weight: "6000.0004;10;" ×1 and "6000.0001;5;" ×2 both round to length 6000
        /// and become "6000;15;" with count 3.
        /// </summary>
        public void RoundValues()
        {
            Dictionary<string, int> roundedRows = new Dictionary<string, int>();
            foreach (var key in DataStrings.Keys)
            {
                var count = DataStrings[key];
                var values = key.Split(';');
                // The last field is skipped because it is the empty text after the final ";".
                for (int i = 0; i < values.Length - 1; i++)
                {
                    if (IsDouble(values[i]))
                    {
                        values[i] = Math.Round(Convert.ToDouble(values[i]), 3).ToString();
                    }
                }
                //Rounding can make rows of the same item: they are joined as WriteResult joins them
                var sameItemRow = roundedRows.Keys.FirstOrDefault(x => NonSummableMatch(x, string.Join(";", values)));
                if (sameItemRow != null)
                {
                    count += roundedRows[sameItemRow];
                    roundedRows.Remove(sameItemRow);
                    var oldSplit = sameItemRow.Split(';');
                    for (int i = 0; i < values.Length - 1; i++)
                    {
                        if (_config.Columns[i].Summing && IsDouble(oldSplit[i]) && IsDouble(values[i]))
                        {
                            values[i] = Math.Round(Convert.ToDouble(oldSplit[i]) + Convert.ToDouble(values[i]), 3).ToString();
                        }
                    }
                }
                // Rebuilds the key from the rounded fields, keeping the empty last field so the
                // row still ends with ";".
                var newKey = values[0];
                for (int i = 1; i < values.Length; i++)
                {
                    newKey += ";" + values[i];
                }
                roundedRows.Add(newKey, count);
            }
            DataStrings = roundedRows;
        }

        /// <summary>
        /// Header order follows the config Columns, matching the cell order from CreateDataRow.
        /// </summary>
        public string GetHeaders()
        {
            var headers = "";
            foreach (var column in _config.Columns)
            {
                headers += column.Header + ";";
            }
            return headers + "UNIT_PCS"; //appendix to all headers, even if header count changes
        }

        private bool IsDouble(string value)
        {
            try
            {
                Convert.ToDouble(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces each bracketed key in the property's name template with its value and returns
        /// the filled text; text outside keys is kept. Each distinct key is resolved once and then
        /// replaced wherever it occurs, so "[RPT:X]/[RPT:X]" reads the report property once. A key
        /// that no branch handles, such as [HARDCODED:FATHER_TYPE] on a part, stays in the text
        /// unchanged.
        /// </summary>
        private string GetPropertyValue(ModelObject mObject, Property property, bool summing)
        {
            string propertyName = property.Name;
            var matches = Regex.Matches(propertyName, @"\[");
            Dictionary<string, string> replacementDict = new Dictionary<string, string>();

            foreach (Match match in matches)
            {
                // A key runs from each "[" to the first "]" after it, brackets included.
                int replacementKeyLength = propertyName.IndexOf(']', match.Index) - match.Index + 1;
                string replacementKey = propertyName.Substring(match.Index, replacementKeyLength);
                
                if (replacementKey == "[HARDCODED:OBJECT_TYPE]")
                {
                    if (!replacementDict.ContainsKey(replacementKey))
                    {
                        // OBJECT_TYPE uses the same custom GetPartType that classifies the part
                        // for its row.
                        string repValue = GetPartType(mObject);
                        replacementDict.Add(replacementKey, repValue);
                    }
                }
                else if (replacementKey == "[HARDCODED:FATHER_TYPE]" && mObject is Reinforcement)
                {
                    if (!replacementDict.ContainsKey(replacementKey))
                    {
                        // For reinforcement, FATHER_TYPE is the part type of its Father; the bolt
                        // branch below uses PartToBoltTo instead.
                        var father = (mObject as Reinforcement).Father;
                        string repValue = GetPartType(father);
                        replacementDict.Add(replacementKey, repValue);
                    }
                }
                else if (replacementKey == "[HARDCODED:FATHER_TYPE]" && mObject is BoltGroup)
                {
                    if (!replacementDict.ContainsKey(replacementKey))
                    {
                        var father = (mObject as BoltGroup).PartToBoltTo;
                        string repValue = GetPartType(father);
                        replacementDict.Add(replacementKey, repValue);
                    }
                }
                else if (replacementKey.StartsWith("[RPT:"))
                {
                    if (property.Type == "int")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            // The report property name is the text between "[RPT:" and "]".
                            int repValue = GetIntProperty(mObject, replacementKey.Replace("[RPT:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else if (property.Type == "double")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            double repValue = GetDoubleProperty(mObject, replacementKey.Replace("[RPT:", "").Replace("]", ""), UnitToEnum(property.Unit), property.Precision);
                            // Summing columns keep full precision here, so sums are not built from
                            // rounded parts; RoundValues rounds them to 3 decimals later.
                            if (!summing)
                            {
                                repValue = Math.Round(repValue, property.Precision);
                            }
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            string repValue = GetStringProperty(mObject, replacementKey.Replace("[RPT:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue);
                        }
                    }
                }
                else if (replacementKey.StartsWith("[UDA:"))
                {
                    if (property.Type == "int")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            int repValue = GetIntUDA(mObject, replacementKey.Replace("[UDA:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else if (property.Type == "double")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            double repValue = GetDoubleUDA(mObject, replacementKey.Replace("[UDA:", "").Replace("]", ""), UnitToEnum(property.Unit), property.Precision);
                            if (!summing)
                            {
                                repValue = Math.Round(repValue, property.Precision);
                            }
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            string repValue = GetStringUDA(mObject, replacementKey.Replace("[UDA:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue);
                        }
                    }
                }
                else if (replacementKey.StartsWith("[CUSTOM:"))
                {
                    // Custom results are cast directly from the invoked method's return value, so
                    // that method's return type has to match the property Type: int, double, or
                    // string for any other Type.
                    if (property.Type == "int")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            int repValue = GetIntCUSTOM(mObject, replacementKey.Replace("[CUSTOM:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else if (property.Type == "double")
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {

                            double repValue = GetDoubleCUSTOM(mObject, replacementKey.Replace("[CUSTOM:", "").Replace("]", ""), UnitToEnum(property.Unit), property.Precision);
                            if (!summing)
                            {
                                repValue = Math.Round(repValue, property.Precision);
                            }
                            replacementDict.Add(replacementKey, repValue.ToString());
                        }
                    }
                    else
                    {
                        if (!replacementDict.ContainsKey(replacementKey))
                        {
                            string repValue = GetStringCUSTOM(mObject, replacementKey.Replace("[CUSTOM:", "").Replace("]", ""));
                            replacementDict.Add(replacementKey, repValue);
                        }
                    }
                }
            }
            foreach (var key in replacementDict.Keys)
            {
                string val = "";
                replacementDict.TryGetValue(key, out val);
                propertyName = propertyName.Replace(key, val);
            }
            return propertyName;
        }

        /// <summary>
        /// A null unit gives Unit.NONE. Otherwise the upper-cased text is parsed, so "m3" matches
        /// M3, and text that cannot be parsed leaves the enum's default value.
        /// </summary>
        private Unit UnitToEnum(string unit)
        {
            Unit unitEnum = Unit.NONE;
            if (unit != null)
                Enum.TryParse(unit.ToUpper(), out unitEnum);
            return unitEnum;
        }

        /// <summary>
        /// Input is taken in the model's base units (mm, mm², mm³, kg) and divided to reach the
        /// target unit. Example: 2.5E9 mm³ as M3 gives 2.5, and 609.6 mm as FT gives 2. Units not
        /// listed return the value unchanged.
        /// </summary>
        private double ConvertToUnit(double valueInBasic_SI, Unit unit)
        {
            switch (unit)
            {
                case Unit.M3: return valueInBasic_SI / 1E9;
                case Unit.CU_FT: return valueInBasic_SI / 1E9 / 0.028316846592;
                case Unit.CU_YD: return valueInBasic_SI / 1E9 / 0.764554857984;
                case Unit.M2: return valueInBasic_SI / 1E6;
                case Unit.SQ_FT: return valueInBasic_SI / 1E6 / 0.09290304;
                case Unit.FT: return valueInBasic_SI / 304.8;
                case Unit.IN: return valueInBasic_SI / 25.4;
                case Unit.M: return valueInBasic_SI / 1000;
                case Unit.LB: return valueInBasic_SI / 0.45359237;
                case Unit.T: return valueInBasic_SI / 1000;
                default: return valueInBasic_SI;
            }
        }

        /// <summary>
        /// Writes the part's own row before its rebars and bolts, and always returns true.
        /// </summary>
        public bool WritePartData(Part part)
        {
            string partType = GetPartType(part);
            string quantityType = GetQuantityType(part, partType);

            string result = CreateDataRow(part, quantityType);
            WriteResult(result);

            // Reinforcement gets the fixed quantity type "reinforcement" and bolt groups get
            // "bolt"; CreateDataRow matches these against each ObjectType's types.
            var rebarEnum = part.GetReinforcements();
            var boltEnum = part.GetBolts();
            
            while (rebarEnum.MoveNext())
            {
                WriteRebarData(rebarEnum.Current as Reinforcement);
            }
            while (boltEnum.MoveNext())
            {
                WriteBoltData(boltEnum.Current as BoltGroup, part);
            }

            return true;
        }

        private bool WriteRebarData(Reinforcement rebar)
        {
            string result = CreateDataRow(rebar, "reinforcement");
            return WriteResult(result);
        }

        /// <summary>
        /// A bolt group is written only while processing the part it is bolted to. Comparing IDs
        /// means a bolt that joins two parts is counted once, through that part.
        /// </summary>
        private bool WriteBoltData(BoltGroup bolt, Part partToBoltTo)
        {
            //Bolt is written repeatedly to every part it connects...
            if (bolt.PartToBoltTo.Identifier.ID == partToBoltTo.Identifier.ID)
            {
                string result = CreateDataRow(bolt, "bolt");
                return WriteResult(result);
            }
            return false;
        }

        /// <summary>
        /// Two rows are the same item when every non-summing column is equal; summing columns are
        /// ignored. If the config has no non-summing column, the result is always false and no rows
        /// merge. The empty last field is skipped.
        /// </summary>
        private bool NonSummableMatch(string oldRow, string newRow)
        {
            bool match = false;
            var oldValues = oldRow.Split(';');
            var newValues = newRow.Split(';');
            for (int i = 0; i < oldValues.Length - 1; i++)
            {
                if (!_config.Columns[i].Summing)
                {
                    match = true;
                    if (oldValues[i] != newValues[i])
                    {
                        match = false;
                        break;
                    }
                }
            }
            return match;
        }

        /// <summary>
        /// Adds a row with count 1, or merges it into an existing row for the same item: the old
        /// key is removed, its count rises by one, and its summing columns that parse as numbers
        /// are added. Example with Profile (non-summing) and Weight (summing): "HEA200;12.5;" then
        /// "HEA200;7.5;" leave one key "HEA200;20;" with count 2.
        /// </summary>
        private bool WriteResult(string row)
        {
            string key = row;
            int count = 1;

            var newSplit = row.Split(';');
            List<string> sameItemRows = DataStrings.Keys.Where(x => NonSummableMatch(x, row))?.ToList();
            if (sameItemRows != null && sameItemRows.Count > 0)
            {
                // Only the first matching key is merged.
                count = DataStrings[sameItemRows[0]] + 1;
                DataStrings.Remove(sameItemRows[0]);

                var oldSplit = sameItemRows[0].Split(';');

                for (int i = 0; i < oldSplit.Length - 1; i++)
                {
                    // A summing field that does not parse as a number keeps the old row's text.
                    if (_config.Columns[i].Summing && IsDouble(oldSplit[i]) && IsDouble(newSplit[i]))
                    {
                        oldSplit[i] = (Convert.ToDouble(oldSplit[i]) + Convert.ToDouble(newSplit[i])).ToString();
                    }
                }
                key = oldSplit[0];
                for (int i = 1; i < oldSplit.Length; i++)
                {
                    key += ";" + oldSplit[i];
                }
            }
            DataStrings.Add(key, count);
            return true;
        }

        /// <summary>
        /// Builds one cell per column, each ended by ";", so a column with no matching ObjectType
        /// leaves an empty cell. Any exception while building, including failures inside
        /// GetPropertyValue or the custom methods, is replaced by one exception that names the
        /// config file.
        /// </summary>
        private string CreateDataRow(ModelObject part, string quantityType)
        {
            string dataString = "";
            try
            {
                foreach (Column column in _config.Columns)
                {
                    foreach (ObjectType objType in column.ObjectTypes)
                    {
                        // Matching is by substring: an empty Types, or one containing "uda",
                        // applies to every object, and only the first matching ObjectType in each
                        // column is used.
                        if (objType.Types == "" || objType.Types.Contains("uda") || objType.Types.Contains(quantityType))
                        {
                            foreach (Property prop in objType.Properties)
                            {
                                dataString += GetPropertyValue(part, prop, column.Summing);
                            }
                            break;
                        }
                    }
                    dataString += ";";
                }
            }
            catch
            {
                throw new Exception("Problem with the config file " + Constants.EXPORT_SETTINGS_FILE);
            }
            return dataString;
        }

        /// <summary>
        /// Invokes the static GetPartType method of the custom type with no instance; its result is
        /// cast to string.
        /// </summary>
        public string GetPartType(ModelObject mObject)
        {
            return (string)_customFunctions.GetMethod("GetPartType").Invoke(null, new object[] { mObject });
        }

        /// <summary>
        /// Same pattern for GetQuantityType, which also receives the part type found before it.
        /// </summary>
        public string GetQuantityType(ModelObject mObject, string partType)
        {
            return (string)_customFunctions.GetMethod("GetQuantityType").Invoke(null, new object[] { mObject, partType });
        }

        /// <summary>
        /// The bool result of GetReportProperty is not checked; the starting value "" is what is
        /// returned if the call does not set one.
        /// </summary>
        private string GetStringProperty(ModelObject mObject, string propertyName)
        {
            string repValue = "";
            mObject.GetReportProperty(propertyName, ref repValue);

            return repValue;
        }

        /// <summary>
        /// Precision is not used here; rounding happens in GetPropertyValue for non-summing
        /// columns.
        /// </summary>
        private double GetDoubleProperty(ModelObject mObject, string propertyName, Unit unit, int precision)
        {
            double repValue = 0.0;
            mObject.GetReportProperty(propertyName, ref repValue);
            repValue = ConvertToUnit(repValue, unit);

            return repValue;
        }

        private int GetIntProperty(ModelObject mObject, string propertyName)
        {
            int repValue = 0;
            mObject.GetReportProperty(propertyName, ref repValue);

            return repValue;
        }

        /// <summary>
        /// Reads user-defined attributes with GetUserProperty in the same way the report readers
        /// above read report properties.
        /// </summary>
        private string GetStringUDA(ModelObject mObject, string propertyName)
        {
            string repValue = "";
            mObject.GetUserProperty(propertyName, ref repValue);

            return repValue;
        }

        private double GetDoubleUDA(ModelObject mObject, string propertyName, Unit unit, int precision)
        {
            double repValue = 0.0;
            mObject.GetUserProperty(propertyName, ref repValue);
            repValue = ConvertToUnit(repValue, unit);

            return repValue;
        }

        private int GetIntUDA(ModelObject mObject, string propertyName)
        {
            int repValue = 0;
            mObject.GetUserProperty(propertyName, ref repValue);

            return repValue;
        }

        /// <summary>
        /// [CUSTOM:Name] resolves to the static method "CustomPropertyName", which takes the
        /// ModelObject; for example, [CUSTOM:Area] calls CustomPropertyArea.
        /// </summary>
        private string GetStringCUSTOM(ModelObject mObject, string propertyName)
        {
            return (string)_customFunctions.GetMethod("CustomProperty" + propertyName).Invoke(null, new object[] { mObject });
        }

        private double GetDoubleCUSTOM(ModelObject mObject, string propertyName, Unit unit, int precision)
        {
            // Double custom values go through the same unit conversion as report and UDA values.
            double repValue = (double)_customFunctions.GetMethod("CustomProperty" + propertyName).Invoke(null, new object[] { mObject });
            repValue = ConvertToUnit(repValue, unit);

            return repValue;
        }

        private int GetIntCUSTOM(ModelObject mObject, string propertyName)
        {
            return (int)_customFunctions.GetMethod("CustomProperty" + propertyName).Invoke(null, new object[] { mObject });
        }
    }
}
