using System;
using System.Collections.Generic;

using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;

using ATV32DriveV1DeviceServices.Common;
using ATV32DriveV1DeviceServices.Upload;

using DD.SysDev.Architecture;


namespace ATV32DriveV1DeviceServices.Download
{
    /// <summary>
    /// Class DownloadFileService
    /// </summary>
    [DefaultService(true)]
    public class DownloadFileService : TransferService
    {
        /// <summary>
        /// Service identifier
        /// </summary>
        private const string SERVICE_ID = "IOCDownloadFile";

        /// <summary>
        /// Action identifier
        /// </summary>
        private const string DOWNLOAD_ACTION = "DownloadAction";

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadFileService"/> class.
        /// </summary>
        /// <param name="serviceOwner">The service owner.</param>
        public DownloadFileService(IDeviceBrick serviceOwner) : base(SERVICE_ID, serviceOwner) { }

        /// <summary>
        /// Downloads the files.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <param name="kernel">The kernel.</param>
        public static void DownloadFiles(byte[] arguments, IKernel kernel)
        {
            // A missing brick, an unregistered service or a failed init makes this call do
            // nothing. The service result is discarded.
            IDeviceBrick driveBrick = kernel.ElementsProvider.GetElement<DeviceBrick>("ATV32#DEV#Drive#DeviceModule.DD.Device");

            if (driveBrick != null)
            {
                // Execute the synchronous service
                if (driveBrick.SynchronousServiceExists(SERVICE_ID))
                {
                    if (driveBrick.InitSynchronousDeviceService(SERVICE_ID))
                    {
                        // TransfertDeviceConfiguration reads the byte list from arguments[0].
                        driveBrick.ExecuteSynchronousDeviceService(SERVICE_ID, arguments);
                    }
                }
            }
        }

        /// <summary>
        /// Implement the Service Doexecute method from Service abstract class.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            return TransfertDeviceConfiguration(arguments);
        }

        /// <summary>
        /// Transfers the requested files to the device.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        protected object[] TransfertDeviceConfiguration(object[] arguments)
        {
            // The result starts as success, so an empty list, or one whose files exist in neither
            // variant, returns {true}.
            object[] result = { true };
            // This buffer is reused on every iteration, and all four bytes are rewritten each
            // time.
            byte[] buffFileId = new byte[4];

            FileId ftpFileId = new FileId();
            // Entries are packed four bytes per file. Only bytes 2 and 3 of each entry are used,
            // and bytes 0 and 1 are forced to zero. The length must be a multiple of 4: with a
            // length of 6, the second entry reads index 6 and throws IndexOutOfRangeException.
            byte[] fileIdList = (byte[])arguments[0];
            IList<DeviceId> devIdList = ComputeDeviceId();

            //  Open Communication System
            if (OpenSystemForDownload(devIdList, 1, DOWNLOAD_ACTION))
            {
                // The loop stops after the first failed read or download.
                for (uint i = 0; (bool)result[0] && i < fileIdList.Length; i += 4)
                {
                    buffFileId[0] = 0x00;
                    buffFileId[1] = 0x00;
                    buffFileId[2] = fileIdList[i + 2];
                    buffFileId[3] = fileIdList[i + 3];

                    ftpFileId.FromBuffer(buffFileId, 0);

                    string fileName = ftpFileId.ToString();
                    string variant = string.Empty;

                    // V1 takes precedence over V2. A file found in neither variant is skipped
                    // without affecting the result.
                    if (deviceModel.FileExists(fileName, "V1"))
                    {
                        variant = "V1";
                    }
                    else if (deviceModel.FileExists(fileName, "V2"))
                    {
                        variant = "V2";
                    }

                    if (!string.IsNullOrEmpty(variant))
                    {
                        byte[] data = null;
                        // A failed read marks the result as failed and leaves data null, so
                        // nothing is sent and the loop ends.
                        try
                        {
                            data = deviceModel.GetFileContent(fileName, variant);
                        }
                        catch (Exception)
                        {
                            result[0] = false;
                        }
                        if (data != null)
                        {
                            // The && short-circuit means no download is attempted once a failure
                            // is recorded.
                            result[0] = (bool)result[0] && DownloadFile(1, DOWNLOAD_ACTION, ftpFileId, data);
                        }
                    }
                }
                // Close Communication System
                CloseSystem(DOWNLOAD_ACTION);
            }

            return result;
        }
    }
}
