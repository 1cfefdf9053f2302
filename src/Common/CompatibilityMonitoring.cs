using DD.SysDev.Architecture;

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Checks while connected that the configuration still fits the drive, and keeps the error of
    /// the last failed check until it has been shown.
    /// </summary>
    public class CompatibilityMonitoring
    {
        private readonly DeviceBrick device;
        private CheckForTransfertCompability check;

        public CompatibilityMonitoring(DeviceBrick device)
        {
            this.device = device;
            InconsistentMode = "";
        }

        public string ServiceID { get; set; }

        /// <summary>
        /// The error of the last failed check, "" while the drive fits.
        /// </summary>
        public string InconsistentMode { get; private set; }

        public void LaunchCompatibilityCheck()
        {
            if (check == null)
            {
                check = new CheckForTransfertCompability(device, 1, ServiceID);
            }
            InconsistentMode = check.CheckDriveCompatibility() ? "" : check.errorMsg;
        }

        public void ShowQuestionBox()
        {
            check.ShowError();
            InconsistentMode = "";
        }
    }
}
