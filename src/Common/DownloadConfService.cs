/*
 * Base for configuration download services: it decides whether a transfer may run and pushes
 * configuration files to the system device through the transfer base class. BeforeExecute caches
 * the SCS parameter, firmware attribute and function manager. DoExecute then asks the ATV Logic
 * services whether a download is allowed, captures the current logic program, checks the
 * downgraded-communication and compatibility states, and hands off to the subclass's
 * LaunchDownload. TransfertDeviceConfiguration is a shared transfer path: pre-download parameters,
 * file list, filtered download with progress, then an AP11 rewrite on listed firmware versions.
 * ProtectionUnlock and ProtectionRelock walk a device and its sub-devices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Groups;

using ATV32DriveV1DeviceServices.Upload;
using ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes;

namespace ATV32DriveV1DeviceServices.Common
{
    public abstract class DownloadConfService : TransferService
    {
        #region Constants of the service

        /// <summary>
        /// Function name to call the display complexDialogBox.
        /// </summary>
        private const string _FunctionNameDisplayComplexDialogBox = "DisplayComplexDialogBox";
        /// <summary>
        /// Error message to display when we cannot get a functions manager brick
        /// The first parameter is the configuration name, the second one is the Id of the service.
        /// </summary>
        private const string _ErrorMsgCanNotGetAFunctionsManagerBrick = "{0}-{1} : can not get a functions manager brick";

        /// <summary>
        /// The attribute path to get the DowngradedCom state
        /// </summary>
        private const string DOWNGRADEDCOMPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";
        /// <summary>
        /// The attribute path to get the DowngradedMode state
        /// </summary>
        private const string DOWNGRADEDMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";
        /// <summary>
        /// The attribute path to get the CompatibilityMode state
        /// </summary>
        private const string COMPATIBILITYMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";
		
		/// <summary>
        /// The attribute path for accessing the FirstTimeDownload warning parameter
        /// </summary>
        private const string FIRST_DOWNLOAD_WARNING_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#FirstTimeDownload|ATB#value";
        /// <summary>
        /// The attribute path for accessing the Previous Download Compatibility mode warning parameter
        /// </summary>
        private const string PREV_DOWNLOAD_COMPTMODE_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#PrevDownloadComptMode|ATB#value";

        /// <summary>
        /// Logical addresses
        /// </summary>        
        private const byte DRIVE_SERIAL_NUMBER_ADDRESS = 0x80;
        private const int VSPE_INDEX = 2;
        /// <summary>
        /// Identification object address
        /// </summary>
        private const String GET_OBJECT = "ReadIdentificationObject";
        private const byte SYSTEM_DEVICE_ADD = 1;
        private const byte PORT_ID = 0;
        private const String ACTION_ID = "ReadObjectAction";
        #endregion

        private const string _DRIVE_LESS_MODE = "DRIVE_LESS";
        private const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";
        private const string _DRIVE_SUP_MODE = "DRIVE_SUP";
        private const string _NONE_MODE = "NONE";
        private readonly string serviceId = string.Empty;

        private ATV32DriveV1DeviceServices.Upload.FileId faultFile = new ATV32DriveV1DeviceServices.Upload.FileId();
        /// <summary>
        /// Firmware version strings, matched exactly against the drive firmware attribute. A
        /// successful transfer is followed by an AP11 rewrite only for these versions; any other
        /// version, or a missing attribute, skips that step.
        /// </summary>
        private List<String> softwareVersions = new List<string> { "V1.5IEXX", "V1.3IEXX", "V1.2IEXX" };

        private const string _NUTRAL_CMPT_MODE = "NUTRAL";
        private const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        private const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";
        private const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";
        private const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";

        private const string _CODParameter = "COD";
        private const string _COD2Parameter = "COD2";
        private const string _Value = "Value";
        private IAttribute _CODValue = null;
        private IAttribute _COD2Value = null;
        private IAttribute _CODCommonValue = null;
        private IAttribute _COD2CommonValue = null;

        /// <summary>
        /// File names that begin with this prefix are ATV Logic files. DownloadFiles treats them as
        /// supported even when the device model lacks them, and sends atvlogicFileBuffer instead of
        /// model content.
        /// </summary>
        private const string AtvlogicFileNameStart = "0.0.25.";
        /// <summary>
        /// DoExecute fills this before LaunchDownload runs, so the logic program sent is the one
        /// captured at the start of that execution. It stays null when the service is not
        /// registered or returns nothing, and a null buffer means the logic file is not sent.
        /// </summary>
        protected byte[] atvlogicFileBuffer;
		
		public const int _UserChoiceIndex = 0;
		
		/// <summary>
        /// Gui to display when a critical error occurred during the transfer.
        /// </summary>
        private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";
       
        #region Fields of the service
        protected ParametersManager.Architecture.ParametersManagerBrick environmentPm = null;
        /// <summary>
        /// Path of the CurrentUC attribute
        /// </summary>
        private const string currentUCPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";
        /// <summary>
        /// Path of the Firmware attribute
        /// </summary>
        private const string firmwarePath = "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version";
        /// <summary>
        /// Path of the Current Operation Label
        /// </summary>
        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        /// <summary>
        /// Cached current Operation information
        /// </summary>
        private StringAttribute currentOperationLabelAttribute;

        /// <summary>
        /// Current microprogram version on drive
        /// </summary>
        private IAttribute firmwareVersionAttribute;

        /// <summary>
        /// Current microprogram version.
        /// </summary>
        protected IAttribute currentUCAttribute;

        /// <summary>
        /// Action Id to call during downloading process
        /// </summary>
        protected string actId;

        /// <summary>
        /// The SCS parameter
        /// </summary>
        private IParameter scsParam;

        /// <summary>
        /// COD parameter
        /// </summary>
        private IParameter codParam;

        /// <summary>
        /// COD2 parameter
        /// </summary>
        private IParameter cod2Param;

        /// <summary>
        /// Attribute to access the FirstTimeDownload warning parameter
        /// </summary>
        private IAttribute firstTimeWarningAtt;

        /// <summary>
        /// Attribute to access the Previous Download Compatibility mode parameter
        /// </summary>
        private IAttribute prevDownloadComptModeAtt;
        #endregion

        /// <summary>
        /// The current-UC attribute and the status bar label are cached only when the base class
        /// has resolved a system device brick; otherwise both stay null.
        /// </summary>
        public DownloadConfService(string serviceId, string actionId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            this.serviceId = serviceId;

            this.actId = actionId;

            if (systemDeviceBrick != null)
            {
                currentUCAttribute = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(currentUCPath);
                currentOperationLabelAttribute = (StringAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            }
        }

        /// <summary>
        /// Function Manager specific atbs for invoking functions
        /// </summary>
        private DD.FM.Architecture.FunctionsManagerBrick functionManager;
        /// <summary>
        /// BeforeExecute formats this with the kernel domain id to find the function manager brick
        /// that shows error dialogs.
        /// </summary>
        private const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        /// <summary>
        /// Gets and inits all the needed parameters by the service.
        /// </summary>
        public override bool BeforeExecute()
        {
            // The base result is returned unchanged. The lookups below only fill caches: a
            // firmware attribute or function manager that is not found stays null, and later steps
            // skip the work that needs it.
            bool ret = base.BeforeExecute();

            if (deviceModel != null)
            {
                ParametersManager.Valorizations.Configurations.IConfiguration iconf = deviceModel.GetConfiguration("RAM");
                this.scsParam = iconf.GetParameter("SCS");
            }

            // When this brick is missing, firmwareVersionAttribute stays null, so the AP11 rewrite
            // after a transfer does not happen.
            ParametersManager.Architecture.ParametersManagerBrick iEnvPMBrick = this.kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(this.kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel");

            if (iEnvPMBrick != null)
            {
                this.firmwareVersionAttribute = iEnvPMBrick.GetElement(firmwarePath) as ParametersManager.Valorizations.Attributes.IAttribute;
            }

            if (this.kernel != null)
            {
                this.functionManager = this.kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(String.Format(cFunctionManagerBrickPath, this.kernel.DomainId));
            }
            return ret;
        }

        /// <summary>
        /// Executes all methods asked during the execution of the service. 
        /// Invoked by BasicActionService executed function
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            // Result to return
            object[] result = new object[] { false, null };
            // The go-ahead check comes first, so nothing is read or written when ATV Logic
            // refuses. In that case only Error1009 is shown, when a function manager exists, and
            // the result stays {false, null}.
            if ( ATVLogicCanDownload())
            {
                // This is captured before any transfer so DownloadFiles can send it in place of
                // logic files from the device model.
                atvlogicFileBuffer = AtvLogicGetCurrentProgram();
                // A downgraded link in download-only mode aborts with a critical error and no
                // transfer. AtvLogicAfterDownload still runs below, and result keeps its initial
                // false.
                if (DowngradedCom() && DowngradedMode() == _DOWNLOAD_ONLY_MODE)
                {
                    this.kernel.ServicesManager.NotifyError(ErrorLevel.Critical, ATV32DriveV1DeviceServices.Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION);
                }
                else
                {
                    string compatMode = CompatibilityMode();
                    // The compatibility question is asked only when communication is downgraded
                    // and the mode is not NUTRAL; with normal communication, LaunchDownload runs
                    // directly. Example: DowngradedCom true with mode DRIVE_INCONSISTENT makes
                    // ShowQuestionBox refuse, so this branch returns early.
                    if ((DowngradedCom() && compatMode != _NUTRAL_CMPT_MODE) && !this.ShowQuestionBox(this.serviceId, compatMode))
                    {
                        result[0] = false;
                        if (currentOperationLabelAttribute != null)
                        {
                            this.currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                        }
                        // This early return skips AtvLogicAfterDownload; the other paths through
                        // the allowed branch reach it.
                        return result;
                    }
                    else
                    {
                        // composition du service
                        result = LaunchDownload(arguments);
                    }
                }
                // A false value here forces result[0] to false even when the subclass reported
                // success, and that includes the case where the after-download service is not
                // registered. A null result from LaunchDownload is returned as is.
                bool finalReset = AtvLogicAfterDownload();
                if (result != null && finalReset == false)
                {
                    result[0] = false;
                }
            }
            else if (this.functionManager != null)
            {
                this.functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1009" });
            }
            return result;
        }

        /// <summary>
        /// Writes each parameter of the PreDownloadParameters group, in group order. Nothing is
        /// written when there is no device model or no such group.
        /// </summary>
        private void DownloadSomeParametersBeforeDownload()
        {
            if (deviceModel != null)
            {
                IGroup grp = deviceModel.GetGroup("PreDownloadParameters");
                if (grp != null)
                {
                    foreach (IParameter param in grp.GetParameters())
                    {
                        this.WriteParameter(param);
                    }
                }
            }
        }
        /// <summary>
        /// Sets the RAM copy of AP11 to 90, then writes it to the drive. Nothing happens when the
        /// RAM configuration or AP11 is absent.
        /// </summary>
        private void UpdateAP11Parameter()
        {
            if (deviceModel != null)
            {
                ParametersManager.Valorizations.Configurations.IConfiguration iconf = deviceModel.GetConfiguration("RAM");
                if (iconf != null)
                {
                    IParameter param = iconf.GetParameter("AP11");
                    if (param != null)
                    {
                        param.GetAttribute(_Value).ChangeFromString(this, "90");
                        Trace.WriteLine("AP11 parameter value before writing : " + param.GetAttribute(_Value).AsString());
                        this.WriteParameter(param);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the environment attribute on each call rather than caching it, so each of
        /// DoExecute's calls sees the current state. The path must resolve, because the attribute
        /// is used without a null check.
        /// </summary>
        private bool DowngradedCom()
        {
            IAttribute dwgradedCom = (IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDCOMPATH);
            return dwgradedCom.AsBoolean();
        }

        private string DowngradedMode()
        {
            IAttribute dwgradedMode = (IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDMODEPATH);
            return dwgradedMode.AsString();
        }

        private string CompatibilityMode()
        {
            IAttribute compatMode = (IAttribute)this.systemDeviceBrick.ExtraDataParametersManager.GetElement(COMPATIBILITYMODEPATH);
            return compatMode.AsString();
        }

        /// <summary>
        /// Returns whether the download may go on for the given compatibility mode. DRIVE_SUP and
        /// DRIVE_LESS proceed silently. DRIVE_INCONSISTENT shows Error1013 and refuses.
        /// DEVICE_INCONSISTENT shows a modal OK box with the title and the avoidance statement,
        /// then refuses. Any other string falls through the switch and returns true.
        /// </summary>
        public bool ShowQuestionBox(string currentServiceId, string compatibilityMode)
        {
            DialogBoxUtility.DialogBoxStyle style = DialogBoxUtility.DialogBoxStyle.OK;
            bool resultToReturn = true;
            IList<string> content = new List<string>();
            switch (compatibilityMode)
            {
                case _DRIVE_SUPR_CMPT_MODE:
                    resultToReturn = true;
                    break;
                case _DRIVE_INCONST_CMPT_MODE:
                    if (functionManager != null)
                    {
                        this.functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1013" });
                    }
                    resultToReturn = false;
                    break;
                case _DRIVE_LESS_CMPT_MODE:
                    resultToReturn = true;
                    break;
                case _DEVICE_INCONST_CMPT_MODE:
                    content.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_TITLE);
                    content.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_DOWNLOAD_AVOIDANCE_DEVICE_INCONST);

                    style = DialogBoxUtility.DialogBoxStyle.OK;
                    this.DisplayModalDialogBox("CompatConfirmationId", true, new object[] { content, style });
                    resultToReturn = false;
                    break;
            }
            return resultToReturn;
        }

        protected object[] TransfertDeviceConfiguration(object[] arguments)
        {
            // Returns {bool}, which is true only when a file list was found and each transferred
            // file succeeded. Pre-download parameters are written first, even when the file list
            // turns out to be null.
            object[] result = new object[] { false };

            //done independent of services exceptions
            DownloadSomeParametersBeforeDownload();

            Trace.WriteLine("Download: Transfer Files START");
            IList<FileId> fileIds = null;

            // A null list shows Error1004 and leaves result as {false}; an empty list still goes
            // to DownloadFiles.
            fileIds = GetListOfFiles(SYSTEM_DEVICE_ADD, actId);

            if (fileIds != null)
            {
                result[0] = DownloadFiles(fileIds, SYSTEM_DEVICE_ADD);
                if (!(Boolean)result[0])
                {
                    // A failed transfer shows the interruption danger screen modally, and the AP11
                    // rewrite is attempted only after success.
                    this.DisplayModalDialogBox(_TransferInterruptionDangerScreenGuiId, false, new object[] { false });
                }
                else
                {
                    Trace.WriteLine("AP11 parameter firmwareVersionAttribute : " );
                    if (this.firmwareVersionAttribute != null && softwareVersions.Contains(this.firmwareVersionAttribute.AsString()))
                    {
                        Trace.WriteLine("AP11 parameter firmwareVersionAttribute : " + this.firmwareVersionAttribute.AsString());
                        this.UpdateAP11Parameter();
                    }
                }
               
            }    
            else if (this.functionManager != null)
            {
                this.functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1004" });
            }
            Trace.WriteLine("Download: Transfer Files STOP");
            return result;
        }

        /// <summary>
        /// Copies RAM values into the EthernetIPParameters configuration. Each EIP parameter id is
        /// cut at its first underscore and the prefix names the RAM parameter, so DLA_EIP reads RAM
        /// parameter DLA. Each prefix must exist in RAM, since GetAttribute is called on the lookup
        /// result directly. Only the in-memory configuration changes, and nothing is written to the
        /// drive.
        /// </summary>
        private void UpdateEIPTEMPfromRAM()
        {
            if (deviceModel != null)
            {
                ParametersManager.Valorizations.Configurations.IConfiguration confRAM = deviceModel.GetConfiguration("RAM");
                ParametersManager.Valorizations.Configurations.IConfiguration confEIP = deviceModel.GetConfiguration("EthernetIPParameters");
                if (confRAM != null && confEIP != null)
                {
                    foreach (IParameter param in confEIP.GetParameters())
                    {
                        //Id will be like DLA_EIP
                        IAttribute ipParam = confRAM.GetParameter(param.Id.Split('_')[0]).GetAttribute(_Value);
                        if (ipParam != null)
                        {
                            param.GetAttribute(_Value).ChangeFrom(this,  ipParam.AsObject());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the filtered files between OpenSystemForDownload and CloseSystem, and returns true
        /// only if each file sent succeeded. The first failure stops the loop, whether reading the
        /// content throws or DownloadFile returns false. CloseSystem still runs once the system was
        /// opened. An empty filtered list opens and closes the system and returns true.
        /// </summary>
        private bool DownloadFiles(IList<FileId> fileIds, byte deviceAddress)
        {
            // Notifying progress tag is defined in the ATV32 GUI xml resources "GuiResources.xml"
            string descTag = resources.GetString("DownloadParameters");
            bool returnValue = true;

            IList<DeviceId> deviceIds = this.ComputeDeviceId();

            // This is the active configuration number. The Value must box an Int16, or the
            // unboxing cast throws, and files of this configuration are dropped by
            // GetFilesListToDownload.
            Int16 cnf = (Int16)this.cnfsParam.GetAttribute("Value").AsObject();

            IList<FileId> filesToDownload = this.GetFilesListToDownload(cnf, fileIds);

            // Number of files to download
            UInt32 maxCount = (UInt32)filesToDownload.Count;
            // The progress bar starts at 1 of 100 before opening; the later calls use the real
            // file count.
            NotifyProgress(descTag, 100, 1);

            if (OpenSystemForDownload(deviceIds, deviceAddress, actId))
            {
                UInt32 count = 1;

                foreach (FileId fileId in filesToDownload)
                {
                    string fileName = fileId.ToString();
                    string csvVersion = string.Empty;

                    // A file is sent only if the device model has V1 content for it or it is an
                    // ATV Logic file. Unsupported files are traced and skipped, but they still
                    // advance the progress count.
                    if (deviceModel.FileExists(fileName, "V1") || fileName.StartsWith(AtvlogicFileNameStart))
                    {
                        csvVersion = "V1";
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("File " + fileName + " currently not supported.");
                    }

                    if (!string.IsNullOrEmpty(csvVersion))
                    {
                        System.Diagnostics.Trace.WriteLine("File " + fileName + " supported.");

                        byte[] fileBuffer = null;
                        try
                        {
                            if (fileName.StartsWith(AtvlogicFileNameStart))
                            {
                                fileBuffer = this.atvlogicFileBuffer;
                            }
                            else
                            {
                                fileBuffer = deviceModel.GetFileContent(fileName, csvVersion);
                            }
                        }
                        //We catch this exception because Method Usage gives us error else
                        catch (System.Exception)
                        {
                            returnValue = false;
                            break;
                        }

                        // A null buffer, such as an absent logic program, is not sent, and neither
                        // are the two files named here; both still count toward progress.
                        if (fileBuffer != null &&
                            fileName != "0.0.8.0" &&
                            fileName != "0.0.8.1")
                        {
                            returnValue = DownloadFile(deviceAddress, actId, fileId, fileBuffer);
                            if (!returnValue)
                            {
                                break;
                            }
                        }
                    }
                    // Progress is reported after each file as count of maxCount, so three files
                    // give 1/3, 2/3 and 3/3. A break skips this call for the failing file.
                    NotifyProgress(descTag, maxCount, count);
                    count++;
                }

                CloseSystem(actId);
                if (returnValue)
                {
                    Trace.WriteLine("CNFS Value:" + cnf);
                }
            }
            else
            {
                // When the system cannot be opened, a medium error is reported and no file is
                // sent.
                kernel.ServicesManager.NotifyError(ErrorLevel.Medium, resources.GetString("ErrorDownload"));
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Keeps the input order. In single-configuration mode, CONF1 and CONF2 files are dropped.
        /// Then any file whose configuration id, as an int, equals the active configuration is
        /// dropped too, so the active configuration's file is not sent. Example: when the active
        /// value equals (int)CONF2, a CONF2 file is skipped, and a CONF1 file is sent unless
        /// single-configuration mode is on.
        /// </summary>
        private IList<FileId> GetFilesListToDownload(Int16 activeConfId, IList<FileId> initialFileIds)
        {
            IList<FileId> filesListToReturn = new List<FileId>();

            // Info about current conf
            bool isInOneConffMode = IsInOneConffMode();

            foreach (FileId fileIdToCheck in initialFileIds)
            {
                string fileName = fileIdToCheck.ToString();

                CONFID confIdToCheck = GetFileConfId(fileIdToCheck);

                if (isInOneConffMode)
                {
                    if (confIdToCheck == CONFID.CONF1 || confIdToCheck == CONFID.CONF2)
                    {
                        Trace.WriteLine("Optim: File " + fileName + " not transferred: monoconf");
                        continue;
                    }
                }

                if ((int)confIdToCheck != activeConfId)
                {
                    Trace.WriteLine("Optim: File " + fileName + " transferred");
                    filesListToReturn.Add(fileIdToCheck);
                }
                else
                {
                    // Current conf, so we don't transfer it
                    Trace.WriteLine("Optim: File " + fileName + " not transferred: activeconf");
                }
            }

            return filesListToReturn;
        }

        /// <summary>
        /// Executes the check step to know either if the current operation can be executed or not.
        /// For example before downloading a conf into the drive you have to check if you are not in uploading operation.
        /// </summary>
        protected bool ATVLogicCanDownload()
        {
            // This defaults to false, so a missing ATVLogicCanDownloadService blocks the download.
            // When the service is registered, its first result must be a bool.
            bool ret = false;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("ATVLogicCanDownloadService"))
            {
                object[] results = this.kernel.ServicesManager.ExecuteInternalService("ATVLogicCanDownloadService", null);
                ret = (bool)results[0];
            }
            return ret;
        }

        protected byte[] AtvLogicGetCurrentProgram()
        {
            // Returns null when the service is not registered or reports no program; otherwise the
            // first result is cast to a byte array.
            byte[] logicFileBuffer = null;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicGetCurrentProgramService"))
            {
                object[] results = this.kernel.ServicesManager.ExecuteInternalService("AtvLogicGetCurrentProgramService", null);
                if (results[0] != null)
                {
                    logicFileBuffer = (byte[])results[0];
                }
            }
            return logicFileBuffer;
        }

        protected bool AtvLogicAfterDownload()
        {
            // This defaults to false when the service is not registered, which DoExecute turns
            // into a failed result even after a good transfer.
            bool ret = false;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicAfterDownloadService"))
            {
                object[] results = this.kernel.ServicesManager.ExecuteInternalService("AtvLogicAfterDownloadService", null);
                ret = (bool)results[0];
            }
            return ret;
        }
		
		/// <summary>
        /// Executes the unlock protection step on a device and all its sub devices using the ATV32PortectionUnlockService.
        /// </summary>
        /// <param name="device">The device to execute the unlock protection service.</param>
        /// <param name="currentAction">Indicator of the current operation type. 1 for uploading and 0 for downloading.</param>
        /// <returns>Default object[] {true} or the object array result of the ProtectionUnlock if it failed.</returns>
        protected object[] ProtectionUnlock(IDeviceBrick device, int currentAction)
        {
            // Starting from {true} means a device tree without an unlock service reports success.
            // Only the device and its direct sub-devices are visited, not deeper levels.
            object[] ret = new object[] { true };
            if (device.SynchronousServiceExists("ATV32ProtectionUnlock"))
            {
                ret = device.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock", currentAction);
            }

            // Every sub-device runs the unlock, but once one has failed, that failure is the
            // result returned.
            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                if (subDevice.SynchronousServiceExists("ATV32ProtectionUnlock"))
                {
                    object[] subDeviceResult = subDevice.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock", currentAction);
                    ret = (bool)ret[0] ? subDeviceResult : ret;
                }
            }

            return ret;
        }

        /// <summary>
        /// Executes the relock protection step on a device and all its sub devices using the ATV32PortectionRelockService.
        /// </summary>
        /// <param name="device">The device to execute the relock service</param>
        protected void ProtectionRelock(IDeviceBrick device)
        {
            // Relocks depth-first: first the device, then each sub-device that has the relock
            // service, recursing into that sub-device's own children. A sub-device without the
            // service is skipped together with everything below it, and the relock results are
            // ignored.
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

        #region abstract methods

        /// <summary>
        /// DoExecute calls this only after the ATV Logic and compatibility checks pass. The array
        /// it returns becomes the service result, and index 0 is read as the success flag.
        /// </summary>
        protected abstract object[] LaunchDownload(object[] arguments);

        #endregion
    }
}
