/*
 * Gates a drive configuration download on the communication state and then transfers configuration
 * files and parameters to the drive. DoExecute reads the downgraded-communication flag, mode and
 * compatibility mode from the system device's extra-data parameters. Depending on them it either
 * blocks, asks the user through ShowQuestionBox, or hands over to the subclass's LaunchDownload.
 * Subclasses can call TransfertDeviceConfiguration, which builds a file list and drives
 * DownloadFiles: open the system, send each file, reopen, write extra parameter groups, restore
 * SCS, then close. BeforeExecute must resolve the functions manager before ShowQuestionBox can
 * show its error panel.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using ArchitectureLayer.Services;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes;
using ATV32DriveV1DeviceServices.Properties;
using ATV32DriveV1DeviceServices.Upload;

#endregion

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Base for download services: subclasses supply LaunchDownload, and this class decides whether
    /// it may run and offers the shared file and parameter transfer.
    /// </summary>
    public abstract class BasicDownloadConfService : BasicTransferService
    {
        #region Fields
        private const string _FunctionNameDisplayComplexDialogBox = "DisplayComplexDialogBox";
        private const string _ErrorMsgCanNotGetAFunctionsManagerBrick = "{0}-{1} : can not get a functions manager brick";

        /// <summary>
        /// Kept from the constructor and passed on to ShowQuestionBox when a compatibility question
        /// is raised.
        /// </summary>
        private readonly string serviceId = string.Empty;
        protected ParametersManagerBrick environmentPm;
        /// <summary>
        /// Paths into the system device's extra-data parameters, with segments separated by '|';
        /// DoExecute reads these three through DowngradedCom, DowngradedMode and CompatibilityMode.
        /// </summary>
        private const string DOWNGRADEDCOMPATH = @"MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";
        private const string DOWNGRADEDMODEPATH = @"MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";
        private const string COMPATIBILITYMODEPATH = @"MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";
        private const string FIRST_DOWNLOAD_WARNING_PATH = @"MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#FirstTimeDownload|ATB#value";
        private const string PREV_DOWNLOAD_COMPTMODE_PATH = @"MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#PrevDownloadComptMode|ATB#value";
        private const byte DRIVE_SERIAL_NUMBER_ADDRESS = 0x80;
        /// <summary>
        /// A firmware version string must match one of these entries exactly, case included, for
        /// the extra four-byte file id to be added in TransfertDeviceConfiguration.
        /// </summary>
        private List<string> supportedFWList = new List<string>() { "V1.8IEXX","V2.1IEXX","V2.3IEXX", "V2.5IEXX","V2.7IEXX"};
		
        private const int VSPE_INDEX = 2; 
        private const string GET_OBJECT = "ReadIdentificationObject";
        private const byte SYSTEM_DEVICE_ADD = 0x01;
        private const byte PORT_ID = 0x00;
        private const string ACTION_ID = "ReadObjectAction";

        private const string _DRIVE_LESS_MODE = "DRIVE_LESS";
        private const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";
        private const string _DRIVE_SUP_MODE = "DRIVE_SUP";
        private const string _NONE_MODE = "NONE";
        private const string _NUTRAL_CMPT_MODE = "NUTRAL";
        private const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        private const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";
        private const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";
        private const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";

        protected IAttribute currentUCAttribute;
        private IAttribute firmwareVersionAttribute;

        private const string currentUCPath = @"MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";
        private const string firmwarePath = "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version";

        private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";
        protected string actId;
        IParameter scsParam;

        private FunctionsManagerBrick functionManager;
        /// <summary>
        /// Formatted with the kernel's DomainId in BeforeExecute; a domain "D1" yields
        /// "D1#FunctionModule#FunctionModule.DD.UserFunctions".
        /// </summary>
        private const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        #endregion

        #region Constructor
        /// <summary>
        /// Both attributes are looked up once, here, so a service built without a system device
        /// keeps them null.
        /// </summary>
        public BasicDownloadConfService(string serviceId, string actionId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            this.serviceId = serviceId;
            actId = actionId;
            // With a null firmwareVersionAttribute, TransfertDeviceConfiguration later omits the
            // firmware-dependent file instead of failing.
            if ((systemDeviceBrick != null))
            {
                this.currentUCAttribute =
                          (IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(currentUCPath);

                this.firmwareVersionAttribute = this.systemDeviceBrick.ParametersManager.GetElement(firmwarePath) as IAttribute;

            }
        }
        #endregion

        #region Service Execution

        /// <summary>
        /// Launches the download itself.
        /// </summary>
        /// <param name="arguments">The service arguments.</param>
        /// <returns>The download results.</returns>
        protected abstract object[] LaunchDownload(object[] arguments);

        /// <summary>
        /// Returns { false, null } unchanged when the download is blocked, { false, null } as well
        /// when the user declines, and otherwise whatever LaunchDownload returns.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            object[] result = new object[] { false, null };
            // A downgraded link in DOWNLOAD_ONLY mode is the one case that is refused outright
            // with a blocking error, without asking the user.
            if (this.DowngradedCom() && this.DowngradedMode() == BasicDownloadConfService._DOWNLOAD_ONLY_MODE)
            {
                this.kernel.ServicesManager.NotifyError(ErrorLevel.Blocking, Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION);
            }
            else
            {
                string compatibilityMode = CompatibilityMode();
                // The question is only raised on a downgraded link whose compatibility mode is not
                // NUTRAL. For example, DRIVE_LESS lets ShowQuestionBox return true, so
                // LaunchDownload still runs.
                if (this.DowngradedCom() && compatibilityMode!=_NUTRAL_CMPT_MODE &&
                    !ShowQuestionBox(this.serviceId, compatibilityMode))
                {
                    result[0] = false;
                    return result;
                }
                result = LaunchDownload(arguments);
            }
            return result;
        }

        /// <summary>
        /// Checks if drive is connected with communication downgrade mode.
        /// </summary>
        /// <returns>True, if drive is connected with communication downgrade mode,otherwise returns false</returns>
        private bool DowngradedCom()
        {

            // The cast and AsBoolean assume the element exists at that path and is an attribute.
            return ((IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDCOMPATH)).AsBoolean();
        }

        /// <summary>
        /// Gets the communication downgrade mode.
        /// </summary>
        /// <returns>communication downgrade mode as String</returns>
        private string DowngradedMode()
        {

            return ((IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDMODEPATH)).AsString();
        }

        /// <summary>
        /// Executed before the service has been executed.
        /// </summary>
        /// <returns>False to prevent the service to be executed.</returns>
        public override bool BeforeExecute()
        {
            // Without a kernel, functionManager stays null and the DRIVE_INCONSISTENT error panel
            // in ShowQuestionBox is skipped silently.
            if (this.kernel != null)
            {
                this.functionManager = this.kernel.ElementsProvider.GetElement<FunctionsManagerBrick>
                    (string.Format(cFunctionManagerBrickPath, this.kernel.DomainId));
            }
            return base.BeforeExecute();
        }

        /// <summary>
        /// Gets the compatibility mode.
        /// </summary>
        /// <returns>compatibility mode as String</returns>
        private string CompatibilityMode()
        {

            return ((IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(COMPATIBILITYMODEPATH)).AsString();
        }

        /// <summary>
        /// Displays the question box.
        /// </summary>
        /// <param name="currentServiceId">The current service id.</param>
        /// <param name="compatibilityMode">The compatibility mode.</param>
        /// <returns> False if user decides to not proceed with the subsequently action.</returns>
        public bool ShowQuestionBox(string currentServiceId, string compatibilityMode)
        {
            DialogBoxUtility.DialogBoxStyle inOutDialogBoxStyle = DialogBoxUtility.DialogBoxStyle.OK;
            bool isDownloadNextScreen = true;
            IList<string> textMessages = new List<string>();
            // DRIVE_SUP, DRIVE_LESS and any unlisted value fall through with isDownloadNextScreen
            // still true. Only the two inconsistent modes stop the download.
            switch (compatibilityMode)
            {
                case BasicDownloadConfService._DRIVE_SUPR_CMPT_MODE:
                case BasicDownloadConfService._DRIVE_LESS_CMPT_MODE:
                    isDownloadNextScreen = true;
                    break;
                // The panel is shown only if BeforeExecute found a functions manager, yet the
                // download is refused either way.
                case BasicDownloadConfService._DRIVE_INCONST_CMPT_MODE:
                    if (null != functionManager)
                        functionManager.DisplayComplexDialogBoxNoBorder(
                            "ErrorMessageDisplayPanel", new object[] { "Error1013" });
                    isDownloadNextScreen = false;
                    break;
                // Shows an OK-only modal box with a title and explanation, then refuses; the user
                // gets no option to continue.
                case BasicDownloadConfService._DEVICE_INCONST_CMPT_MODE:
                    textMessages.Add(Resources.FWC_STMT_TITLE);
                    textMessages.Add(Resources.FWC_STMT_DOWNLOAD_AVOIDANCE_DEVICE_INCONST);
                    inOutDialogBoxStyle = DialogBoxUtility.DialogBoxStyle.OK;
                    this.DisplayModalDialogBox("CompatConfirmationId", true, new object[] { textMessages, inOutDialogBoxStyle });
                    isDownloadNextScreen = false;
                    break;
            }

            return isDownloadNextScreen;
        }

        /// <summary>
        /// Transfer the device configuration.
        /// </summary>
        /// <param name="arguments">The action's configuration name</param>
        /// <returns>A boolean to indicate whether the device's configuration could be transferred.</returns>
        protected object[] TransfertDeviceConfiguration(object[] arguments)
        {
            // Single-element result so that callers get the same object[] shape as the other
            // service results.
            object[] results = new object[1] { false };
            // Each file id is parsed from a four-byte buffer at offset 0. This first file is
            // always sent first.
            byte[] pLevelBytes = new byte[] { 0x00, 0x00, 0x0A, 0x00 };
            FileId pLevelFileId = new FileId();
            pLevelFileId.FromBuffer(pLevelBytes, 0);
            IList<FileId> fileIds = new List<FileId>() { pLevelFileId };
            // The second file is added only when the firmware attribute was found and its text is
            // in supportedFWList. The list therefore holds two or three ids in a fixed order.
            if ((firmwareVersionAttribute != null) && (supportedFWList.Contains(firmwareVersionAttribute.AsString())))
            {
                byte[] customCommsBytes = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                FileId customCommsFileId = new FileId();
                customCommsFileId.FromBuffer(customCommsBytes, 0);
                fileIds.Add(customCommsFileId);
            }
           
            // Always appended last, after the optional firmware-dependent file.
            byte[] addCFGBytes = new byte[] { 0x00, 0x00, 0x12, 0x00 };
            FileId addCFGFileId = new FileId();
            addCFGFileId.FromBuffer(addCFGBytes, 0);
            fileIds.Add(addCFGFileId);

            // All files go to the system device address; a false result shows the transfer
            // interruption screen before returning.
            results[0] = this.DownloadFiles(fileIds, SYSTEM_DEVICE_ADD);
            if (!(bool)results[0])
            {
                DisplayModalDialogBox(_TransferInterruptionDangerScreenGuiId, false,
                    new object[] {false});
            }
            return results;
        }

        /// <summary>
        /// Download Drive Files to Drive.
        /// </summary>
        private bool DownloadFiles(IList<FileId> fileIds, byte deviceAddress)
        {
            string progressMessage = Resources.DownloadParameters;
            bool fileWritten = true;
            IList<DeviceId> deviceIds = this.ComputeDeviceId();

            // The SCS value is captured before any file is written so that it can be put back at
            // the end. The boxed value must be a short for this unboxing cast to succeed.
            short oldscsValue = (short)this.cnfsParam.GetAttribute("Value").AsObject();
            // Used only to scale per-file progress.
            uint totalLength = (uint)fileIds.Count;

            // Progress is reported as (scale, position). Each later call may use its own scale, so
            // only the ratio matters.
            this.NotifyProgress(progressMessage, 100, 0);
            bool connected = this.OpenSystemForDownload(deviceIds, deviceAddress, this.actId);
            if (connected == true)
            {
                // Starts at 2 so that the first file reports 10 of 10×count. With three files, the
                // files report 10/30, 15/30 and 20/30, about 33%, 50% and 67%.
                uint sum = 2;
                foreach (FileId fileId in fileIds)
                {
                    string fileIdStr = fileId.ToString();
                    string targetVersion=string.Empty;
                    // V1 is preferred over V2. A file present in neither model version is skipped,
                    // leaving fileWritten unchanged.
                    if (this.deviceModel.FileExists(fileIdStr, "V1"))
                    {
                        targetVersion = "V1";
                    }else if (this.deviceModel.FileExists(fileIdStr, "V2"))
                    {
                        targetVersion = "V2";
                    }
                    if (!string.IsNullOrEmpty(targetVersion))
                    {
                        byte[] fileContent = null;
                        try
                        {
                            fileContent = this.deviceModel.GetFileContent(fileIdStr, targetVersion);
                        }
                        catch (Exception)
                        {
                            // A content read that throws ends the loop with failure. Files already
                            // sent are not rolled back.
                            fileWritten = false;
                            
                            break;
                        }
                        // A null content is skipped rather than treated as an error. If every file
                        // is skipped, fileWritten stays true.
                        if (null != fileContent)
                        {
                            // This position is reported only for files actually downloaded, yet
                            // sum advances for skipped ones too.
                            this.NotifyProgress(progressMessage, 10 * totalLength, sum * 5);
                            fileWritten = this.DownloadFile(deviceAddress, this.actId, fileId, fileContent);
                            if (!fileWritten)
                                break;
                        }
                    }
                    sum++;
                }
                // The system is closed and reopened after the file transfer. Parameter writes
                // below run only if this reopen succeeds.
                this.CloseSystem(this.actId);
                connected = this.OpenSystemForDownload(deviceIds, deviceAddress, this.actId);

                // Both must hold: a failed file or a failed reopen skips all parameter writes and
                // the SCS restore.
                if (fileWritten & connected)
                {

                    this.NotifyProgress(progressMessage, 100, 80);

                    //Write SettingsParametersInOtherFiles parameters
                    IGroup settingFilesParamsGrp = this.deviceModel.GetGroup("SettingsParametersInOtherFilesGroup");
                    // The group's parameters are written on a thread-pool worker. WaitOne has no
                    // timeout, so this call returns only once the worker sets the event it
                    // receives in the state array.
                    if (settingFilesParamsGrp != null)
                    {
                        IList<IParameter> settingFilesParams = settingFilesParamsGrp.GetParameters();
                        AutoResetEvent writeEvent = new AutoResetEvent(false);
                        ThreadPool.QueueUserWorkItem(WriteParameters, new object[] { settingFilesParams, writeEvent });
                        writeEvent.WaitOne();
                    }

                    // Write ATV32OBParameterList tab parameters
                    IConfiguration systemCurrentConfig = this.systemDeviceBrick.ParametersManager.GetModel("Topology")
                        .GetConfiguration("System_Current").GetSubConfiguration("Drive_Current");
                    IAttribute driveStdModeAttrCurr =
                        systemCurrentConfig.GetParameter("Drive_Identification").GetAttribute("Drive_IsStandardMode");

                    IConfiguration systemNewConfig = this.systemDeviceBrick.ParametersManager.GetModel("Topology")
                        .GetConfiguration("System_New").GetSubConfiguration("Drive_New");
                    IAttribute driveStdModeAttrNew =
                        systemNewConfig.GetParameter("Drive_Identification").GetAttribute("Drive_IsStandardMode");

                    // The current configuration's standard-mode attribute wins when it has text.
                    // The new configuration is consulted only if the current one is null or empty.
                    bool showThisTab = false;
                    // The chained lookups assume that the sub-configuration, parameter and
                    // attribute exist along this path.
                    if (driveStdModeAttrCurr != null && !string.IsNullOrEmpty(driveStdModeAttrCurr.AsString()))
                    {
                        IAttribute optBrdNameAttr = systemCurrentConfig.GetSubConfiguration("ATV32OB_Current").GetParameter("ATV32OB_Identification").GetAttribute("ATV32OB_Name");
                        showThisTab = CheckIfOptionBoardParameterListTabExists(optBrdNameAttr);
                    }
                    else if (driveStdModeAttrNew != null && !string.IsNullOrEmpty(driveStdModeAttrNew.AsString()))
                    {
                        IAttribute optBrdNameAttr = systemNewConfig.GetSubConfiguration("ATV32OB_New").GetParameter("ATV32OB_Identification").GetAttribute("ATV32OB_Name");
                        showThisTab = CheckIfOptionBoardParameterListTabExists(optBrdNameAttr);
                    }



                    // The EtherNet group is written only when the option board name matches
                    // exactly. As above, the worker is waited on without a timeout.
                    if (showThisTab)
                    {
                        IGroup etherNetParamsGrp = this.deviceModel.GetGroup("EtherNetParametersGroup");
                        if (etherNetParamsGrp != null)
                        {
                            IList<IParameter> etherNetParams = etherNetParamsGrp.GetParameters();
                            AutoResetEvent writeEvent = new AutoResetEvent(false);
                            ThreadPool.QueueUserWorkItem(WriteParameters, new object[] { etherNetParams, writeEvent });
                            writeEvent.WaitOne();
                        }
                    }

                    this.NotifyProgress(progressMessage, 100, 90);

                    // The SCS value saved before the transfer is written back to the RAM
                    // configuration. This step is skipped if the RAM model has no SCS parameter.
                    if (null != this.deviceModel)
                    {
                        IConfiguration ramModel = this.deviceModel.GetConfiguration("RAM");
                        this.scsParam = ramModel.GetParameter("SCS");
                        if (null != this.scsParam)
                        {
                            // ChangeFrom takes this service as the origin of the change before the
                            // parameter is sent to the drive.
                            this.scsParam.GetAttribute("Value").ChangeFrom(this, oldscsValue);
                            this.WriteParameter(this.scsParam);
                        }
                    }

                    this.NotifyProgress(progressMessage, 100, 100);
                }
            }
            else
            {
                // An initial open that fails only raises a warning and reports failure. No file is
                // attempted.
                this.kernel.ServicesManager.NotifyError(ErrorLevel.Warning, Resources.ErrorDownload);
                fileWritten = false;
            }

            // Runs on every path, so the progress always ends at 100% and the system is closed. In
            // the success path this is the second close, matching the reopen above.
            this.NotifyProgress(progressMessage, 100, 100);
            this.CloseSystem(this.actId);

            // True only when every attempted file was written and the final reopen succeeded.
            return fileWritten && connected;
        }

        private bool CheckIfOptionBoardParameterListTabExists(IAttribute optionBoardNameAttr)
        {
            bool showThisTab = false;
            // A null attribute gives false. The comparison is ordinal and case-sensitive, so only
            // this exact name enables the EtherNet parameters.
            if (optionBoardNameAttr != null && optionBoardNameAttr.AsString().Equals("Modbus TCP - EtherNet IP"))
                showThisTab = true;
            return showThisTab;
        }
        #endregion

        /// <summary>
        /// Put the drive in solid communication mode.
        /// </summary>
        protected void ProtectionRelock(IDeviceBrick device)
        {
            // Relock recurses only into sub-devices that expose the relock service themselves. The
            // children of a sub-device without it are not visited.
            if (device.SynchronousServiceExists("ATV32ProtectionRelock"))
            {
                device.ExecuteSynchronousDeviceService("ATV32ProtectionRelock", null);
            }

            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                if (subDevice.SynchronousServiceExists("ATV32ProtectionRelock"))
                {
                    this.ProtectionRelock(subDevice);
                }
            }
        }

        /// <summary>
        /// Put the drive in non critical communication mode.
        /// </summary>
        protected object[] ProtectionUnlock(IDeviceBrick device, int currentAction)
        {
            // With no unlock service anywhere, the result defaults to { true }. Otherwise the
            // first device whose unlock failed decides the result, or the last one when all
            // succeeded.
            object[] result = new object[] { true };
            if (device.SynchronousServiceExists("ATV32ProtectionUnlock"))
            {
                result = device.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock", new object[] { currentAction });
            }

            // Unlike ProtectionRelock this does not recurse, so only direct sub-devices are
            // unlocked. Every one that has the service is still called after an earlier failure.
            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                if (subDevice.SynchronousServiceExists("ATV32ProtectionUnlock"))
                {
                    object[] subDeviceResult = subDevice.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock", new object[] { currentAction });
                    // Once result[0] is false it is kept. For example, parent true, child A false,
                    // child B true gives A's result.
                    result = (bool)result[0] ? subDeviceResult : result;
                }
            }

            return result;
        }
    }
}
