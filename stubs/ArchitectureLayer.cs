// Stand-in for the host framework's architecture layer: kernel, elements provider, services and
// their registration. Only the members the plug-in calls, plus what the host entry needs to run them.
using System;
using System.Collections.Generic;

namespace ArchitectureLayer.Architecture
{
    public interface IArchitectureElement { }

    public interface IElementsProvider
    {
        T GetElement<T>(string path);
        IList<T> GetElements<T>();
    }

    public interface IKernel
    {
        IElementsProvider ElementsProvider { get; }
        string DomainId { get; }
        ArchitectureLayer.Services.IServicesManager ServicesManager { get; }
    }
}

namespace ArchitectureLayer.Architecture.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultServiceAttribute : Attribute
    {
        public DefaultServiceAttribute(bool isDefault) { IsDefault = isDefault; }
        public bool IsDefault { get; private set; }
    }
}

namespace ArchitectureLayer.Services
{
    public interface IServiceOwner { }

    public enum ErrorLevel { ERROR, ERR_EVENT, Blocking, Warning, Critical, Medium }

    public interface IServicesManager
    {
        void NotifyError(ErrorLevel level, string message);
        bool SynchronousServiceRegistered(string serviceId);
        object[] ExecuteInternalService(string serviceId, object[] arguments);
    }

    /// <summary>
    /// A service that its owner runs by id as BeforeExecute, DoExecute, EndExecute.
    /// </summary>
    public abstract class SynchronousService
    {
        protected ArchitectureLayer.Architecture.IKernel kernel;
        protected IServiceOwner serviceOwner;

        protected SynchronousService(string id, IServiceOwner owner)
        {
            Id = id;
            serviceOwner = owner;
            DD.SysDev.Architecture.IDeviceBrick device = owner as DD.SysDev.Architecture.IDeviceBrick;
            kernel = device != null ? device.Kernel : null;
        }

        public string Id { get; private set; }

        public virtual bool BeforeExecute() { return true; }

        public virtual void EndExecute() { }

        protected abstract object[] DoExecute(params object[] arguments);

        /// <summary>Runs the service the way the host does; null when BeforeExecute refuses.</summary>
        public object[] Execute(object[] arguments)
        {
            if (!BeforeExecute())
            {
                return null;
            }
            try
            {
                return DoExecute(arguments);
            }
            finally
            {
                EndExecute();
            }
        }
    }
}
