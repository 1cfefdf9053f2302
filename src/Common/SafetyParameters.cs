/*
 * Copies, once at construction, the parameters of the safety parameter group from the device
 * parameter model brick at a fixed path, and exposes them as Parameters.
 */
using System.Collections.Generic;

using ArchitectureLayer.Architecture;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Groups;

namespace ATV32DriveV1DeviceServices.Common
{
    public class SafetyParameters
    {
        private const string DEVICE_PM_BRICK_PATH = "ATV32#DEV#Drive#DeviceModule.CD.ParameterModel";

        public IList<IParameter> Parameters
        {
            get { return parameters; }
        }

        private IList<IParameter> parameters = new List<IParameter>();

        public SafetyParameters(IKernel kernel)
        {
            IGroup group = kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>
                (DEVICE_PM_BRICK_PATH).parameterManagerPort.GetElement("MDL#DeviceParameters|GRP#SafetyParameterGroup") as IGroup;

            // The list is a snapshot taken here. Both the brick and the group must exist, since
            // neither lookup result is checked before use.
            foreach (IParameter param in group.GetParameters())
            {
                this.parameters.Add(param);
            }
        }
    }
}
