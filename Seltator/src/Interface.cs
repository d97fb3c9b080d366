/*
 * Connects the plug-in to a remote calculation service and keeps a local cache of per-material
 * CO2e factors, so that repeat requests can be answered without an upload. StartCalculationRequest
 * loads the JSON cache file that sits beside the assembly. When every material already has a
 * cached factor, it computes results locally through UpdateResults. Otherwise it exports the
 * materials to a spreadsheet under AppData, uploads it, remembers the material list and returns
 * null. GetCalculationResult must follow that upload on the same instance: it downloads and parses
 * the results, rebuilds the cache from them for the remembered materials and writes the cache back
 * to disk. The remaining public members are thin wrappers over Http for login, reference-data
 * refresh and test runs.
 */
namespace Seltator
{
    using Newtonsoft.Json;
    using NPOI.HPSF;
    using NPOI.HSSF.UserModel;
    using NPOI.POIFS.FileSystem;
    using NPOI.SS.UserModel;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Authentication;
    using System.Windows.Forms;

    public class Interface
    {
        /// <summary>
        /// Maps six material fields (category, class, name, type, unit, thickness) to the cached
        /// service answer. Item1 is the data id, Item2 its label and Item3 the CO2e per unit of
        /// quantity. Item4 is a classification, Item5 the status (where "IGNORED" is treated
        /// specially) and Item6 a warning. The map is loaded from and saved to cache.bin, so it
        /// outlives this instance.
        /// </summary>
        private Dictionary<CacheKey, Tuple<string, string, double, string, string, string>> dictApiCache;

        /// <summary>
        /// Holds the materials of the last request that went to the service. Only
        /// StartCalculationRequest sets it, and GetCalculationResult rebuilds the cache only when
        /// it is not null, so the upload must come first on the same instance.
        /// </summary>
        private List<MaterialInfo> apimaterials;

        /// <summary>
        /// Returns locally computed results when every material already has a cache entry, or null
        /// after uploading a spreadsheet; in that case the caller fetches results later with
        /// GetCalculationResult. Export and upload failures are shown in a message box and also
        /// give null.
        /// </summary>
        public IEnumerable<CalculationResult> StartCalculationRequest(string fileName, List<MaterialInfo> materials, string revitversion, string pluginversion, List<string> addPropnames, double grossArea, UnitTypes thicknessUnits, string securitytoken, string originatingsystem, bool bypassCache)
        {
            Http.SetSecurityToken(securitytoken, originatingsystem);
            var callServices = false;
            // Reloads the cache from disk on every call. If the file is missing, the field keeps
            // its previous value, which is null on a fresh instance, hence the check below.
            this.DeserializeCache();
            if (this.dictApiCache == null)
            {
                this.dictApiCache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
            }

            if (materials.Count > 0)
            {
                foreach (var mi in materials)
                {
                    // A material needs the service when no cached key matches all six fields
                    // exactly; thickness is compared as a double, so any tiny difference counts.
                    // An empty list never sets the flag, and UpdateResults then returns an empty
                    // list unless bypassCache is set.
                    if (!this.dictApiCache.Keys.Any(p => p.Category == mi.Category && p.Class == mi.Class && p.Name == mi.Material && p.Type == mi.Type && p.Unit == mi.Unit && p.Thickness == mi.Thickness))
                    {
                        callServices = true;
                    }
                }
            }

            // bypassCache forces a fresh upload even when every material is cached.
            if (bypassCache)
            {
                callServices = true;
            }

            if (!callServices)
            {
                // Every material is known to have a cache entry at this point, which UpdateResults
                // relies on.
                return this.UpdateResults(materials);
            }

            var excelExport = new ExcelExport();
            try
            {
                excelExport.FillSheet(fileName, materials, revitversion, addPropnames, grossArea, thicknessUnits);

                // The upload reads the workbook from this path, so FillSheet must have written it
                // under the same file name and revitversion folder.
                var result = Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Seltator\\LCA" + revitversion + "\\" + fileName + ".xlsx";
                fileName = Path.GetFileName(result);
                Http.CallFileUpload(result, true, pluginversion);

                // Stored only after the export and upload return without throwing, so a failed
                // upload leaves the previous list in place.
                this.apimaterials = materials;

                // Null here means results are pending on the service, not that the request failed.
                return null;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "StartCalculationRequest");
                return null;
            }
        }

        /// <summary>
        /// Computes one CalculationResult per material from cached factors alone. Every material
        /// must have a cache entry matching all six key fields; otherwise the default pair's null
        /// Value throws and the catch returns null. The work runs in passes: the total CO2e, then
        /// per-material results, then percentages and quintile ranks.
        /// </summary>
        private IEnumerable<CalculationResult> UpdateResults(List<MaterialInfo> materials)
        {
            // This is declared outside the loops. A material whose Unit matches no case below
            // has quantity 0.
            var quantity = 0d;
            var absoluteByKey = new Dictionary<QuintileKey, double>();
            var intensityByKey = new Dictionary<QuintileKey, double>();

            var totalCO2e = 0d;
            try
            {
                var results = new List<CalculationResult>();

                foreach (var material in materials)
                {
                    // The first pass only sums the total, so that the second pass can compute each
                    // result's share of it.
                    var cachevalue = this.dictApiCache.FirstOrDefault(p => p.Key.Category == material.Category && p.Key.Class == material.Class && p.Key.Name == material.Material && p.Key.Type == material.Type && p.Key.Unit == material.Unit && p.Key.Thickness == material.Thickness);

                    var co2e = cachevalue.Value.Item3;

                    // Quantity is picked by unit code: volume for M3, area for M2, length for M,
                    // mass for KG and piece count for UNIT. For example, a factor of 300 with unit
                    // M3 and a volume of 2.5 adds 750 to the total.
                    switch (material.Unit)
                    {
                        case "M3":
                            quantity = material.Volume;
                            break;
                        case "M2":
                            quantity = material.Area;
                            break;
                        case "M":
                            quantity = material.Length;
                            break;
                        case "KG":
                            quantity = material.Mass;
                            break;
                        case "UNIT":
                            quantity = material.Pcs;
                            break;
                        default:
                            quantity = 0;
                            break;
                    }

                    var result = co2e * quantity;
                    // Materials with status "IGNORED" are still summed here, though they are left
                    // out of the quintile ranking below.
                    totalCO2e += result;
                }

                foreach (var material in materials)
                {
                    // Same lookup as the first pass, and the switch below repeats the quantity
                    // rule, so both passes must be changed together.
                    var cachevalue = this.dictApiCache.FirstOrDefault(p => p.Key.Category == material.Category && p.Key.Class == material.Class && p.Key.Name == material.Material && p.Key.Type == material.Type && p.Key.Unit == material.Unit && p.Key.Thickness == material.Thickness);

                    var idData = cachevalue.Value.Item1;
                    var dataLabel = cachevalue.Value.Item2;
                    var co2e = cachevalue.Value.Item3;
                    var summary = cachevalue.Value.Item5;
                    var warning = cachevalue.Value.Item6;

                    switch (material.Unit)
                    {
                        case "M3":
                            quantity = material.Volume;
                            break;
                        case "M2":
                            quantity = material.Area;
                            break;
                        case "M":
                            quantity = material.Length;
                            break;
                        case "KG":
                            quantity = material.Mass;
                            break;
                        case "UNIT":
                            quantity = material.Pcs;
                            break;
                        default:
                            quantity = 0;
                            break;
                    }

                    var materialName = material.Material;
                    var category = material.Category;
                    var family = material.Family;
                    var type = material.Type;
                    var ifcClass = material.Class;
                    // The unit is lower-cased in the result, while the cache lookup and the switch
                    // use the material's own spelling. The quintile lookups below match on this
                    // lower-case form.
                    var unit = material.Unit.ToLower();
                    var thickness = material.Thickness;
                    // ResultByVolume carries the per-unit factor whatever the unit is, not only
                    // for volumes.
                    var co2eByVolume = co2e;
                    var resultAbsolute = co2e * quantity;

                    var isValidThickness = material.IsValidThickness;
                    // Both ranks start at 0 and stay 0 for any result that no ranking entry
                    // matches; ignored materials get no entry of their own.
                    var intensityQuintile = 0d;
                    var absoluteShareQuintile = 0;

                    var resourceId = material.ResourceId;
                    var composite = material.Composite;
                    var userClassification = material.UserClassification;

                    // Only materials not marked "IGNORED" take part in ranking. Both dictionaries
                    // use Add, so a key equal to one already present throws, and the whole call
                    // falls into the catch and returns null.
                    if (summary != "IGNORED")
                    {
                        absoluteByKey.Add(new QuintileKey(category, ifcClass, materialName, type, unit, thickness, resultAbsolute), resultAbsolute);
                        intensityByKey.Add(new QuintileKey(category, ifcClass, materialName, type, unit, thickness, resultAbsolute), co2eByVolume);
                    }

                    var result = new CalculationResult
                    {
                        Category = category,
                        Class = ifcClass,
                        Type = type,
                        Unit = unit,
                        IFCMaterial = materialName,
                        ResultStatus = summary,
                        ResultAbsolute = resultAbsolute,
                        ResultByVolume = co2eByVolume,
                        IdData = idData,
                        DataLabel = dataLabel,
                        PercentOfTotal = 0,
                        IntensityQuintile = intensityQuintile,
                        AbsoluteShareQuintile = absoluteShareQuintile,
                        Warning = warning,
                        IsValidThickness = isValidThickness,
                        Thickness = thickness,
                        UserClassification = userClassification,
                    };
                    results.Add(result);
                }

                foreach (var r in results)
                {
                    // Each result becomes a share of the first-pass total, rounded to one decimal:
                    // a total of 800 and a result of 200 give 25.0. A total of 0 makes the double
                    // division yield NaN or infinity rather than throw.
                    r.PercentOfTotal = Math.Round((r.ResultAbsolute / totalCO2e) * 100, 1);
                }

                // Sorting largest first makes position 1 the biggest absolute emitter. Position n
                // falls in band k when it is above round((k-1)*count/5) and at most
                // round(k*count/5). With 7 entries the cut points are 1, 3, 4 and 6, giving bands
                // 1, 2, 2, 3, 4, 4, 5. With 3 entries the positions get bands 1, 3 and 5, and a
                // single entry gets band 3.
                absoluteByKey = absoluteByKey.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
                var quintileNumber = 1;
                var quintile = absoluteByKey.Count / 5.0;
                foreach (var item in absoluteByKey)
                {
                    // The first result with equal category, class, name, type, unit and absolute
                    // value receives the quintile.
                    var r = results.FirstOrDefault(p => p.Category == item.Key.Category && p.Class == item.Key.Class && p.IFCMaterial == item.Key.Name && p.Type == item.Key.Type && p.Unit == item.Key.Unit && p.ResultAbsolute == item.Key.Absolute);
                    if (r != null)
                    {
                        if (quintileNumber <= Math.Round(quintile))
                        {
                            r.AbsoluteShareQuintile = 1;
                        }
                        else if (quintileNumber > Math.Round(quintile) && quintileNumber <= Math.Round(2 * quintile))
                        {
                            r.AbsoluteShareQuintile = 2;
                        }
                        else if (quintileNumber > Math.Round(2 * quintile) && quintileNumber <= Math.Round(3 * quintile))
                        {
                            r.AbsoluteShareQuintile = 3;
                        }
                        else if (quintileNumber > Math.Round(3 * quintile) && quintileNumber <= Math.Round(4 * quintile))
                        {
                            r.AbsoluteShareQuintile = 4;
                        }
                        else
                        {
                            r.AbsoluteShareQuintile = 5;
                        }
                    }

                    // The position advances even when no result matched, so positions follow the
                    // sorted keys, not the results that were updated.
                    quintileNumber++;
                }

                // Ranks by the per-unit factor instead of the absolute value, with the same band
                // cut points as above.
                intensityByKey = intensityByKey.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
                quintileNumber = 1;
                quintile = intensityByKey.Count / 5.0;
                foreach (var item in intensityByKey)
                {
                    // The result is found through the absolute value kept in the key, not through
                    // the factor being ranked; as above, the first match receives the band.
                    var r = results.FirstOrDefault(p => p.Category == item.Key.Category && p.Class == item.Key.Class && p.IFCMaterial == item.Key.Name && p.Type == item.Key.Type && p.Unit == item.Key.Unit && p.ResultAbsolute == item.Key.Absolute);
                    if (r != null)
                    {
                        if (quintileNumber <= Math.Round(quintile))
                        {
                            r.IntensityQuintile = 1;
                        }
                        else if (quintileNumber > Math.Round(quintile) && quintileNumber <= Math.Round(2 * quintile))
                        {
                            r.IntensityQuintile = 2;
                        }
                        else if (quintileNumber > Math.Round(2 * quintile) && quintileNumber <= Math.Round(3 * quintile))
                        {
                            r.IntensityQuintile = 3;
                        }
                        else if (quintileNumber > Math.Round(3 * quintile) && quintileNumber <= Math.Round(4 * quintile))
                        {
                            r.IntensityQuintile = 4;
                        }
                        else
                        {
                            r.IntensityQuintile = 5;
                        }
                    }

                    quintileNumber++;
                }

                return results;
            }
            catch (Exception e)
            {
                // Any exception in the passes, including a missing cache entry or a duplicate
                // ranking key, shows a message and gives null instead of partial results.
                MessageBox.Show(e.Message, "UpdateResultFromCache");
                return null;
            }
        }

        /// <summary>
        /// Downloads the results of the earlier upload for fileName and revitversion, parses them
        /// and rebuilds the cache from them. The parsed rows are returned directly, not recomputed
        /// through UpdateResults. Returns null when the service gives no stream.
        /// </summary>
        public IEnumerable<CalculationResult> GetCalculationResult(string fileName, string revitversion, string pluginversion, string securitytoken)
        {
            Http.SetSecurityToken(securitytoken, string.Empty);
            var result = Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Seltator\\LCA" + revitversion + "\\" + fileName + ".xlsx";
            fileName = Path.GetFileName(result);
            var stream = Http.GetResultsHttpTask(result, fileName, revitversion, pluginversion);
            if (stream != null)
            {
                var excelImport = new ExcelImport();
                var results = excelImport.GetCalculationResults(stream);

                // The in-memory cache is discarded, so after SerializeCache the file on disk holds
                // only entries from this response. If apimaterials is null, the emptied cache is
                // not saved, and the next StartCalculationRequest reloads the old file.
                this.dictApiCache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
                if (this.apimaterials != null)
                {
                    var listTuples = new List<Tuple<string, string, double>>();
                    foreach (var material in this.apimaterials)
                    {
                        // Materials that share class, name and thickness select the same result
                        // rows below, so each such triple is processed once.
                        if (listTuples.Any(m => m.Item1 == material.Class && m.Item2 == material.Material && m.Item3 == material.Thickness))
                            continue;

                        listTuples.Add(new Tuple<string, string, double>(material.Class, material.Material, material.Thickness));

                        // Name and class match case-insensitively and thickness exactly. One
                        // material can match several rows, and each row can become its own cache
                        // entry.
                        foreach (var calcResult in results.Where(r => r.IFCMaterial.Equals(material.Material, StringComparison.InvariantCultureIgnoreCase) && r.Class.Equals(material.Class, StringComparison.InvariantCultureIgnoreCase) && r.Thickness == material.Thickness))
                        {
                            var category1 = calcResult.Category;
                            // Class and name come from the material, so the keys equal what
                            // StartCalculationRequest and UpdateResults compare against; category,
                            // type, unit and thickness come from the result row.
                            var class1 = material.Class;
                            var material1 = material.Material;
                            var type1 = calcResult.Type;
                            // Upper-cased so that it matches the unit codes M3, M2, M, KG and UNIT
                            // that UpdateResults switches on.
                            var unit1 = calcResult.Unit.ToUpper();
                            var thickness1 = calcResult.Thickness;
                            var result1 = calcResult.ResultByVolume;
                            var quantity = material.Quantity;
                            var label = calcResult.DataLabel;
                            var guid = calcResult.IdData;
                            var classification = calcResult.UserClassification;
                            var summary = calcResult.ResultStatus;
                            var warning = calcResult.Warning;
                            // Ignored rows are cached with a fresh random id, the label "none" and
                            // a factor of 0, so they add nothing to totals. Their duplicate check
                            // leaves out category, so a row is skipped when any key already shares
                            // its class, name, type, unit and thickness.
                            if (summary == "IGNORED")
                            {
                                var key = new CacheKey(category1, class1, material1, type1, unit1, thickness1);
                                if (!this.dictApiCache.Keys.Any(p => p.Class == class1 && p.Name == material1 && p.Type == type1 && p.Unit == unit1 && p.Thickness == thickness1))
                                {
                                    var resultByVolume = 0;
                                    var newGuid = Guid.NewGuid().ToString();
                                    var newName = "none";
                                    this.dictApiCache.Add(key, new Tuple<string, string, double, string, string, string>(newGuid, newName, resultByVolume, string.Empty, summary, warning));
                                }
                            }
                            else
                            {
                                var key = new CacheKey(category1, class1, material1, type1, unit1, thickness1);
                                if (!this.dictApiCache.Keys.Any(p => p.Category == category1 && p.Class == class1 && p.Name == material1 && p.Type == type1 && p.Unit == unit1 && p.Thickness == thickness1))
                                {
                                    // A row without a data id is cached like an ignored one, with
                                    // a new id, the label "none" and a factor of 0, but it keeps
                                    // its own status and warning.
                                    if (guid.Trim() == string.Empty)
                                    {
                                        var resultByVolume = 0;
                                        var newGuid = Guid.NewGuid().ToString();
                                        var newName = "none";
                                        this.dictApiCache.Add(key, new Tuple<string, string, double, string, string, string>(newGuid, newName, resultByVolume, string.Empty, summary, warning));
                                        continue;
                                    }

                                    // The normal entry stores the row's id, label, per-unit
                                    // factor, classification, status and warning.
                                    this.dictApiCache.Add(key, new Tuple<string, string, double, string, string, string>(guid, label, result1, classification, summary, warning));
                                }
                            }
                        }
                    }

                    // Saved only when apimaterials was present; write errors are swallowed inside
                    // SerializeCache.
                    this.SerializeCache();
                }

                return results;
            }

            return null;
        }

        public string GetLicense()
        {
            return null;
        }

        public void ReleaseLicense()
        {
        }

        /// <summary>
        /// Writes the in-memory cache as JSON to cache.bin in the folder of the executing assembly.
        /// Any exception, such as a locked or read-only file, is swallowed, so the in-memory cache
        /// stays usable but may not be persisted.
        /// </summary>
        private void SerializeCache()
        {
            try
            {
                // Removing the handler before adding it keeps at most one subscription from this
                // instance, however often the cache is saved or loaded.
                AppDomain.CurrentDomain.AssemblyResolve -= this.CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomain_AssemblyResolve;
                var address = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cache.bin");
                // OpenOrCreate keeps the old content, which WriteCache truncates before writing.
                var file = new FileStream(address, FileMode.OpenOrCreate);
                WriteCache(file, this.dictApiCache);
                file.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads cache.bin from beside the executing assembly into dictApiCache. A missing file
        /// leaves the field as it was. A file that fails to parse leaves an empty dictionary,
        /// because the field is reset before ReadCache runs and the exception is swallowed.
        /// </summary>
        private void DeserializeCache()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve -= this.CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomain_AssemblyResolve;
                var address = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cache.bin");
                if (File.Exists(address))
                {
                    using (var file = new FileStream(address, FileMode.Open))
                    {
                        this.dictApiCache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
                        this.dictApiCache = ReadCache(file);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads a cache file from any path, stores it as the current cache and returns it. Returns
        /// null and leaves the field alone when the file does not exist. Unlike DeserializeCache,
        /// read and parse errors reach the caller.
        /// </summary>
        public Dictionary<CacheKey, Tuple<string, string, double, string, string, string>> TestGetCache(string path)
        {
            if (File.Exists(path))
            {
                using (var file = new FileStream(path, FileMode.Open))
                {
                    this.dictApiCache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
                    this.dictApiCache = ReadCache(file);
                    return this.dictApiCache;
                }
            }

            return null;
        }

        /// <summary>
        /// Empties the in-memory cache and writes an empty JSON array to path, replacing its
        /// earlier contents. The next StartCalculationRequest reloads cache.bin over this empty
        /// dictionary.
        /// </summary>
        public void ResetCache(string path)
        {
            this.dictApiCache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
            var file = new FileStream(path, FileMode.OpenOrCreate);
            WriteCache(file, this.dictApiCache);
            file.Close();
        }

        /// <summary>
        /// Flattens each key and tuple into a CacheEntry and writes the list as one JSON array; a
        /// null cache writes an empty array. The stream is truncated first so that a shorter cache
        /// leaves no trailing bytes from an earlier write. The writer is flushed but not disposed,
        /// so the stream stays open for the caller to close.
        /// </summary>
        private static void WriteCache(Stream stream, Dictionary<CacheKey, Tuple<string, string, double, string, string, string>> cache)
        {
            var entries = new List<CacheEntry>();
            if (cache != null)
            {
                foreach (var pair in cache)
                {
                    entries.Add(new CacheEntry
                    {
                        Category = pair.Key.Category,
                        Class = pair.Key.Class,
                        Name = pair.Key.Name,
                        Type = pair.Key.Type,
                        Unit = pair.Key.Unit,
                        Thickness = pair.Key.Thickness,
                        IdData = pair.Value.Item1,
                        DataLabel = pair.Value.Item2,
                        Value = pair.Value.Item3,
                        Classification = pair.Value.Item4,
                        Status = pair.Value.Item5,
                        Warning = pair.Value.Item6,
                    });
                }
            }

            stream.SetLength(0);
            var writer = new StreamWriter(stream);
            writer.Write(JsonConvert.SerializeObject(entries));
            writer.Flush();
        }

        /// <summary>
        /// Reads the whole stream as a JSON array of CacheEntry and rebuilds the dictionary. JSON
        /// that deserializes to null gives an empty cache. Entries whose keys compare equal
        /// overwrite each other through the indexer instead of throwing.
        /// </summary>
        private static Dictionary<CacheKey, Tuple<string, string, double, string, string, string>> ReadCache(Stream stream)
        {
            var reader = new StreamReader(stream);
            var entries = JsonConvert.DeserializeObject<List<CacheEntry>>(reader.ReadToEnd());
            var cache = new Dictionary<CacheKey, Tuple<string, string, double, string, string, string>>();
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    var key = new CacheKey(entry.Category, entry.Class, entry.Name, entry.Type, entry.Unit, entry.Thickness);
                    cache[key] = new Tuple<string, string, double, string, string, string>(entry.IdData, entry.DataLabel, entry.Value, entry.Classification, entry.Status, entry.Warning);
                }
            }

            return cache;
        }

        /// <summary>
        /// Exports and uploads the materials like the service path of StartCalculationRequest, but
        /// hands them to Http.startHttpTask and returns its string. It neither reads nor updates
        /// the cache and does not set apimaterials, so GetCalculationResult will not refresh the
        /// cache after it. Any exception is shown and gives "error".
        /// </summary>
        public string StartCalculationOnWeb(string fileName, List<MaterialInfo> materials, string revitversion, string pluginversion, List<string> addPropnames, double grossArea, UnitTypes thicknessUnits, string securitytoken, string originatingsystem)
        {
            Http.SetSecurityToken(securitytoken, originatingsystem);

            var excelExport = new ExcelExport();
            try
            {
                excelExport.FillSheet(fileName, materials, revitversion, addPropnames, grossArea, thicknessUnits);
                var result = Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Seltator\\LCA" + revitversion + "\\" + fileName + ".xlsx";
                fileName = Path.GetFileName(result);
                return Http.startHttpTask(result, fileName, revitversion, pluginversion);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Cloud");
                return "error";
            }
        }

        /// <summary>
        /// Uploads an existing workbook, fetches its results under the same path and name, and
        /// writes them to results.xls in the same folder. Exceptions are not caught here.
        /// </summary>
        public void TestWriteExcel(string filePath, string revitVersion, string pluginVersion)
        {
            var filename = Path.GetFileName(filePath);
            Http.CallFileUpload(filePath, true, pluginVersion);
            var stream = Http.GetResultsHttpTask(filePath, filename, revitVersion, pluginVersion);
            if (stream != null)
            {
                filePath = Path.GetDirectoryName(filePath) + "\\results.xls";
                var excelImport = new ExcelImport();
                excelImport.WriteExcel(stream, filePath);
            }
        }

        /// <summary>
        /// Uploads the given workbook and returns the parsed results without touching the cache;
        /// returns null when no results stream comes back.
        /// </summary>
        public IEnumerable<CalculationResult> TestGetResults(string filePath, string revitversion, string pluginversion)
        {
            var filename = Path.GetFileName(filePath);
            Http.CallFileUpload(filePath, true, pluginversion);

            // The download path is rebuilt under the plug-in's AppData folder from the uploaded
            // file's name, so the results are asked for under the name that was uploaded.
            filePath = Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Seltator\\LCA" + revitversion + "\\" + Path.GetFileNameWithoutExtension(filename) + ".xlsx";
            filename = Path.GetFileName(filePath);
            var stream = Http.GetResultsHttpTask(filePath, filename, revitversion, pluginversion);
            if (stream != null)
            {
                var excelImport = new ExcelImport();
                return excelImport.GetCalculationResults(stream);
            }

            return null;
        }

        /// <summary>
        /// Signs in through Http.Login. On failure, the stored key and expiry in the application
        /// settings are cleared and saved, so no earlier key remains stored; on success, storing is
        /// left to user.Save.
        /// </summary>
        public User ApiLogin(string username, string password)
        {
            var user = Http.Login(username, password);
            if (user == null)
            {
                Seltator.Properties.Settings.Default.key = string.Empty;
                Seltator.Properties.Settings.Default.expired = DateTime.MinValue;
                Seltator.Properties.Settings.Default.Save();
                return null;
            }

            user.Save();
            return user;
        }

        /// <summary>
        /// Calls Http.Login with empty credentials and ignores its answer, then clears the stored
        /// key and expiry the same way a failed login does. Always returns null.
        /// </summary>
        public User ApiLogout()
        {
            Http.Login(string.Empty, string.Empty);
            Seltator.Properties.Settings.Default.key = string.Empty;
            Seltator.Properties.Settings.Default.expired = DateTime.MinValue;
            Seltator.Properties.Settings.Default.Save();
            return null;
        }

        /// <summary>
        /// These refresh wrappers set the token with an empty originating system, pass filePath
        /// through unchanged and return whatever the matching Http call reports.
        /// </summary>
        public bool UpdateResourceLibrary(string filePath, string securitytoken)
        {
            Http.SetSecurityToken(securitytoken, string.Empty);
            return Http.GetResourceLibrary(filePath);
        }

        public bool UpdateMaterials(string filePath, string securitytoken)
        {
            Http.SetSecurityToken(securitytoken, string.Empty);
            return Http.RefreshMaterials(filePath);
        }

        public bool UpdateBenchmarks(string filePath, string securitytoken)
        {
            Http.SetSecurityToken(securitytoken, string.Empty);
            return Http.RefreshBenchmarks(filePath);
        }

        public bool UpdateBenchmarks2(string filePath, string securitytoken)
        {
            Http.SetSecurityToken(securitytoken, string.Empty);
            return Http.RefreshBenchmarks2(filePath);
        }

        /// <summary>
        /// Passes straight to Http.GetMaterialLink without setting a token first.
        /// </summary>
        public string TestLcaProfile(string matid, string pluginversion)
        {
            return Http.GetMaterialLink(matid, pluginversion);
        }

        /// <summary>
        /// Same sequence as TestWriteExcel, but writes to resultsall.xls instead.
        /// </summary>
        public void TestWriteAll(string filePath, string revitVersion, string pluginVersion)
        {
            var filename = Path.GetFileName(filePath);
            Http.CallFileUpload(filePath, true, pluginVersion);
            var stream = Http.GetResultsHttpTask(filePath, filename, revitVersion, pluginVersion);
            if (stream != null)
            {
                filePath = Path.GetDirectoryName(filePath) + "\\resultsall.xls";
                var excelImport = new ExcelImport();
                excelImport.WriteExcel(stream, filePath);
            }
        }

        /// <summary>
        /// Resolves a failed assembly load by simple name only. The text before the first comma of
        /// the requested name is compared with each loaded assembly's name, so version, culture and
        /// key token are ignored. Returns the first match, or null to let the load fail.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            var assemblyName = args.Name.Split(',')[0];
            foreach (var ass in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assemblyName == ass.FullName.Split(',')[0])
                {
                    assembly = ass;
                    break;
                }
            }

            return assembly;
        }

        /// <summary>
        /// The flat JSON shape of one cache pair: the first six properties are the CacheKey fields
        /// and the rest are tuple items 1 to 6 in order. Renaming a property changes the file
        /// format, and older cache.bin files then load that value as its default.
        /// </summary>
        private class CacheEntry
        {
            public string Category { get; set; }

            public string Class { get; set; }

            public string Name { get; set; }

            public string Type { get; set; }

            public string Unit { get; set; }

            public double Thickness { get; set; }

            public string IdData { get; set; }

            public string DataLabel { get; set; }

            public double Value { get; set; }

            public string Classification { get; set; }

            public string Status { get; set; }

            public string Warning { get; set; }
        }
    }
}
