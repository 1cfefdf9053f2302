namespace ATV32DriveV1DeviceServices.Properties
{
    /// <summary>
    /// The texts of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceManager;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new System.Resources.ResourceManager("ATV32DriveV1DeviceServices.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        internal static string CHECKING_DRIVE_COMPATIBILITY { get { return ResourceManager.GetString("CHECKING_DRIVE_COMPATIBILITY"); } }
        internal static string CHECKING_DRIVE_PROTECTION { get { return ResourceManager.GetString("CHECKING_DRIVE_PROTECTION"); } }
        internal static string CONNECTION_FAILED { get { return ResourceManager.GetString("CONNECTION_FAILED"); } }
        internal static string CONNECTION_SUCCEED { get { return ResourceManager.GetString("CONNECTION_SUCCEED"); } }
        internal static string DownloadParameters { get { return ResourceManager.GetString("DownloadParameters"); } }
        internal static string DownloadingParameters { get { return ResourceManager.GetString("DownloadingParameters"); } }
        internal static string ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION { get { return ResourceManager.GetString("ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION"); } }
        internal static string ESTABLISHING_CONNECTION { get { return ResourceManager.GetString("ESTABLISHING_CONNECTION"); } }
        internal static string ErrorDownload { get { return ResourceManager.GetString("ErrorDownload"); } }
        internal static string FWC_STMT_DOWNLOAD_AVOIDANCE_DEVICE_INCONST { get { return ResourceManager.GetString("FWC_STMT_DOWNLOAD_AVOIDANCE_DEVICE_INCONST"); } }
        internal static string FWC_STMT_TITLE { get { return ResourceManager.GetString("FWC_STMT_TITLE"); } }
        internal static string FWC_STMT_UPLOAD_AVOIDANCE_DEVICE_INCONST { get { return ResourceManager.GetString("FWC_STMT_UPLOAD_AVOIDANCE_DEVICE_INCONST"); } }
        internal static string FWC_STMT_UPLOAD_AVOIDANCE_SUPIRIOR { get { return ResourceManager.GetString("FWC_STMT_UPLOAD_AVOIDANCE_SUPIRIOR"); } }
        internal static string POSTUPLPARAMGROUPNAME { get { return ResourceManager.GetString("POSTUPLPARAMGROUPNAME"); } }
        internal static string PREUPLPARAMGROUPNAME { get { return ResourceManager.GetString("PREUPLPARAMGROUPNAME"); } }
        internal static string PROTECTION { get { return ResourceManager.GetString("PROTECTION"); } }
        internal static string SAFETY_PARAMGROUPNAME { get { return ResourceManager.GetString("SAFETY_PARAMGROUPNAME"); } }
        internal static string STORE_TO_DEVICE_NOT_ALLOWED { get { return ResourceManager.GetString("STORE_TO_DEVICE_NOT_ALLOWED"); } }
        internal static string STORE_TO_DEVICE_NOT_ALLOWED_IN_SAFETY_MODE { get { return ResourceManager.GetString("STORE_TO_DEVICE_NOT_ALLOWED_IN_SAFETY_MODE"); } }
        internal static string TITLE_DOWNLOAD { get { return ResourceManager.GetString("TITLE_DOWNLOAD"); } }
        internal static string Upload_Warning { get { return ResourceManager.GetString("Upload_Warning"); } }
        internal static string UploadingParameters { get { return ResourceManager.GetString("UploadingParameters"); } }
        internal static string WARN_ON_STORE_TO_DEVICE { get { return ResourceManager.GetString("WARN_ON_STORE_TO_DEVICE"); } }
        internal static string ZALLANEXWEBSITEDOWNLOADLINK { get { return ResourceManager.GetString("ZALLANEXWEBSITEDOWNLOADLINK"); } }
    }
}
