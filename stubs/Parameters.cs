// Stand-in for the host's parameters manager: models of configurations, groups, parameters and typed
// attributes, loaded from the model data files, with element paths MDL#..|CFG#..|GRP#..|PRM#..|ATB#..
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager
{
    public static class ParameterConfigurationConstants
    {
        public const string CONFIG_RAM_VALUE = "RAM";
    }
}

namespace ParametersManager.Architecture
{
    public interface IParametersManagerPort
    {
        object GetElement(string path);
        IAttribute GetAttribute(string path);
        IModel GetModel(string modelId);
    }

    public class ParametersManagerBrick : IParametersManagerPort
    {
        private readonly Dictionary<string, ModelData> models = new Dictionary<string, ModelData>();

        public IParametersManagerPort parameterManagerPort { get { return this; } }

        public IEnumerable<ModelData> Models { get { return models.Values; } }

        public void AddModel(ModelData model)
        {
            models[model.Id] = model;
        }

        public IModel GetModel(string modelId)
        {
            ModelData model;
            return models.TryGetValue(modelId, out model) ? model : null;
        }

        /// <summary>Resolves MDL#m|CFG#c..|PRM#p|ATB#a (or GRP#g..); null when a step is missing.</summary>
        public object GetElement(string path)
        {
            object element = null;
            foreach (string step in path.Split('|'))
            {
                string kind = step.Substring(0, 4), id = step.Substring(4);
                if (kind == "MDL#")
                {
                    element = GetModel(id);
                }
                else if (element is ModelData)
                {
                    element = kind == "CFG#" ? (object)((ModelData)element).GetConfiguration(id) : ((ModelData)element).GetGroup(id);
                }
                else if (element is Configuration)
                {
                    Configuration configuration = (Configuration)element;
                    element = kind == "CFG#" ? configuration.GetSubConfiguration(id)
                        : kind == "PRM#" ? (object)configuration.GetParameter(id) : configuration.GetAttribute(id);
                }
                else if (element is Group)
                {
                    element = ((Group)element).GetSubGroup(id);
                }
                else if (element is IParameter)
                {
                    element = ((IParameter)element).GetAttribute(id);
                }
                else
                {
                    return null;
                }
            }
            return element;
        }

        public IAttribute GetAttribute(string path)
        {
            return GetElement(path) as IAttribute;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    public interface IAttribute
    {
        Type DataType { get; }
        void ChangeFrom(object sender, object value);
        void ChangeFromString(object sender, string value);
        string AsString();
        bool AsBoolean();
        object AsObject();
        byte[] AsBytes();
        string AsDisplayedValue();
    }

    /// <summary>
    /// One typed value with its default and, for enumerated values, the labels of the raw values.
    /// Writes of any type are converted to the attribute's type; integers wrap as the drive's do.
    /// </summary>
    public class AttributeBase : IAttribute
    {
        protected object value;
        private readonly object defaultValue;

        protected AttributeBase(Type dataType, string text, IDictionary<long, string> labels)
        {
            DataType = dataType;
            Labels = labels;
            value = defaultValue = ToValue(text);
        }

        public Type DataType { get; private set; }
        public IDictionary<long, string> Labels { get; private set; }

        public void ChangeFrom(object sender, object newValue) { value = ToValue(newValue); }
        public void ChangeFromString(object sender, string newValue) { value = ToValue(newValue); }
        public void Reset() { value = ToValue(defaultValue); }
        public object AsObject() { return value; }
        public string AsDisplayedValue() { return AsString(); }

        public string AsString()
        {
            string label;
            if (Labels != null && Labels.TryGetValue(System.Convert.ToInt64(value), out label))
            {
                return label;
            }
            if (value is List<string>)
            {
                return string.Join(",", (List<string>)value);
            }
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool AsBoolean()
        {
            return value is string ? bool.Parse((string)value) : System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public byte[] AsBytes()
        {
            if (value is string)
            {
                return System.Text.Encoding.ASCII.GetBytes((string)value);
            }
            long raw = System.Convert.ToInt64(value);
            return new[] { (byte)raw, (byte)(raw >> 8), (byte)(raw >> 16), (byte)(raw >> 24) }.Take(Size()).ToArray();
        }

        private int Size()
        {
            return DataType == typeof(short) || DataType == typeof(ushort) ? 2 : DataType == typeof(bool) ? 1 : 4;
        }

        /// <summary>The value converted to this attribute's type; a label gives its raw value.</summary>
        public object ToValue(object newValue)
        {
            if (DataType == typeof(List<string>))
            {
                return newValue is string ? ((string)newValue).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    : new List<string>((IEnumerable<string>)newValue);
            }
            if (DataType == typeof(string))
            {
                return System.Convert.ToString(newValue, CultureInfo.InvariantCulture) ?? "";
            }
            if (newValue is string)
            {
                string text = ((string)newValue).Trim();
                KeyValuePair<long, string> labelled = Labels == null ? default(KeyValuePair<long, string>) : Labels.FirstOrDefault(l => l.Value == text);
                if (labelled.Value != null)
                {
                    return Cast(labelled.Key);
                }
                if (DataType == typeof(bool))
                {
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                if (DataType == typeof(double))
                {
                    return double.Parse(text, CultureInfo.InvariantCulture);
                }
                return Cast(text.StartsWith("0x") ? long.Parse(text.Substring(2), NumberStyles.HexNumber) : long.Parse(text, CultureInfo.InvariantCulture));
            }
            if (DataType == typeof(bool))
            {
                return System.Convert.ToBoolean(newValue);
            }
            if (DataType == typeof(double))
            {
                return System.Convert.ToDouble(newValue);
            }
            return Cast(System.Convert.ToInt64(newValue));
        }

        private object Cast(long raw)
        {
            unchecked
            {
                if (DataType == typeof(short)) return (short)raw;
                if (DataType == typeof(ushort)) return (ushort)raw;
                if (DataType == typeof(uint)) return (uint)raw;
                if (DataType == typeof(bool)) return raw != 0;
                if (DataType == typeof(double)) return (double)raw;
                return (int)raw;
            }
        }

        /// <summary>Builds an attribute from its type name in the model data.</summary>
        public static AttributeBase Create(string type, string text, IDictionary<long, string> labels)
        {
            switch (type)
            {
                case "String": return new StringAttribute(text);
                case "Boolean": return new BooleanAttribute(text);
                case "Int16": return new Int16Attribute(text, labels);
                case "UInt16": return new UInt16Attribute(text, labels);
                case "UInt32": return new UInt32Attribute(text);
                case "Double": return new DoubleAttribute(text);
                case "ListOfStrings": return new ListOfStringsAttribute(text);
                case "Int16Enum": return new ParametersManager.Valorizations.Attributes.Enum.Int16EnumAttribute(text, labels);
                case "Int16Mixed": return new ParametersManager.Valorizations.Attributes.Mixed.Int16MixedAttribute(text, labels);
                case "UInt16Mixed": return new ParametersManager.Valorizations.Attributes.Mixed.UInt16MixedAttribute(text, labels);
                default: throw new InvalidDataException("Unknown attribute type " + type);
            }
        }
    }

    public class StringAttribute : AttributeBase { public StringAttribute(string text) : base(typeof(string), text, null) { } }
    public class BooleanAttribute : AttributeBase { public BooleanAttribute(string text) : base(typeof(bool), text, null) { } }
    public class Int16Attribute : AttributeBase { public Int16Attribute(string text, IDictionary<long, string> labels) : base(typeof(short), text, labels) { } }
    public class UInt32Attribute : AttributeBase { public UInt32Attribute(string text) : base(typeof(uint), text, null) { } }
    public class DoubleAttribute : AttributeBase { public DoubleAttribute(string text) : base(typeof(double), text, null) { } }
    public class ListOfStringsAttribute : AttributeBase { public ListOfStringsAttribute(string text) : base(typeof(List<string>), text, null) { } }

    public class UInt16Attribute : AttributeBase
    {
        public UInt16Attribute(string text, IDictionary<long, string> labels) : base(typeof(ushort), text, labels) { }
        public ushort Value { get { return (ushort)value; } }
    }
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
    public class Int16EnumAttribute : AttributeBase { public Int16EnumAttribute(string text, IDictionary<long, string> labels) : base(typeof(short), text, labels) { } }
}

namespace ParametersManager.Valorizations.Attributes.Mixed
{
    public class Int16MixedAttribute : AttributeBase { public Int16MixedAttribute(string text, IDictionary<long, string> labels) : base(typeof(short), text, labels) { } }
    public class UInt16MixedAttribute : AttributeBase { public UInt16MixedAttribute(string text, IDictionary<long, string> labels) : base(typeof(ushort), text, labels) { } }
}

namespace ParametersManager.Valorizations.Parameters
{
    public interface IParameter
    {
        string Id { get; }
        IAttribute GetAttribute(string id);
    }

    public class Parameter : IParameter
    {
        public Parameter(string id)
        {
            Id = id;
            Attributes = new List<KeyValuePair<string, AttributeBase>>();
        }

        public string Id { get; private set; }
        public List<KeyValuePair<string, AttributeBase>> Attributes { get; private set; }

        public IAttribute GetAttribute(string id)
        {
            return Attributes.FirstOrDefault(a => a.Key == id).Value;
        }
    }
}

namespace ParametersManager.Valorizations.Groups
{
    public interface IGroup
    {
        IList<IParameter> GetParameters();
    }

    public class Group : IGroup
    {
        public readonly List<IParameter> Members = new List<IParameter>();
        public readonly Dictionary<string, Group> SubGroups = new Dictionary<string, Group>();

        /// <summary>A fresh list each call, so callers may add to it.</summary>
        public IList<IParameter> GetParameters() { return new List<IParameter>(Members); }

        public Group GetSubGroup(string id)
        {
            Group group;
            return SubGroups.TryGetValue(id, out group) ? group : null;
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    public interface IConfiguration
    {
        IParameter GetParameter(string id);
        IConfiguration GetSubConfiguration(string id);
        IList<IParameter> GetParameters();
        IAttribute GetAttribute(string id);
    }

    public class Configuration : IConfiguration
    {
        public readonly List<Parameter> Parameters = new List<Parameter>();
        public readonly List<KeyValuePair<string, Configuration>> SubConfigurations = new List<KeyValuePair<string, Configuration>>();
        public readonly Parameter Own = new Parameter("");

        public IParameter GetParameter(string id) { return Parameters.FirstOrDefault(p => p.Id == id); }
        public IConfiguration GetSubConfiguration(string id) { return SubConfigurations.FirstOrDefault(c => c.Key == id).Value; }
        public IList<IParameter> GetParameters() { return new List<IParameter>(Parameters); }
        public IAttribute GetAttribute(string id) { return Own.GetAttribute(id); }
    }
}

namespace ParametersManager.Valorizations.Model
{
    public interface IModel
    {
        IConfiguration GetConfiguration(string id);
        IGroup GetGroup(string id);
        bool FileExists(string fileId, string version);
        byte[] GetFileContent(string fileId, string version);
        bool SetFileContent(string fileId, string version, byte[] data);
    }

    /// <summary>
    /// A model read from a text file, one element a line (# starts a comment):
    ///   L set raw=label,raw=label          labels of an enumerated value
    ///   C cfg/sub ; attr:Type=value ..     a configuration and its own attributes
    ///   P cfg/sub/param ; attr:Type=value  a parameter; Type(set) gives enumerated labels
    ///   G grp/sub ; cfg/param ..           a group and its member parameters
    ///   F variant fileId hex               a file of a variant
    /// </summary>
    public class ModelData : IModel
    {
        public readonly Configuration Root = new Configuration();
        public readonly Group Groups = new Group();
        public readonly SortedDictionary<string, byte[]> Files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);

        public ModelData(string id) { Id = id; }

        public string Id { get; private set; }

        public IConfiguration GetConfiguration(string id) { return Root.GetSubConfiguration(id); }
        public IGroup GetGroup(string id) { return Groups.GetSubGroup(id); }
        public bool FileExists(string fileId, string version) { return Files.ContainsKey(version + " " + fileId); }

        public byte[] GetFileContent(string fileId, string version)
        {
            return (byte[])Files[version + " " + fileId].Clone();
        }

        public bool SetFileContent(string fileId, string version, byte[] data)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }
            Files[version + " " + fileId] = (byte[])data.Clone();
            return true;
        }

        /// <summary>Every attribute as "path = value" and every file as "FILE variant id = hex".</summary>
        public IEnumerable<string> Describe()
        {
            foreach (KeyValuePair<string, AttributeBase> attribute in Attributes())
            {
                yield return attribute.Key + " = " + attribute.Value.AsString();
            }
            foreach (KeyValuePair<string, byte[]> file in Files)
            {
                yield return "FILE " + file.Key + " = " + BitConverter.ToString(file.Value).Replace("-", "");
            }
        }

        public IEnumerable<KeyValuePair<string, AttributeBase>> Attributes()
        {
            return Attributes(Root, "MDL#" + Id);
        }

        private static IEnumerable<KeyValuePair<string, AttributeBase>> Attributes(Configuration configuration, string path)
        {
            foreach (KeyValuePair<string, AttributeBase> own in configuration.Own.Attributes)
            {
                yield return new KeyValuePair<string, AttributeBase>(path + "|ATB#" + own.Key, own.Value);
            }
            foreach (Parameter parameter in configuration.Parameters)
            {
                foreach (KeyValuePair<string, AttributeBase> attribute in parameter.Attributes)
                {
                    yield return new KeyValuePair<string, AttributeBase>(path + "|PRM#" + parameter.Id + "|ATB#" + attribute.Key, attribute.Value);
                }
            }
            foreach (KeyValuePair<string, Configuration> sub in configuration.SubConfigurations)
            {
                foreach (KeyValuePair<string, AttributeBase> attribute in Attributes(sub.Value, path + "|CFG#" + sub.Key))
                {
                    yield return attribute;
                }
            }
        }

        public static ModelData Load(string file)
        {
            ModelData model = new ModelData(Path.GetFileNameWithoutExtension(file));
            Dictionary<string, IDictionary<long, string>> labelSets = new Dictionary<string, IDictionary<long, string>>();
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] parts = line.Substring(2).Split(';').Select(p => p.Trim()).ToArray();
                switch (line[0])
                {
                    case 'L':
                        string[] set = parts[0].Split(new[] { ' ' }, 2);
                        labelSets[set[0]] = set[1].Split(',').Select(l => l.Split('='))
                            .ToDictionary(l => long.Parse(l[0], CultureInfo.InvariantCulture), l => l[1]);
                        break;
                    case 'C':
                        AddAttributes(model.Configuration(parts[0].Split('/')).Own, parts, labelSets);
                        break;
                    case 'P':
                        string[] path = parts[0].Split('/');
                        Configuration owner = model.Configuration(path.Take(path.Length - 1));
                        Parameter parameter = new Parameter(path.Last());
                        owner.Parameters.Add(parameter);
                        AddAttributes(parameter, parts, labelSets);
                        break;
                    case 'G':
                        Group group = model.Groups;
                        foreach (string id in parts[0].Split('/'))
                        {
                            if (!group.SubGroups.ContainsKey(id))
                            {
                                group.SubGroups[id] = new Group();
                            }
                            group = group.SubGroups[id];
                        }
                        foreach (string member in parts.Skip(1))
                        {
                            string[] memberPath = member.Split('/');
                            group.Members.Add(model.Configuration(memberPath.Take(memberPath.Length - 1)).GetParameter(memberPath.Last()));
                        }
                        break;
                    case 'F':
                        string[] fileParts = parts[0].Split(' ');
                        model.Files[fileParts[0] + " " + fileParts[1]] = Enumerable.Range(0, fileParts[2].Length / 2)
                            .Select(i => Convert.ToByte(fileParts[2].Substring(i * 2, 2), 16)).ToArray();
                        break;
                }
            }
            return model;
        }

        private Configuration Configuration(IEnumerable<string> path)
        {
            Configuration configuration = Root;
            foreach (string id in path)
            {
                Configuration sub = (Configuration)configuration.GetSubConfiguration(id);
                if (sub == null)
                {
                    sub = new Configuration();
                    configuration.SubConfigurations.Add(new KeyValuePair<string, Configuration>(id, sub));
                }
                configuration = sub;
            }
            return configuration;
        }

        private static void AddAttributes(Parameter owner, IEnumerable<string> specs, Dictionary<string, IDictionary<long, string>> labelSets)
        {
            foreach (string spec in specs.Skip(1))
            {
                int colon = spec.IndexOf(':'), equals = spec.IndexOf('=');
                string type = spec.Substring(colon + 1, equals - colon - 1);
                IDictionary<long, string> labels = null;
                if (type.EndsWith(")"))
                {
                    labels = labelSets[type.Substring(type.IndexOf('(') + 1).TrimEnd(')')];
                    type = type.Substring(0, type.IndexOf('('));
                }
                owner.Attributes.Add(new KeyValuePair<string, AttributeBase>(spec.Substring(0, colon), AttributeBase.Create(type, spec.Substring(equals + 1), labels)));
            }
        }
    }
}
