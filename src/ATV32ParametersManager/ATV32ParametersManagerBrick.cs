using System;
using System.Linq;

using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;

namespace ATV32ParametersManager
{
    /// <summary>
    /// The drive's parameters manager: the DeviceParameters model with its consistency and
    /// configuration-update switches.
    /// </summary>
    public class ATV32ParametersManagerBrick : ParametersManagerBrick, IATV32ParametersManagerPort
    {
        private const string RAM_PATH = "MDL#DeviceParameters|CFG#RAM";

        public ATV32ParametersManagerBrick()
        {
            ConsistencyEnabled = true;
            ConfigurationUpdateEnabled = true;
        }

        public bool ConsistencyEnabled { get; private set; }

        public bool ConfigurationUpdateEnabled { get; private set; }

        /// <summary>
        /// Returns true when consistency was on and is now off.
        /// </summary>
        public bool DisableConsistency()
        {
            bool wasEnabled = ConsistencyEnabled;
            ConsistencyEnabled = false;
            return wasEnabled;
        }

        public void EnableConsistency()
        {
            ConsistencyEnabled = true;
        }

        public void DisableConfigurationUpdate(bool disable)
        {
            ConfigurationUpdateEnabled = !disable;
        }

        /// <summary>
        /// Gives every attribute of the device model its default value again.
        /// </summary>
        public void ResetToFactorySettings()
        {
            foreach (var attribute in ((ModelData)GetModel("DeviceParameters")).Attributes())
            {
                attribute.Value.Reset();
            }
        }

        /// <summary>
        /// Out of connected mode only the parameters whose access is read ("R") stay read-only.
        /// </summary>
        public void UpdateReadOnlyPropertyOfParameters()
        {
            foreach (var parameter in GetModel("DeviceParameters").GetConfiguration("RAM").GetParameters())
            {
                IAttribute access = parameter.GetAttribute("Access"), readOnly = parameter.GetAttribute("ReadOnly");
                if (access != null && readOnly != null)
                {
                    readOnly.ChangeFrom(this, access.AsString() == "R");
                }
            }
        }

        /// <summary>
        /// The drive's gating is off while FBST holds the forced value 2.
        /// </summary>
        public void UpdateGattingOffStatus()
        {
            IAttribute fbst = GetAttribute(RAM_PATH + "|PRM#FBST|ATB#Value");
            GetAttribute("MDL#DeviceParameters|CFG#DriveStatus|PRM#GattingOff|ATB#Value").ChangeFrom(this, Convert.ToInt32(fbst.AsObject()) == 2);
        }
    }
}
