// Stand-in for the host tool: builds the kernel, the drive device and its parameter managers from the
// model data, attaches the simulated drive and the logic-programming module, and registers the
// plug-in's services. The start (example/) and the tests use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace HostStandIn
{
    public class Kernel : IKernel, IElementsProvider, IServicesManager
    {
        public readonly Dictionary<string, object> Elements = new Dictionary<string, object>();
        public readonly Dictionary<string, Func<object[], object[]>> Services = new Dictionary<string, Func<object[], object[]>>();

        public IElementsProvider ElementsProvider { get { return this; } }
        public IServicesManager ServicesManager { get { return this; } }
        public string DomainId { get { return "ATV32"; } }

        public T GetElement<T>(string path)
        {
            object element;
            return Elements.TryGetValue(path, out element) && element is T ? (T)element : default(T);
        }

        public IList<T> GetElements<T>()
        {
            return Elements.Values.OfType<T>().Distinct().ToList();
        }

        public void NotifyError(ErrorLevel level, string message)
        {
            Console.WriteLine("[error " + level + "] " + message);
        }

        public bool SynchronousServiceRegistered(string serviceId)
        {
            return Services.ContainsKey(serviceId);
        }

        public object[] ExecuteInternalService(string serviceId, object[] arguments)
        {
            return Services[serviceId](arguments);
        }
    }

    /// <summary>
    /// Stand-in for the logic-programming module: its kernel services kept over one program buffer.
    /// </summary>
    public class LogicModule
    {
        public byte[] Program;
        public bool RefuseDownload;

        public void Register(Kernel kernel)
        {
            kernel.Services["ATVLogicCanDownloadService"] = a => new object[] { !RefuseDownload };
            kernel.Services["AtvLogicGetCurrentProgramService"] = a => new object[] { Program };
            kernel.Services["AtvLogicAfterDownloadService"] = a => new object[] { true };
            kernel.Services["ATVLogicCanUploadService"] = a => new object[] { true };
            kernel.Services["AtvLogicSetCurrentProgramService"] = a => { Program = (byte[])a[0]; return new object[] { true }; };
            kernel.Services["AtvLogicAfterUploadService"] = a => new object[] { true };
            kernel.Services["AtvLogicCheckIfProgramExistsService"] = a => new object[] { Program != null };
            kernel.Services["AtvLogicRemoveAll"] = a => { Program = null; return new object[] { true }; };
        }
    }

    /// <summary>
    /// The host's one entry. Drive file lines: PARAM=raw or label (a RAM register), status=, velocity=,
    /// timeout=yes, link=ModbusSL, linkinfo=N (empty: none), mismatch=N, opens=N, file ID=hex,
    /// nofile ID, noregister PARAM, identification=w0,w1,w2.
    /// Configuration file lines: an element path MDL#..|ATB#x=value, PARAM=value (RAM Value),
    /// file VARIANT ID=hex, logic.program=hex, logic.download=refuse.
    /// </summary>
    public class Host
    {
        public const string DeviceParameterBrickPath = "ATV32#DEV#Drive#DeviceModule.CD.ParameterModel";

        public readonly Kernel Kernel = new Kernel();
        public readonly SimulatedDrive SimulatedDrive = new SimulatedDrive();
        public readonly LogicModule Logic = new LogicModule();
        public readonly FunctionsManagerBrick Functions = new FunctionsManagerBrick();
        public readonly ProtocolsManager Protocols;
        public readonly ParametersManagerBrick Parameters;
        public readonly ParametersManagerBrick ExtraData = new ParametersManagerBrick();
        public readonly DeviceBrick Drive;

        public Host(Assembly plugin, string modelDirectory)
        {
            Protocols = new ProtocolsManager(SimulatedDrive);
            Type brickType = plugin.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(ParametersManagerBrick).IsAssignableFrom(t));
            Parameters = (ParametersManagerBrick)Activator.CreateInstance(brickType ?? typeof(ParametersManagerBrick));
            Parameters.AddModel(ModelData.Load(Path.Combine(modelDirectory, "DeviceParameters.txt")));
            Parameters.AddModel(ModelData.Load(Path.Combine(modelDirectory, "Topology.txt")));
            ExtraData.AddModel(ModelData.Load(Path.Combine(modelDirectory, "Environment.txt")));
            ExtraData.AddModel(ModelData.Load(Path.Combine(modelDirectory, "ExtraDataPM.txt")));
            Drive = new DeviceBrick(Kernel, Protocols, Parameters, ExtraData, Functions);

            Kernel.Elements[DeviceParameterBrickPath] = Parameters;
            Kernel.Elements["ATV32#DEV#Drive#DeviceModule.DD.Device"] = Drive;
            Kernel.Elements["ATV32#FunctionModule#FunctionModule.DD.UserFunctions"] = Functions;
            Kernel.Elements["ATV32#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel"] = ExtraData;
            Kernel.Elements["ATV32#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel"] = Parameters;
            Kernel.Elements["ScopeGUI"] = new ScopeGUI.ScopeGUIBrick(ExtraData.GetModel("ExtraDataPM"));
            Logic.Register(Kernel);

            ModelData device = (ModelData)Parameters.GetModel("DeviceParameters");
            foreach (Parameter parameter in ((ParametersManager.Valorizations.Configurations.Configuration)device.GetConfiguration("RAM")).Parameters)
            {
                IAttribute address = parameter.GetAttribute("mbAddress"), value = parameter.GetAttribute("Value");
                if (address != null && value != null && !(value.AsObject() is string))
                {
                    SimulatedDrive.Registers[Convert.ToUInt16(address.AsObject())] = unchecked((ushort)Convert.ToInt64(value.AsObject()));
                }
            }
            string[] compatibility = { "NCV", "VCAL", "C1CT", "PWVU", "CTVU", "PN0", "PN1", "PN2", "SPN", "SFE1", "SFE2", "SFE3", "SFE4", "VGP", "VFD", "O1CT", "O1CG", "BNVD", "CTVD" };
            for (int slot = 0; slot < compatibility.Length; slot++)
            {
                SimulatedDrive.CompatibilityAddresses[slot] = slot >= 5 && slot <= 7 ? (ushort)0 : AddressOf(compatibility[slot]);
            }
            foreach (KeyValuePair<string, byte[]> file in device.Files.Where(f => f.Key.StartsWith("V1 ")))
            {
                SimulatedDrive.Files[file.Key.Substring(3)] = (byte[])file.Value.Clone();
            }
            Drive.RegisterServices(plugin);
        }

        /// <summary>Builds the host from the model data beside the plug-in (where it was loaded from, not a
        /// shadow copy) and applies both input files.</summary>
        public static Host Start(Assembly plugin, string driveFile, string configurationFile)
        {
            Host host = new Host(plugin, Path.Combine(Path.GetDirectoryName(new Uri(plugin.CodeBase).LocalPath), "Model"));
            if (driveFile != null)
            {
                host.ApplyDriveFile(File.ReadAllLines(driveFile));
            }
            if (configurationFile != null)
            {
                host.ApplyConfigurationFile(File.ReadAllLines(configurationFile));
            }
            return host;
        }

        public object[] Run(string serviceId, params object[] arguments)
        {
            return Drive.ExecuteSynchronousDeviceService(serviceId, arguments);
        }

        public ushort AddressOf(string parameterId)
        {
            return Convert.ToUInt16(Parameters.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + parameterId + "|ATB#mbAddress").AsObject());
        }

        public void ApplyDriveFile(IEnumerable<string> lines)
        {
            foreach (KeyValuePair<string, string> setting in Settings(lines))
            {
                string key = setting.Key, text = setting.Value;
                if (key == "status") SimulatedDrive.Status = (uint)Number(text);
                else if (key == "velocity") SimulatedDrive.Velocity = (ushort)Number(text);
                else if (key == "timeout") Protocols.InTimeout = text == "yes";
                else if (key == "link") Protocols.PhysicalProtocol = text;
                else if (key == "linkinfo") Protocols.UserConnectionInfo = text.Length == 0 ? null : new object[] { (byte)Number(text) };
                else if (key == "mismatch") SimulatedDrive.MismatchAnswer = (byte)Number(text);
                else if (key == "opens") SimulatedDrive.OpensLeft = (int)Number(text);
                else if (key == "identification") SimulatedDrive.Identification = text.Split(',').Select(w => (ushort)Number(w)).ToArray();
                else if (key.StartsWith("file ")) SimulatedDrive.Files[key.Substring(5)] = Hex(text);
                else if (key.StartsWith("nofile ")) SimulatedDrive.Files.Remove(key.Substring(7));
                else if (key.StartsWith("noregister ")) SimulatedDrive.Registers.Remove(AddressOf(key.Substring(11)));
                else
                {
                    // The RAM attribute converts a label to its raw value.
                    AttributeBase value = (AttributeBase)Parameters.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + key + "|ATB#Value");
                    SimulatedDrive.Registers[AddressOf(key)] = unchecked((ushort)Convert.ToInt64(value.ToValue(text)));
                }
            }
        }

        public void ApplyConfigurationFile(IEnumerable<string> lines)
        {
            foreach (KeyValuePair<string, string> setting in Settings(lines))
            {
                string key = setting.Key;
                if (key == "logic.program") Logic.Program = Hex(setting.Value);
                else if (key == "logic.download") Logic.RefuseDownload = setting.Value == "refuse";
                else if (key.StartsWith("file "))
                {
                    string[] file = key.Split(' ');
                    Parameters.GetModel("DeviceParameters").SetFileContent(file[2], file[1], Hex(setting.Value));
                }
                else
                {
                    string path = key.StartsWith("MDL#") ? key : "MDL#DeviceParameters|CFG#RAM|PRM#" + key + "|ATB#Value";
                    IAttribute attribute = Attribute(path);
                    if (attribute == null)
                    {
                        throw new ArgumentException("No element " + path);
                    }
                    attribute.ChangeFromString(this, setting.Value);
                }
            }
        }

        /// <summary>An attribute of any model by its element path.</summary>
        public IAttribute Attribute(string path)
        {
            return (path.StartsWith("MDL#Environment") || path.StartsWith("MDL#ExtraDataPM") ? ExtraData : Parameters).GetAttribute(path);
        }

        /// <summary>Every model attribute and file, and the drive's state, one line each.</summary>
        public List<string> Snapshot()
        {
            List<string> lines = Parameters.Models.Concat(ExtraData.Models).SelectMany(m => m.Describe()).ToList();
            lines.AddRange(SimulatedDrive.Registers.Select(r => "DRIVE register " + r.Key + " = " + r.Value));
            lines.AddRange(SimulatedDrive.Files.Select(f => "DRIVE file " + f.Key + " = " + BitConverter.ToString(f.Value).Replace("-", "")));
            lines.Add("DRIVE connections = " + Protocols.Connections);
            lines.Add("LOGIC program = " + (Logic.Program == null ? "none" : BitConverter.ToString(Logic.Program).Replace("-", "")));
            lines.Add("FUNCTIONS disabled = " + string.Join(", ", Functions.DisabledFunctions.OrderBy(f => f)));
            return lines;
        }

        /// <summary>The lines of after that differ from before, or are new.</summary>
        public static IEnumerable<string> Changes(List<string> before, List<string> after)
        {
            Dictionary<string, string> old = before.ToDictionary(Key, l => l);
            return after.Where(l => !old.ContainsKey(Key(l)) || old[Key(l)] != l)
                .Select(l => old.ContainsKey(Key(l)) ? l + "   (was " + old[Key(l)].Substring(Key(l).Length + 3) + ")" : l)
                .Concat(before.Where(l => !after.Select(Key).Contains(Key(l))).Select(l => "removed " + Key(l)));
        }

        private static string Key(string line)
        {
            return line.Substring(0, line.IndexOf(" = ", StringComparison.Ordinal));
        }

        private static IEnumerable<KeyValuePair<string, string>> Settings(IEnumerable<string> lines)
        {
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                int equals = line.IndexOf('=');
                yield return equals < 0 ? new KeyValuePair<string, string>(line, "")
                    : new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }

        private static long Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        private static byte[] Hex(string text)
        {
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
