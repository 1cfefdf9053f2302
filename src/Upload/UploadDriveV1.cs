using ArchitectureLayer.Architecture.Attributes;

using ATV32DriveV1DeviceServices.Common;
using ATV32DriveV1DeviceServices.Download;

namespace ATV32DriveV1DeviceServices.Upload
{
    /// <summary>
    /// Loads the configuration from the drive: it connects, unlocks, transfers the files and the
    /// parameters, reads the safety parameters, then relocks and disconnects.
    /// </summary>
    [DefaultService(true)]
    public class UploadDriveV1 : UploadConfService
    {
        private const string UPLOAD_DEVICE_SERVICE_ID = "UploadDevice";
        private const string ACTION_ID = "UploadDriveV1";

        public UploadDriveV1(DD.SysDev.Architecture.IDeviceBrick serviceOwner) : base(UPLOAD_DEVICE_SERVICE_ID, ACTION_ID, serviceOwner)
        {
        }

        /// <summary>
        /// Element 0 of the result is the success of the transfer and of the safety read.
        /// </summary>
        protected override object[] LaunchUpload(object[] arguments)
        {
            object[] result = { false, null };
            iocConnection.Reset();
            if (Connect())
            {
                ProtectionUnlock(systemDeviceBrick, (int)DownloadDriveV1.CurrentAction.Upload);
                result = TransfertDeviceConfiguration(arguments);
                result[0] = (bool)result[0] & UploadSafetyParameters();
                ProtectionRelock(systemDeviceBrick);
                Disconnect();
            }
            iocConnection.Reset();
            return result;
        }
    }
}
