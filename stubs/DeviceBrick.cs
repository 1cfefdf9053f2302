// Stand-in for the host's device brick: the drive device that owns the plug-in's services, its
// protocols manager, function manager and parameter managers; and the host's print service base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using ParametersManager.Architecture;

namespace DD.SysDev.Architecture
{
    public interface IDeviceBrick : IServiceOwner, IArchitectureElement
    {
        IProtocolsManagerPort ProtocolsManager { get; }
        IParametersManagerPort ParametersManager { get; }
        IParametersManagerPort ExtraDataParametersManager { get; }
        IKernel Kernel { get; }
        IDictionary<string, IDeviceBrick> SubDevices { get; }
        bool SynchronousServiceExists(string serviceId);
        bool InitSynchronousDeviceService(string serviceId);
        object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments);
    }

    public class DeviceBrick : IDeviceBrick
    {
        private readonly Dictionary<string, SynchronousService> services = new Dictionary<string, SynchronousService>();

        public DeviceBrick(IKernel kernel, IProtocolsManagerPort protocolsManager, IParametersManagerPort parametersManager,
            IParametersManagerPort extraDataParametersManager, FunctionsManagerBrick functions)
        {
            Kernel = kernel;
            ProtocolsManager = protocolsManager;
            ParametersManager = parametersManager;
            ExtraDataParametersManager = extraDataParametersManager;
            FunctionManager = functions;
            SubDevices = new Dictionary<string, IDeviceBrick>();
        }

        public IKernel Kernel { get; private set; }
        public IProtocolsManagerPort ProtocolsManager { get; private set; }
        public IParametersManagerPort ParametersManager { get; private set; }
        public IParametersManagerPort ExtraDataParametersManager { get; private set; }
        public IParametersManagerPort extraDataParametersManager { get { return ExtraDataParametersManager; } }
        public IFunctionsProvider FunctionManager { get; private set; }
        public IFunctionsProvider functionManager { get { return FunctionManager; } }
        public IDictionary<string, IDeviceBrick> SubDevices { get; private set; }

        /// <summary>
        /// Registers every non-abstract SynchronousService of the assembly, non-public ones too,
        /// constructed with this device as owner.
        /// </summary>
        public void RegisterServices(Assembly plugin)
        {
            foreach (Type type in plugin.GetTypes().Where(t => !t.IsAbstract && typeof(SynchronousService).IsAssignableFrom(t)))
            {
                ConstructorInfo ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(DeviceBrick)));
                if (ctor != null)
                {
                    SynchronousService service = (SynchronousService)ctor.Invoke(new object[] { this });
                    services[service.Id] = service;
                }
            }
        }

        public bool SynchronousServiceExists(string serviceId)
        {
            return services.ContainsKey(serviceId);
        }

        public bool InitSynchronousDeviceService(string serviceId)
        {
            return SynchronousServiceExists(serviceId);
        }

        public object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments)
        {
            SynchronousService service;
            if (!services.TryGetValue(serviceId, out service))
            {
                throw new ArgumentException("No service " + serviceId);
            }
            return service.Execute(arguments);
        }
    }
}

namespace DD.SysDev.Device
{
    public enum eFdtDocVariable { CodeVariable, LabelVariable, ValueVariable, MinValueVariable, MaxValueVariable, ModifiedVariable }

    public interface IPrintableElement
    {
        string Path { get; }
    }

    /// <summary>
    /// Print service base: builds the table of the element whose path is argument 0, one column per
    /// document variable that GetFdtDocumentVariableMapping maps, one row per parameter of the
    /// element, and returns it as text.
    /// </summary>
    public abstract class GetParameterTableToPrint : SynchronousService
    {
        private class PrintableElement : IPrintableElement
        {
            public string Path { get; set; }
        }

        protected IPrintableElement m_elementToPrint;
        private readonly DD.SysDev.Architecture.DeviceBrick device;

        protected GetParameterTableToPrint(DD.SysDev.Architecture.DeviceBrick serviceOwner)
            : base("GetParameterTableToPrint", serviceOwner)
        {
            device = serviceOwner;
        }

        protected virtual string GetFdtDocumentVariableMapping(eFdtDocVariable fdtDocVariable)
        {
            return null;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            m_elementToPrint = new PrintableElement { Path = (string)arguments[0] };
            List<string> columns = new List<string>();
            foreach (eFdtDocVariable variable in System.Enum.GetValues(typeof(eFdtDocVariable)))
            {
                string column = GetFdtDocumentVariableMapping(variable);
                if (column != null)
                {
                    columns.Add(column);
                }
            }
            StringBuilder table = new StringBuilder(string.Join(" | ", columns)).AppendLine();
            ParametersManager.Valorizations.Groups.IGroup element =
                device.ParametersManager.GetElement(m_elementToPrint.Path) as ParametersManager.Valorizations.Groups.IGroup;
            if (element != null && columns.Count > 0)
            {
                foreach (ParametersManager.Valorizations.Parameters.IParameter row in element.GetParameters())
                {
                    table.AppendLine(string.Join(" | ", columns.Select(c => row.GetAttribute(c) == null ? "" : row.GetAttribute(c).AsString())));
                }
            }
            return new object[] { table.ToString() };
        }
    }
}
