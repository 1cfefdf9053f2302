using System;

using DD.SysDev.Architecture;

namespace ATV32Protection
{
    /// <summary>
    /// Reads the drive's protection settings online.
    /// </summary>
    public class ATV32ProtectionManager
    {
        private const string RAM_PATH = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private readonly DeviceBrick device;

        public ATV32ProtectionManager(DeviceBrick device)
        {
            this.device = device;
        }

        /// <summary>
        /// Reads DLR from the connected drive; throws when the drive cannot be read.
        /// </summary>
        public TransferRights ReadTransferRightsOnline()
        {
            return new TransferRights { DLR = ReadOnline("DLR") };
        }

        private int ReadOnline(string parameterId)
        {
            uint address = uint.Parse(device.ParametersManager.GetAttribute(RAM_PATH + parameterId + "|ATB#mbAddress").AsString());
            object[] result = device.ProtocolsManager.ExecuteCommunicationService("IocReadObject", address, (byte)1, (byte)2, (byte)1, (byte)0, "ProtectionAction");
            if (result == null || !(bool)result[0])
            {
                throw new InvalidOperationException("The drive's " + parameterId + " could not be read: " + (result == null ? "no answer" : result[1]));
            }
            byte[] data = (byte[])result[1];
            return (data[0] << 8) | data[1];
        }
    }
}
