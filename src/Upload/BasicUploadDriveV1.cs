using ArchitectureLayer.Architecture.Attributes;
using DD.SysDev.Architecture;

using ATV32DriveV1DeviceServices.Common;
using ATV32DriveV1DeviceServices.Download;

namespace ATV32DriveV1DeviceServices.Upload
{
    /// <summary>
    /// Basic load from the drive: it connects, unlocks, transfers the parameters and files, then
    /// relocks and disconnects.
    /// </summary>
    [DefaultService(true)]
    public class BasicUploadDriveV1 : BasicUploadConfService
    {
        private const string UPLOAD_DEVICE_SERVICE_ID = "UploadBasicDevice";
        private const string ACTION_ID = "UploadDriveV1";

        public BasicUploadDriveV1(IDeviceBrick serviceOwner) : base(UPLOAD_DEVICE_SERVICE_ID, ACTION_ID, serviceOwner)
        {
        }

        /// <summary>
        /// Element 0 of the result is the success of the transfer.
        /// </summary>
        protected override object[] LaunchUpload(object[] arguments)
        {
            object[] result = { false, null };
            iocConnection.Reset();
            if (Connect())
            {
                ProtectionUnlock(systemDeviceBrick, (int)DownloadDriveV1.CurrentAction.Upload);
                result = TransfertDeviceConfiguration(arguments);
                ProtectionRelock(systemDeviceBrick);
                Disconnect();
            }
            iocConnection.Reset();
            return result;
        }
    }
}
