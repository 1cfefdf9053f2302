using System.Collections.Generic;

using ArchitectureLayer.Services;
using DD.SysDev.Architecture;

using ATV32DriveV1DeviceServices.Download;

namespace ATV32Protection
{
    /// <summary>
    /// Reads the drive's password before a transfer and keeps it for the relock. Answers
    /// { success, password, false }: the last element true would stop the transfer silently.
    /// </summary>
    internal class ATV32ProtectionUnlock : SynchronousService
    {
        internal static readonly Dictionary<IDeviceBrick, ushort> KeptPasswords = new Dictionary<IDeviceBrick, ushort>();
        private readonly DeviceBrick device;

        public ATV32ProtectionUnlock(DeviceBrick serviceOwner) : base("ATV32ProtectionUnlock", serviceOwner)
        {
            device = serviceOwner;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            object[] read = new NanoProtectiOfflineManager(device).ReverseDeviceProtection();
            bool success = (bool)read[0];
            if (success)
            {
                KeptPasswords[device] = (ushort)read[1];
            }
            return new object[] { success, read[1], false };
        }
    }

    /// <summary>
    /// Protects the drive again with the password kept by the unlock; with none kept, writes nothing.
    /// </summary>
    internal class ATV32ProtectionRelock : SynchronousService
    {
        private readonly DeviceBrick device;

        public ATV32ProtectionRelock(DeviceBrick serviceOwner) : base("ATV32ProtectionRelock", serviceOwner)
        {
            device = serviceOwner;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            ushort password;
            bool protectedAgain = true;
            if (ATV32ProtectionUnlock.KeptPasswords.TryGetValue(device, out password))
            {
                ATV32ProtectionUnlock.KeptPasswords.Remove(device);
                protectedAgain = new NanoProtectiOfflineManager(device).ApplicationProtection(password);
            }
            return new object[] { protectedAgain };
        }
    }
}
