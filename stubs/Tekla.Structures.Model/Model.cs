// Stands in for the Tekla Open API of the Tekla Structures CAD system, which can't run here: only
// the members the export program calls. The program's variables (XSBIN, and the version in
// TEKLA_VERSION) come from the environment. "The open model" is the folder that TEKLA_MODEL
// names; its objects are read from the plain file model.txt there, whose head tells its form.
namespace Tekla.Structures
{
    using System;

    public static class TeklaStructuresVariables
    {
        public static string Get(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }
    }

    public static class TeklaStructuresInfo
    {
        public static string GetCurrentProgramVersion()
        {
            return Environment.GetEnvironmentVariable("TEKLA_VERSION");
        }
    }

    /// <summary>
    /// Only the integer ID is kept; Tekla's Identifier also carries a GUID.
    /// </summary>
    public class Identifier
    {
        public int ID { get; set; }
    }
}

namespace Tekla.Structures.Model
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Tekla.Structures;

    /// <summary>
    /// Only ModelPath is given here; Tekla's ModelInfo also has members such as ModelName.
    /// </summary>
    public class ModelInfo
    {
        public string ModelPath { get; set; }
    }

    public class Model
    {
        private readonly string path = Environment.GetEnvironmentVariable("TEKLA_MODEL");

        private readonly List<ModelObject> objects = new List<ModelObject>();

        /// <summary>
        /// Reads model.txt: a line per object, "kind;id;owner;property;...", lines with # left out.
        /// </summary>
        public Model()
        {
            foreach (var line in File.ReadAllLines(Path.Combine(this.path, "model.txt")).Where(l => l.Trim() != string.Empty && !l.StartsWith("#")))
            {
                var fields = line.Split(';');
                var kind = (ModelObject.ModelObjectEnum)Enum.Parse(typeof(ModelObject.ModelObjectEnum), fields[0]);
                var modelObject = kind == ModelObject.ModelObjectEnum.BEAM ? new Beam()
                    : kind == ModelObject.ModelObjectEnum.CONTOURPLATE ? new ContourPlate()
                    : kind == ModelObject.ModelObjectEnum.ASSEMBLY ? new Assembly()
                    : kind == ModelObject.ModelObjectEnum.BOLT_ARRAY ? new BoltGroup()
                    : kind.ToString().Contains("REBAR") ? new Reinforcement()
                    : (ModelObject)new Part();
                modelObject.Kind = kind;
                modelObject.Identifier.ID = int.Parse(fields[1]);
                modelObject.Owner = this.objects.FirstOrDefault(o => o.Identifier.ID == int.Parse(fields[2]));
                modelObject.Owner?.Owned.Add(modelObject);
                foreach (var property in fields.Skip(3).Select(f => f.Split(new[] { '=' }, 2)))
                {
                    var uda = property[0].Split(':');
                    if (uda[0] != "UDA")
                    {
                        modelObject.Report[property[0]] = property[1];
                    }
                    else
                    {
                        modelObject.Udas[uda[2]] = uda[1] == "int" ? int.Parse(property[1]) : uda[1] == "double" ? double.Parse(property[1], CultureInfo.InvariantCulture) : (object)property[1];
                    }
                }

                this.objects.Add(modelObject);
            }
        }

        public ModelInfo GetInfo()
        {
            return new ModelInfo { ModelPath = this.path };
        }

        public ModelObjectSelector GetModelObjectSelector()
        {
            return new ModelObjectSelector(this.objects);
        }
    }

    public class ModelObjectSelector
    {
        private readonly List<ModelObject> objects;

        internal ModelObjectSelector(List<ModelObject> objects)
        {
            this.objects = objects;
        }

        /// <summary>
        /// The objects of that kind; for ASSEMBLY only the assemblies that no other one holds.
        /// </summary>
        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type)
        {
            return new ModelObjectEnumerator(this.objects.Where(o => o.Kind == type && !(o is Assembly && o.Owner != null)));
        }
    }

    public class ModelObjectEnumerator
    {
        private readonly IEnumerator<ModelObject> items;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> items)
        {
            this.items = items.ToList().GetEnumerator();
        }

        /// <summary>
        /// Setting this to false changes nothing in this stub, which always hands out the same full
        /// objects. In Tekla, false makes the enumerator skip reading each object's data from the
        /// model.
        /// </summary>
        public bool SelectInstances { get; set; } = true;

        public ModelObject Current => this.items.Current;

        public bool MoveNext()
        {
            return this.items.MoveNext();
        }
    }

    public class ModelObject
    {
        public enum ModelObjectEnum
        {
            UNKNOWN,
            BEAM,
            POLYBEAM,
            CONTOURPLATE,
            LOFTED_PLATE,
            BENT_PLATE,
            BREP,
            CUSTOM_PART,
            POUR_OBJECT,
            SURFACE_OBJECT,
            SINGLEREBAR,
            REBARGROUP,
            REBARMESH,
            REBARSTRAND,
            BOLT_ARRAY,
            ASSEMBLY,
        }

        public Identifier Identifier { get; } = new Identifier();

        internal ModelObjectEnum Kind { get; set; }

        internal ModelObject Owner { get; set; }

        internal List<ModelObject> Owned { get; } = new List<ModelObject>();

        internal Dictionary<string, object> Report { get; } = new Dictionary<string, object>();

        internal Dictionary<string, object> Udas { get; } = new Dictionary<string, object>();

        public bool GetReportProperty(string name, ref string value) => Read(this.Report, name, ref value);

        public bool GetReportProperty(string name, ref double value) => Read(this.Report, name, ref value);

        public bool GetReportProperty(string name, ref int value) => Read(this.Report, name, ref value);

        public bool GetUserProperty(string name, ref string value) => Read(this.Udas, name, ref value);

        public bool GetUserProperty(string name, ref double value) => Read(this.Udas, name, ref value);

        public bool GetUserProperty(string name, ref int value) => Read(this.Udas, name, ref value);

        public bool GetStringUserProperties(ref Hashtable values) => this.Fill<string>(values);

        public bool GetIntegerUserProperties(ref Hashtable values) => this.Fill<int>(values);

        public bool GetDoubleUserProperties(ref Hashtable values) => this.Fill<double>(values);

        private static bool Read<T>(Dictionary<string, object> values, string name, ref T value)
        {
            if (!values.TryGetValue(name, out var found))
            {
                return false;
            }

            try
            {
                value = (T)Convert.ChangeType(found, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private bool Fill<T>(Hashtable values)
        {
            foreach (var uda in this.Udas.Where(u => u.Value is T))
            {
                values[uda.Key] = uda.Value;
            }

            return true;
        }
    }

    public class Part : ModelObject
    {
        public ModelObjectEnumerator GetReinforcements() => new ModelObjectEnumerator(this.Owned.OfType<Reinforcement>());

        public ModelObjectEnumerator GetBolts() => new ModelObjectEnumerator(this.Owned.OfType<BoltGroup>());
    }

    public class Beam : Part
    {
    }

    public class ContourPlate : Part
    {
    }

    public class Assembly : ModelObject
    {
        /// <summary>
        /// The first part that the assembly holds; the others are its secondaries.
        /// </summary>
        public ModelObject GetMainPart() => this.Owned.OfType<Part>().FirstOrDefault();

        public ArrayList GetSecondaries() => new ArrayList(this.Owned.OfType<Part>().Skip(1).ToList());

        public ArrayList GetSubAssemblies() => new ArrayList(this.Owned.OfType<Assembly>().ToList());
    }

    public class Reinforcement : ModelObject
    {
        public ModelObject Father => this.Owner;
    }

    public class BoltGroup : ModelObject
    {
        public Part PartToBoltTo => this.Owner as Part;
    }
}
