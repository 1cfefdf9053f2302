using System.Collections.Generic;
using System.Threading;

using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Parameters;

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Base of the basic transfer services: the transfer layer with the drive as deviceBrick too,
    /// and parameter writes on the thread pool.
    /// </summary>
    public abstract class BasicTransferService : TransferService
    {
        protected IDeviceBrick deviceBrick;

        protected BasicTransferService(string serviceId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            deviceBrick = systemDeviceBrick;
        }

        /// <summary>
        /// A thread-pool callback: state is { IList&lt;IParameter&gt;, AutoResetEvent }; the event is
        /// set once every parameter was written, even when a write throws.
        /// </summary>
        protected void WriteParameters(object state)
        {
            object[] arguments = (object[])state;
            try
            {
                foreach (IParameter parameter in (IList<IParameter>)arguments[0])
                {
                    WriteParameter(parameter);
                }
            }
            finally
            {
                ((AutoResetEvent)arguments[1]).Set();
            }
        }
    }
}
