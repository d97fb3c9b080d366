/*
 * Defines the XML layout of the export configuration and reads and writes it with XmlSerializer.
 * ExportData is the root: it holds C# code text for recognising part types and quantity types,
 * custom property definitions, and the list of Columns. Each Column holds ObjectTypes, and each
 * ObjectType holds the Properties whose resolved values are joined into one cell. SerializeData
 * writes an indented file with explanatory comments from an ExportData. DeserializeData turns such
 * a file back into the object tree that Work walks for each model object.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Tekla_MIVITIX_export
{
    /// <summary>
    /// Root element of the config file. The arrays use XmlElement with no wrapper, so each
    /// CustomProperty and each Column appears as a repeated direct child of the root.
    /// </summary>
    public class ExportData
    {
        private Column[] _columns;
        private string _getPartType;
        private string _version;
        private string _getQuantityType;
        private Custom[] _customProperties;

        /// <summary>
        /// Stored as an attribute of the root element rather than as a child element.
        /// </summary>
        [XmlAttribute("Version")]
        public string Version { get { return _version; } set { _version = value; } }
        
        /// <summary>
        /// Holds C# source text as plain element content; the comments written by SerializeData
        /// describe it as returning a string for a ModelObject.
        /// </summary>
        [XmlElement(ElementName = "GetPartType")]
        public string GetPartType { get { return _getPartType; } set { _getPartType = value; } }
        
        [XmlElement(ElementName = "GetQuantityType")]
        public string GetQuantityType { get { return _getQuantityType; } set { _getQuantityType = value; } }


        /// <summary>
        /// Each entry describes one custom property that property names can reference as
        /// [CUSTOM:&lt;name&gt;]. Work resolves such a key by invoking a static method named
        /// "CustomProperty" followed by the name.
        /// </summary>
        [XmlElement(ElementName = "CustomProperty")]
        public Custom[] CustomProperties { get { return _customProperties; } set { _customProperties = value; } }

        /// <summary>
        /// The order here is the cell order of every data row and the order of the header line
        /// built by Work.GetHeaders.
        /// </summary>
        [XmlElement(ElementName = "Column")]
        public Column[] Columns { get { return _columns; } set { _columns = value; } }
    }

    /// <summary>
    /// One CustomProperty element: name and type are attributes, and the C# code is the Code child
    /// element.
    /// </summary>
    public class Custom
    {
        string _propertyName;
        string _type;
        string _code;

        [XmlAttribute(AttributeName = "propertyName")]
        public string PropertyName { get { return _propertyName; } set { _propertyName = value; } }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get { return _type; } set { _type = value; } }

        [XmlElement(ElementName = "Code")]
        public string Code { get { return _code; } set { _code = value; } }
    }

    /// <summary>
    /// When Work merges rows, Summing columns are added together, while all other columns must be
    /// equal for two rows to count as the same item.
    /// </summary>
    public class Column
    {
        string _header;
        bool _summing;
        ObjectType[] _objectTypes;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build instances while reading.
        /// </summary>
        public Column()
        {

        }

        public Column(string header, bool summing, ObjectType[] objectTypes)
        {
            _header = header;
            _objectTypes = objectTypes;
            _summing = summing;
        }

        [XmlAttribute(AttributeName = "header")]
        public string Header { get { return _header; } set { _header = value; } }

        [XmlAttribute(AttributeName = "summing")]
        public bool Summing { get { return _summing; } set { _summing = value; } }

        /// <summary>
        /// Work uses only the first ObjectType whose types text matches, so list order decides
        /// which entry fills the cell.
        /// </summary>
        [XmlElement(ElementName = "ObjectType")]
        public ObjectType[] ObjectTypes { get { return _objectTypes; } set { _objectTypes = value; } }
    }

    /// <summary>
    /// Types is matched by substring in Work.CreateDataRow. An empty value, a value containing
    /// "uda", or one containing the quantity type (for example "part_kg" inside
    /// "part_slab,part_kg") selects this entry.
    /// </summary>
    public class ObjectType
    {
        string _types;
        Property[] _properties;

        public ObjectType()
        {

        }

        public ObjectType(string types, Property[] properties)
        {
            _types = types;
            _properties = properties;
        }

        [XmlAttribute(AttributeName = "types")]
        public string Types { get { return _types; } set { _types = value; } }

        [XmlElement(ElementName = "Property")]
        public Property[] Properties { get { return _properties; } set { _properties = value; } }
    }

    /// <summary>
    /// Name is a template whose bracketed keys are replaced with values. Type "int" or "double"
    /// selects a numeric read, and any other value reads a string.
    /// </summary>
    public class Property
    {
        string _name;
        string _type;
        string _unit;
        int _precision;

        public Property()
        {

        }

        public Property(string name, string type, string unit, int precision)
        {
            _name = name;
            _type = type;
            _unit = unit;
            _precision = precision;
        }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get { return _name; } set { _name = value; } }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get { return _type; } set { _type = value; } }

        /// <summary>
        /// Work upper-cases this and parses it into the Unit enum; a missing unit gives Unit.NONE.
        /// </summary>
        [XmlAttribute(AttributeName = "unit")]
        public string Unit { get { return _unit; } set { _unit = value; } }

        /// <summary>
        /// Number of decimals applied to double values, but only in columns that do not sum;
        /// summing columns are rounded to 3 decimals later in RoundValues.
        /// </summary>
        [XmlAttribute(AttributeName = "precision")]
        public int Precision { get { return _precision; } set { _precision = value; } }
    }

    public static class Cereal
    {
        /// <summary>
        /// Uses an XmlWriter so the explanatory comments can be written ahead of the root element.
        /// The serializer then writes into the same writer, and Close flushes the file.
        /// </summary>
        public static void SerializeData(ExportData exportDataFormat, string configFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ExportData));
            XmlWriter writer = XmlWriter.Create(configFile, new XmlWriterSettings { Indent = true });
            writer.WriteStartDocument();
            writer.WriteComment("Columns of the excel file");
            writer.WriteComment("UNIT_PCS column (number of similar parts) is added always as the last column");
            writer.WriteComment("All consequent Property names of the matching ObjectType are concatenated to the column cell");
            writer.WriteComment("Part quantity types: part_slab, part_wall, part_m3, part_kg as defined in GetQuantityType element");
            writer.WriteComment("Reinforcement quantity type: reinforcement");
            writer.WriteComment("Bolt group quantity type: bolt");
            writer.WriteComment("Property names are written as is except keys are replaced with their return values");
            writer.WriteComment("Property name keys: [RPT:<report property>], [UDA:<user defined attribute>],");
            writer.WriteComment("\t\t\t\t\t[HARDCODED:OBJECT_TYPE], [HARDCODED:FATHER_TYPE] (from the application, defined by GetPartType code)");
            writer.WriteComment("\t\t\t\t\t[CUSTOM:<custom property name> (defined in this file with C# code)");
            writer.WriteComment("");
            writer.WriteComment("GetPartType for part type recognition, written in C#");
            writer.WriteComment("\tReturn value of type string");
            writer.WriteComment("\tInput parameter: ModelObject mObject");
            writer.WriteComment("");
            writer.WriteComment("GetQuantityType, written in C#");
            writer.WriteComment("\tReturn value of type string");
            writer.WriteComment("\tInput parameters: ModelObject mObject, string partType");
            // Serializing into a writer whose document is already started places the ExportData
            // root after the comments.
            serializer.Serialize(writer, exportDataFormat);
            writer.Close();
        }

        /// <summary>
        /// Throws if the file is missing or its XML does not fit ExportData; the using block closes
        /// the file in either case.
        /// </summary>
        public static ExportData DeserializeData(string configFile)
        {
            using (StreamReader reader = new StreamReader(configFile))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ExportData));
                ExportData exportDataFormat = serializer.Deserialize(reader) as ExportData;
                return exportDataFormat;
            }
        }
    }
}
