/*
 * Reads a drive's configuration into the device model and then brings dependent state in line with
 * it. BeforeExecute resolves the bricks, parameter lists, file ids and attributes that the later
 * steps share. DoExecute checks the link, the logic-program service and the compatibility mode,
 * then calls the subclass's LaunchUpload. TransfertDeviceConfiguration and UploadFiles are the
 * protected reading routine offered to it: pre-upload parameters, the chosen files and post-upload
 * parameters are read while consistency checks are held off, and then the oscilloscope settings
 * are rebuilt. DoExecute applies the logic-program bytes that UploadFiles leaves in a field.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Resources;
using System.Security.Permissions;
using ATV32DriveV1DeviceServices.Upload;
using ATV32ParametersManager;
using DD.FM;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using ArchitectureLayer.Services;
using High = Tools.Trace.High;
using Int16EnumAttribute = ParametersManager.Valorizations.Attributes.Enum.Int16EnumAttribute;
using Int16MixedAttribute = ParametersManager.Valorizations.Attributes.Mixed.Int16MixedAttribute;
using System.Linq;
using System.Diagnostics;
using ScopeGUI;

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// UploadConfService...
    /// </summary>
    public abstract class UploadConfService : TransferService
    {

        #region Constants
        /// <summary>
        /// DowngradedCom, DowngradedMode and CompatibilityMode read these extra-data paths again on
        /// every call, so each check sees the current state.
        /// </summary>
        private const String DOWNGRADEDCOMPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";
        private const String DOWNGRADEDMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";
        private const String COMPATIBILITYMODEPATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";
        /// <summary>
        /// These are the warning-state attributes: the first-time flag, the compatibility mode seen
        /// at the last check, and the ignored flag. IsFirstTimeWarning and the two setters use
        /// them.
        /// </summary>
        private const string FIRST_UPLOAD_WARNING_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#FirstTimeUpload|ATB#value";
        private const string PREV_UPLOAD_COMPTMODE_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#PrevUploadComptMode|ATB#value";
        private const string IS_WARNING_IGNORED_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#IsWarningIgnored|ATB#value";

        /// <summary>
        /// These are values of the downgraded-mode attribute. DoExecute aborts on
        /// _DOWNLOAD_ONLY_MODE, and PostUpload skips the V1.3 parameters only in _DRIVE_LESS_MODE.
        /// ShowQuestionBox uses two of these as case labels because their text equals the matching
        /// compatibility-mode values.
        /// </summary>
        private const string _DRIVE_LESS_MODE = "DRIVE_LESS";
        private const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";
        private const string _DRIVE_SUP_MODE = "DRIVE_SUP";
        private const string _NONE_MODE = "NONE";
        //compatibility mode

        private const string _NUTRAL_CMPT_MODE = "NUTRAL";
        /// <summary>
        /// These are values of the compatibility-mode attribute. With _NUTRAL_CMPT_MODE, DoExecute
        /// shows no dialog. _DEVICE_INCONST_CMPT_MODE also resets the model to factory settings
        /// before the upload.
        /// </summary>
        private const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        private const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";
        private const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";
        private const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";
        /// <summary>
        /// These are the arguments of the identification read in GetUShortValues. The object
        /// address is sent to ReadIdentificationObject, and VSPE_INDEX picks the word of the reply
        /// that GetDeviceFirmwareVersion formats.
        /// </summary>
        private const byte DRIVE_SERIAL_NUMBER_ADDRESS = 128;
        private const int VSPE_INDEX = 2;
        private const String GET_OBJECT = "ReadIdentificationObject";
        private const byte SYSTEM_DEVICE_ADD = 1;
        private const byte PORT_ID = 0;
        private const String ACTION_ID = "ReadObjectAction";
        /// <summary>
        /// These element paths and group names are resolved through the kernel's elements provider
        /// and the parameter model named MODEL_ID. UploadFiles reads the refresh group after every
        /// upload, and reads the Profinet group only when the option board name reads Profinet.
        /// </summary>
        private const string BRICK_PATH = "ATV32#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string PARAMETER_VALUES_TO_UPDATE_FROM_DRIVE_GROUP = "ParameterValuesToUpdateFromDrive";
        private const string PROFINET_MONITORING_GROUP = "ProfinetMonitoringParameters";
        private const string MODEL_ID = "DeviceParameters";
        /// <summary>
        /// This is the displayed firmware version of the current drive. After a successful upload,
        /// TransfertDeviceConfiguration writes AP11 when this text is one of softwareVersions.
        /// </summary>
        private const string firmwareDisplayedVersionPath = "MDL#Topology|CFG#System_Current|CFG#Drive_Current|PRM#Drive_Identification|ATB#Drive_Displayed Version";
        private IAttribute firmwareVersionAttribute;

        /// <summary>
        /// These texts equal the names of the TriggerMode members. UpdateOscilloscopeParameters
        /// writes those names to the SelectedMode attributes through ToString.
        /// </summary>
        public const string TRIGGER_MODE_AUTO = "Auto";
        public const string TRIGGER_MODE_SINGLE = "Single";
        public const string TRIGGER_MODE_START_STOP = "StartStop";

        protected string actId;

        protected bool isFirstTime = true;

        /// <summary>
        /// When updateScopeDataWhileRefresh is false, a failed upload shows no interruption screen
        /// and UploadFiles leaves the oscilloscope settings alone. When
        /// updateAtvLogicDataWhileRefresh is false, UploadFiles sets the program size to 0, so the
        /// logic files are skipped and DoExecute goes to ClearAtvLogicProgramIfExists.
        /// </summary>
        protected bool updateScopeDataWhileRefresh = true;
        protected bool updateAtvLogicDataWhileRefresh = true;

        private readonly GUIDeviceLibrary.SafetyPopup.SafetyMessages m_safetyMsgs = new GUIDeviceLibrary.SafetyPopup.SafetyMessages();

        /// <summary>
        /// InitializaParameters loads these raw id buffers into faultFile and scopeFile through
        /// FromBuffer, before their details are set.
        /// </summary>
        private readonly byte[] faultFileBuffer = new byte[] { 0, 0, 0, 0x02 };
        private readonly string serviceId = string.Empty;
        private readonly FileId faultFile = new FileId();
        private readonly byte[] scopeFileBuffer = new byte[] { 18, 0, 0, 0 };
        private readonly FileId scopeFile = new FileId();
        private byte[] scopeDataFromDrive;
        private MsgBt msgButtonStatusForScopeDataUpload = (MsgBt)4;
        /// <summary>
        /// This is the text form of the fault file id. GetFilesListToUpload compares each id's
        /// string with it to keep that file in every upload.
        /// </summary>
        const string faultFileName = "0.0.0.2";
        /// <summary>
        /// InitializaParameters builds these parameter lists. PreUpload and PostUpload read them
        /// through ReadNonConsecutiveParameters. The pre-upload list also gets the five
        /// configuration parameters appended to it.
        /// </summary>
        IList<IParameter> preUploadParamList;
        IList<IParameter> postUploadParamList;
        IList<IParameter> safetyParamList;
        IAttribute firstTimeWarningAtt;
        IAttribute prevUploadComptModeAtt;
        IAttribute isWarningIgnoredAtt;
        ParametersManagerBrick pmBrick;
        private const String VALUE = "Value";
        string VALUE_ATTRIBUTE = "Value";
        IAttribute currentSelectedOptionBoard;


        /// <summary>
        /// PostUpload appends this group's parameters to the post-upload list unless the drive is
        /// in drive-less mode. The field is null when the device model has no group of that name,
        /// and then nothing is appended.
        /// </summary>
        IGroup postUploadParamGroupForV1_3;

        /// <summary>
        /// atvlogicFileBuffer holds the bytes of the logic-program file read by the last
        /// UploadFiles call, or null when none was read. atvLogicFileSize holds the program size
        /// read from bnsParameter. DoExecute uses these two values to choose between setting and
        /// clearing the program.
        /// </summary>
        byte[] atvlogicFileBuffer = null;
        private int atvLogicFileSize;
        /// <summary>
        /// This is the id prefix of the logic-program files. These files count as V1 even when the
        /// device model has no V1 entry, and their data goes to atvlogicFileBuffer instead of the
        /// model.
        /// </summary>
        const string AtvlogicFileNameStart = "0.0.25.0";
        const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";

        /// <summary>
        /// InitializaParameters stores the current use-case attribute at this path into i_ucStatus.
        /// </summary>
        const string currentUCPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";

        /// <summary>
        /// After a successful upload, a drive whose displayed firmware text is in this list gets 90
        /// written to the RAM parameter AP11.
        /// </summary>
        List<string> softwareVersions = new List<string> { "V1.5IEXX", "V1.3IEXX", "V1.2IEXX" };

        const string firmwarePath = "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version";

        /// <summary>
        /// This is the option board name in the temporary topology, read into
        /// currentSelectedOptionBoard. The text Profinet adds the Profinet monitoring read to
        /// UploadFiles.
        /// </summary>
        const string OptionBoardTempName = "MDL#Topology|CFG#System_Temp|CFG#Drive_Temp|CFG#ATV32OB_Temp|PRM#ATV32OB_Identification|ATB#ATV32OB_Name";

        List<string> EthernetParametersList = new List<string>();

        IParametersManagerPort extrDataParametersManager;

        FunctionsManagerBrick functionManager;

        /// <summary>
        /// This is the format string of the function-manager brick path. BeforeExecute fills the
        /// placeholder with the kernel's domain id. That brick shows the error panels, and every
        /// use of it here checks it for null first.
        /// </summary>
        const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        /// <summary>
        /// UpdateLogicalAddressOfScopeParameters rebuilds these tables on each oscilloscope update.
        /// logicalAddressAndParamDic maps a Modbus address to the Id of the RAM parameter at that
        /// address, or to an empty Id when none matched. scopeParamAndLoicalAddressDic maps a scope
        /// parameter name to the address it holds. modbusAddress is only scratch for that rebuild.
        /// </summary>
        private Dictionary<ushort, string> logicalAddressAndParamDic;
        private Dictionary<string, ushort> scopeParamAndLoicalAddressDic;
        private ushort modbusAddress;
        #endregion

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public UploadConfService(string serviceId, string actionId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            //Saving of the informations related to serviceId and Action Id
            this.serviceId = serviceId;
            actId = actionId;
        }
        #endregion

        /// <summary>
        /// Launches the upload of the device configuration.
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        protected abstract object[] LaunchUpload(object[] arguments);

        #region Service Behaviour

        /// <summary>
        /// BeforeExecute
        /// </summary>
        /// <returns></returns>
        public override bool BeforeExecute()
        {
            // The base result is returned unchanged. The lookups below do not change it, but any
            // exception they raise propagates out of BeforeExecute.
            bool executionStatus = base.BeforeExecute();
            
            this.InitializaParameters();

            if (this.kernel != null)
            {
                // The function manager stays null when the kernel is null. Every use of it in this
                // class is guarded, so in that case error panels are simply not shown.
                this.functionManager = this.kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(UploadConfService.cFunctionManagerBrickPath, kernel.DomainId));
            }

            
            return executionStatus;
        }

        /// <summary>
        /// Resolves everything the upload steps share, so it must run before DoExecute, as
        /// BeforeExecute arranges. It dereferences systemDeviceBrick and this.kernel near its end,
        /// so both must be set by then.
        /// </summary>
        private void InitializaParameters() {
            this.faultFile.FromBuffer(faultFileBuffer, 0);

            if (this.systemDeviceBrick != null)
            {
                this.extrDataParametersManager = systemDeviceBrick.ExtraDataParametersManager;

                this.i_ucStatus = (IAttribute)this.extrDataParametersManager.GetElement(currentUCPath);
            }
            // These are the detail names expected for each file kind. The generic list goes to the
            // fault file and the drive list goes to the scope file.
            string[] expectedCommonDetails = ATV32DriveV1DeviceServices.Common.Details.Generic.AllExpectedDetails;
            String[] expectedDetails = ATV32DriveV1DeviceServices.Common.Details.Drive.AllExpectedDetails;
        
            ATV32DriveV1DeviceServices.Upload.Details.DetailList expectedCommonDetailsList = new ATV32DriveV1DeviceServices.Upload.Details.DetailList(expectedCommonDetails);
            ATV32DriveV1DeviceServices.Upload.Details.DetailList expectedDetailsList = new ATV32DriveV1DeviceServices.Upload.Details.DetailList(expectedDetails);

            // SetDetails and CreateFromDataTable may throw ArgumentException. The exception is
            // only traced and the rest of the method still runs. However, the calls after the
            // failing one in this block are skipped, so a later file may be left without details.
            try
            {
                scopeFile.FromBuffer(this.scopeFileBuffer, 0);
                scopeFile.SetDetails(protocolsManager.CurrentPhysicalProtocolId, expectedDetailsList);
                scopeFile.CreateFromDataTable();
                faultFile.SetDetails(protocolsManager.CurrentPhysicalProtocolId, expectedCommonDetailsList);
                faultFile.CreateFromDataTable();
            }
            catch (ArgumentException argEx)
            {
                Tools.Trace.Error(High.PROTOCOL_SERVICES, argEx.ToString());
            }

            if (this.deviceModel != null)
            {
                this.deviceModel.GetConfiguration(ParameterConfigurationConstants.CONFIG_RAM_VALUE);

                IGroup safetyParamGroup = this.deviceModel.GetGroup(ATV32DriveV1DeviceServices.Properties.Resources.SAFETY_PARAMGROUPNAME);
                safetyParamList = safetyParamGroup.GetParameters();

                IGroup preUploadParamGroup = this.deviceModel.GetGroup(ATV32DriveV1DeviceServices.Properties.Resources.PREUPLPARAMGROUPNAME);

                if (preUploadParamGroup != null)
                {
                    // Appending the five configuration parameters makes PreUpload read them. This
                    // matters for cnfsParam, which UploadFiles reads as the active configuration
                    // id right after PreUpload and before it chooses the files.
                    preUploadParamList = preUploadParamGroup.GetParameters();
                    preUploadParamList.Add(this.cnfsParam);
                    preUploadParamList.Add(this.chmParam);
                    preUploadParamList.Add(this.cnf1Param);
                    preUploadParamList.Add(this.cnf2Param);
                    preUploadParamList.Add(this.cgtyParam);
                }

                IGroup postUploadParamGroup = this.deviceModel.GetGroup(ATV32DriveV1DeviceServices.Properties.Resources.POSTUPLPARAMGROUPNAME);
               
                if (postUploadParamGroup != null)
                {
                    postUploadParamList = postUploadParamGroup.GetParameters();
                }
                this.postUploadParamGroupForV1_3 = this.deviceModel.GetGroup("PostUploadParametersGroupForV1.3");
            }
            // This is the drive's parameter model brick. DoExecute uses it for the factory reset,
            // and UploadFiles uses it to reach the refresh and Profinet groups.
            pmBrick = this.systemDeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(BRICK_PATH);

            this.currentSelectedOptionBoard = this.systemDeviceBrick.ParametersManager.GetAttribute(UploadConfService.OptionBoardTempName);

            ParametersManagerBrick systemParametersBrick = this.kernel.ElementsProvider.GetElement<ParametersManagerBrick>(this.kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ParameterModel");

            if (systemParametersBrick != null)
            {
                // The attribute stays null when the system brick or element is missing or is not
                // an IAttribute. TransfertDeviceConfiguration then skips the AP11 update.
                this.firmwareVersionAttribute = systemParametersBrick.GetElement(UploadConfService.firmwareDisplayedVersionPath) as IAttribute;
            }
        }


        /// <summary>
        /// DoExecute
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            // This is the default result for the paths that never reach LaunchUpload: the
            // logic-program service refusing, or download-only mode.
            object[] returnValue = new object[] { false, null };

            bool updateAtVLogicData = false;

            //First check if communication is established with the drive
            
            if (!systemDeviceBrick.ProtocolsManager.IsInTimeout())
            {
                // The logic-program service can veto the whole operation. In that case the
                // two-element false result is returned and no further step runs.
                if (this.ATVLogicCanUpload())
                {
                    // Download-only downgraded communication reports an error and skips the
                    // upload. It still goes through the logic-program steps below, with the result
                    // left false.
                    if (DowngradedCom() && DowngradedMode() == _DOWNLOAD_ONLY_MODE)
                    {
                        kernel.ServicesManager.NotifyError(ErrorLevel.ERR_EVENT, ATV32DriveV1DeviceServices.Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION);
                    }
                    else
                    {
                        // The mode is read here for the factory-reset check. The condition and the
                        // dialog below read it again.
                        string compatibilityMode = CompatibilityMode();
                        if (DowngradedCom() && CompatibilityMode() != _NUTRAL_CMPT_MODE)
                        {
                            // ShowQuestionBox refuses only in the drive-inconsistent case. A
                            // refusal returns at once, so the factory reset, the upload and the
                            // logic-program steps do not run.
                            if (!ShowQuestionBox(serviceId, CompatibilityMode()))
                            {
                                returnValue[0] = false;
                                return returnValue;
                            }
                        }
                        //#72120
                        if (compatibilityMode == UploadConfService._DEVICE_INCONST_CMPT_MODE)
                        {
                            // When the device model is inconsistent with the drive, the model
                            // values are reset to factory settings before reading. Consistency
                            // checks are off during the reset, and the finally block turns them
                            // back on even if the reset throws. If DisableConsistency returns
                            // false, no reset happens.
                            if (this.pmBrick is ATV32ParametersManagerBrick)
                            {
                                ATV32ParametersManagerBrick atv32ParametersManagerBrick = (ATV32ParametersManagerBrick)this.pmBrick;

                                if (atv32ParametersManagerBrick.DisableConsistency())
                                {
                                    try
                                    {
                                        //#72120 : Reset to facory setting if device incompatible with PC DTM
                                        atv32ParametersManagerBrick.ResetToFactorySettings();
                                    }
                                    finally
                                    {
                                        atv32ParametersManagerBrick.EnableConsistency();
                                    }
                                }
                            }
                        }
                        //Launch the upload
                        returnValue = LaunchUpload(arguments);

                    }
                    // This chooses the logic-program step from what UploadFiles left. Size 0 with
                    // no bytes means the drive has no program, so any program in the model is
                    // removed. Bytes present become the current program. A non-zero size with no
                    // bytes counts as failure, for example when reading stopped before that file.
                    updateAtVLogicData = (atvLogicFileSize == 0 && atvlogicFileBuffer == null) ? ClearAtvLogicProgramIfExists(): 
                        atvlogicFileBuffer != null ? this.AtvLogicSetCurrentProgram(atvlogicFileBuffer) : false;
                    
                    // Either logic-program step failing turns a successful result false. A null
                    // result from LaunchUpload passes through untouched.
                    if (returnValue != null && !updateAtVLogicData)
                    {
                        returnValue[0] = false;
                    }
                    // The after-upload service runs even when the previous step failed, and its
                    // result is applied the same way.
                    updateAtVLogicData = this.AtvLogicAfterUpload();

                    if (returnValue != null && !updateAtVLogicData)
                    {
                        returnValue[0] = false;
                    }

                }
            }
            else
            {
                returnValue = new object[] { false };
            }
            return returnValue;
        }

        /// <summary>
        /// Sets if the warning has been ignored.
        /// </summary>
        /// <param name="isWarningIgnored">True, the warning has been ignored</param>
        private void SetWarningIgnored(bool isWarningIgnored)
        {
            // Fetches the ignored-flag attribute on first use and keeps it for later calls. The
            // attribute must exist at that path.
            if (this.isWarningIgnoredAtt == null)
            {
                isWarningIgnoredAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(IS_WARNING_IGNORED_PATH);
            }
            isWarningIgnoredAtt.ChangeFrom(this, isWarningIgnored);
        }

        /// <summary>
        /// Returns if first time warning has been detected.
        /// </summary>
        /// <returns>True, first time warning shows up</returns>
        private bool IsFirstTimeWarning()
        {  
            // Both attributes are read again on every call. When the recorded compatibility mode
            // differs from the current one, the warning is re-armed and its ignored flag cleared,
            // and then the new mode is recorded. Example: recorded NUTRAL and current DRIVE_SUP
            // give first-time true and ignored false, and DRIVE_SUP is stored.
            prevUploadComptModeAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(PREV_UPLOAD_COMPTMODE_PATH);

            string compatMode = CompatibilityMode();

            // to handle the behaviour of different warning messages with respect to compatibility Mode.
            if (prevUploadComptModeAtt.AsString() != compatMode)
            {
                SetFirstTimeWarning(true);
                SetWarningIgnored(false);
                prevUploadComptModeAtt.ChangeFromString(this, compatMode);
            }

            firstTimeWarningAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(FIRST_UPLOAD_WARNING_PATH);
            return firstTimeWarningAtt.AsBoolean();
        }

        /// <summary>
        /// Sets if first time warning has been detected.
        /// </summary>
        /// <param name="isFirstTime">True, first time warning shows up</param>
        private void SetFirstTimeWarning(bool isFirstTime)
        {
            // Fetches the first-time attribute on first use and keeps it. IsFirstTimeWarning
            // refreshes the same field.
            if (this.firstTimeWarningAtt == null)
            {
                firstTimeWarningAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(FIRST_UPLOAD_WARNING_PATH);
            }
            firstTimeWarningAtt.ChangeFrom(this, isFirstTime);
        }

        /// <summary>
        /// To get firmware version of the drive
        /// </summary>
        /// <returns>string</returns>
        private string GetDeviceFirmwareVersion()
        {
            // Reads the identification object and formats the word at index VSPE_INDEX as a
            // version text.
            ushort[] returnValues = GetUShortValues(DRIVE_SERIAL_NUMBER_ADDRESS);
            return (FormatVersionToString(returnValues[VSPE_INDEX]));

        }
        /// <summary>
        /// To get the DTM firmware version
        /// </summary>
        /// <returns></returns>
        private string GetDTMFirmwareVersion()
        {
            // This returns the firmware version text held by the temporary drive identification in
            // the model, not the one read live from the drive.
            return ((IAttribute)systemDeviceBrick.ParametersManager.GetElement(firmwarePath)).AsString();
        }

        /// <summary>
        /// Reads one identification object from the drive and returns its data as big-endian words.
        /// It returns null when the connection cannot be opened. It returns a one-element zero
        /// array when the read fails or its data cannot be converted. When connecting succeeds but
        /// the lock is refused, only the connection is closed.
        /// </summary>
        private ushort[] GetUShortValues(byte address)
        {
            ushort[] returnValue = null;
            object[] objProt = this.protocolsManager.Connect();
            if (objProt != null && objProt.Length > 0 && (bool)objProt[0] && this.protocolsManager.LockProtocol())
            {
                try
                {
                    object[] objStart = this.protocolsManager.ExecuteCommunicationService(GET_OBJECT, new object[] { SYSTEM_DEVICE_ADD, PORT_ID, ACTION_ID, address, (byte)0x01 });

                    // The reply must be exactly {true, object[]}. The bytes are taken from the
                    // second element of that inner array.
                    if (objStart != null && objStart.Length == 2 && (bool)objStart[0]
                        && objStart[1].GetType() == typeof(object[]))
                    {
                        try
                        {
                            object[] tempObject = (object[])objStart[1];
                            returnValue = ByteToShort((byte[])tempObject[1]);
                        }
                        catch (Exception)
                        {
                            // A payload that is missing or is not a byte array gives a single zero
                            // word instead of an exception. An empty or odd-length payload, for
                            // which ByteToShort returns null, gets the same result below.
                            returnValue = new ushort[1];
                        }
                    }
                    if (returnValue == null)
                    {
                        returnValue = new ushort[1];
                    }
                }
                finally
                {
                    // The lock and the connection taken above are given back here even when the
                    // read throws.
                    this.protocolsManager.ReleaseProtocolLock();
                    this.protocolsManager.Disconnect();
                }
            }
            else if (objProt != null && objProt.Length > 0 && (bool)objProt[0])
            {
                this.protocolsManager.Disconnect();
            }
            return returnValue;
        }


        /// <summary>
        /// Builds the text from the four nibbles of the word, high byte first, each printed as one
        /// hex digit. Example: 0x1502 has high byte 0x15 and low byte 0x02, giving V1.5IE02. A
        /// nibble of 10 shows as A.
        /// </summary>
        public string FormatVersionToString(ushort productVersionCoupled)
        {
            byte minor = GetMostSignificantByte(productVersionCoupled);
            byte major = GetLeastSignificantByte(productVersionCoupled);

            byte minorLSB = (byte)(minor >> 4);
            byte minorMSB = (byte)(minor & 0x0F);
            byte majorLSB = (byte)(major >> 4);
            byte majorMSB = (byte)(major & 0x0F);

            return "V" + minorLSB.ToString("X") + "." + minorMSB.ToString("X") + "IE" + majorLSB.ToString("X") + majorMSB.ToString("X");
        }

        /// <summary>
        /// Returns the low byte of the word; for example, 0x1502 gives 0x02.
        /// </summary>
        public byte GetLeastSignificantByte(UInt16 code)
        {
            return (byte)(code & 0xFF);
        }



        /// <summary>
        /// Returns the high byte of the word; for example, 0x1502 gives 0x15.
        /// </summary>
        public byte GetMostSignificantByte(UInt16 code)
        {
            return (byte)((code >> 8) & 0xFF);
        }

        /// <summary>
        /// Function to Convert byte array to short array
        /// </summary>
        /// <param name="bytesArray">byte[]</param>
        /// <returns>short[]</returns>
        public ushort[] ByteToShort(byte[] bytesArray)
        {
            ushort[] returnvalue = null;
            if (bytesArray.Length != 0 && bytesArray.Length % 2 == 0)
            {
                // Two bytes per short
                int arraySize = bytesArray.Length / 2;
                returnvalue = new ushort[arraySize];

                for (int i = 0; i < arraySize; ++i)
                {
                    returnvalue[i] = GetWord(bytesArray[i * 2], bytesArray[i * 2 + 1]);
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// Combines two bytes big-endian; for example, GetWord(0x12, 0x34) is 0x1234.
        /// </summary>
        protected static ushort GetWord(byte firstByte, byte secondByte)
        {
            return (ushort)((firstByte << 8) | secondByte);
        }

        /// <summary>
        /// Tells the user about a compatibility mode and returns whether the upload may go on. Only
        /// the drive-inconsistent mode returns false, after showing error panel Error1014 with a
        /// download link when the function manager is present. Superior-drive and
        /// device-inconsistent modes show a modal OK box and continue. Drive-less mode and any
        /// unlisted mode continue with no message.
        /// </summary>
        public bool ShowQuestionBox(string currentServiceId, String compatibilityMode)
        {
            bool ret = true;
            ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes.DialogBoxUtility.DialogBoxStyle dialogStyle = ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes.DialogBoxUtility.DialogBoxStyle.OK;
            IList<String> msgOfDialog = new List<string>();

            switch (compatibilityMode)
            {
                // These labels use the downgraded-mode constants. Their text equals
                // _DRIVE_SUPR_CMPT_MODE and _DRIVE_LESS_CMPT_MODE, so compatibility values match
                // them.
                case _DRIVE_SUP_MODE:
                    msgOfDialog.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_TITLE);
                    msgOfDialog.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_UPLOAD_AVOIDANCE_SUPIRIOR);
                    dialogStyle = ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes.DialogBoxUtility.DialogBoxStyle.OK;
                    DisplayModalDialogBox("CompatConfirmationId", true, msgOfDialog, dialogStyle);
                    ret = true;
                    break;

                case UploadConfService._DRIVE_INCONST_CMPT_MODE:
                    if (this.functionManager!=null)
                    {
                        this.functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1014", ATV32DriveV1DeviceServices.Properties.Resources.ZALLANEXWEBSITEDOWNLOADLINK });
                    }
                    
                    ret = false;
                    break;

                case _DRIVE_LESS_MODE: ret = true; break;

                case UploadConfService._DEVICE_INCONST_CMPT_MODE:
                    msgOfDialog.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_TITLE);
                    msgOfDialog.Add(ATV32DriveV1DeviceServices.Properties.Resources.FWC_STMT_UPLOAD_AVOIDANCE_DEVICE_INCONST);
                    dialogStyle = ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes.DialogBoxUtility.DialogBoxStyle.OK;
                    DisplayModalDialogBox("CompatConfirmationId", true, msgOfDialog, dialogStyle);
                    ret = true;
                    break;

                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// TransfertDeviceConfiguration
        /// </summary>
        /// <param name="arguments">Parameters value to be transfered.</param>
        /// <returns>Result of the upload.</returns>
        protected object[] TransfertDeviceConfiguration(object[] arguments)
        {

            // Gets the file list for the action, reads the files and returns {success}. On Modbus
            // serial links the upload is wrapped in a user connection, opened with the first
            // connection-info item and closed afterwards. When no file list is available, the
            // result stays {false} and error panel Error1004 is shown if the function manager is
            // present.
            object[] readValue = new object[] { false };

            //parameters required to make a secondary upload in modbus to update ip parameters from RAM settings to running parameters.
            object[] eventConnectConnection = null;

            IList<FileId> fileIds = GetListOfFiles(SYSTEM_DEVICE_ADD, actId);
            if (fileIds != null)
            {

                //BEGIN OF UPLOAD PHASE
                //Start by connection
                if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID)
                {
                    eventConnectConnection = protocolsManager.GetUserConnectionInfoAsObjects();
                    if (eventConnectConnection != null && eventConnectConnection.Length > 0)
                    {
                        //Link between connect action and next receptions
                        ConnectionId = protocolsManager.Connect(true, new object[] { eventConnectConnection[0], 20000 });
                    }
                }

                #region uploading files
                // The fault file is added after the action's list, so it is read on every upload.
                // GetFilesListToUpload keeps one copy of it even in one-configuration mode.
                fileIds.Add(faultFile);
                readValue[0] = UploadFiles(fileIds, SYSTEM_DEVICE_ADD);
                if (!(bool)readValue[0])
                {
                    // A failed upload shows the interruption screen only when scope data is also
                    // being refreshed. The progress display is then reset.
                    if (this.updateScopeDataWhileRefresh)
                    {
                        DisplayModalDialogBox(UploadConfService._TransferInterruptionDangerScreenGuiId, false, null);
                    }
                    
                    NotifyProgress(null, 0, 0);

                }
                else {
                    //#64507
                    System.Diagnostics.Trace.WriteLine("AP11 parameter firmwareVersionAttribute : ");
                    // After a successful read, a drive whose displayed firmware text is in
                    // softwareVersions gets AP11 set to 90 in the RAM configuration. A missing
                    // attribute skips this step.
                    if (firmwareVersionAttribute != null && softwareVersions.Contains(this.firmwareVersionAttribute.AsString()))
                    {
                        System.Diagnostics.Trace.WriteLine("AP11 parameter firmwareVersionAttribute : "+firmwareVersionAttribute.AsString());
                        this.UpdateAP11Parameter();
                    }
                }

                #endregion

                //END OF UPLOAD PHASE


                if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID && eventConnectConnection != null && eventConnectConnection.Length > 0)
                {
                    // Closes the user connection opened above. The condition repeats the opening
                    // checks, so a connection that was never opened is not closed.
                    protocolsManager.Disconnect(true, new object[] { eventConnectConnection[0], 12000 });
                }

            }
            else if (this.functionManager!=null)
            {
                this.functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1004" });
            }

            return readValue;
        }

        /// <summary>
        /// Writes the text 90 into the Value of AP11 in the RAM configuration through
        /// ChangeFromString. A missing model, configuration or parameter leaves nothing changed.
        /// </summary>
        private void UpdateAP11Parameter()
        {
            if (this.deviceModel != null) {

                IConfiguration configuration = deviceModel.GetConfiguration("RAM");
                if (configuration != null)
                {
                    IParameter parameter = configuration.GetParameter("AP11");
                    if (parameter != null)
                    {
                        IAttribute attibute = parameter.GetAttribute(VALUE);
                        attibute.ChangeFromString(this, "90");
                    }
                }
            }
        }


        /// <summary>
        /// Copies the Value of each parameter in the EthernetIPAddressParameters group from the
        /// parameter with the same Id in the RAM configuration. Parameters whose RAM Value
        /// attribute is missing are left as they are.
        /// </summary>
        protected void UpdateIPParametersFromRAMToRAM_TMP()
        {

            if (this.deviceModel != null) {

                IConfiguration configuration = deviceModel.GetConfiguration("RAM");
                IGroup ethernetIpAddressParamGroup = deviceModel.GetGroup("EthernetIPAddressParameters");

                if (configuration != null && ethernetIpAddressParamGroup != null)
                {
                    IList<IParameter> parameters = ethernetIpAddressParamGroup.GetParameters();
                    foreach (IParameter param in parameters)
                    {

                        IAttribute attibute = configuration.GetParameter(param.Id).GetAttribute(VALUE);
                        if (attibute != null)
                        {
                            param.GetAttribute(VALUE).ChangeFrom(this, attibute.AsObject());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transfers files, given as parameter, from RAM to RAM_TMP.
        /// </summary>
        /// <returns>True if the transfer has been successfully executed, false otherwise</returns>
        private bool UploadFiles(IList<FileId> fileIds, byte deviceAddress)
        {
            // Does the actual read. Consistency checks are off from the pre-upload read to the
            // post-upload read, and configuration updates are off while the files are written. On
            // a normal return both are switched back on, even after a failed file. The result is
            // true only when the pre-upload, file and post-upload reads and the refresh reads all
            // succeed.
            String strProgress = resources.GetString("UploadingParameters");

            bool uploadSucceeded = true;
            bool refreshSucceeded = true;

            // An initial progress of step 1 out of 100 covers the pre-upload read, which runs
            // before the file count is known.
            NotifyProgress(strProgress, 100, 1);

            // If the parameters manager does not implement IATV32ParametersManagerPort, parameters
            // is null here and the next call throws.
            IATV32ParametersManagerPort parameters = systemDeviceBrick.ParametersManager as IATV32ParametersManagerPort;

            parameters.DisableConsistency();

            // The pre-upload result is kept, but a failure here does not stop the file reads.
            uploadSucceeded &= PreUpload();
            parameters.DisableConfigurationUpdate(true);

            // The Value must be boxed as an Int16 for this unboxing cast. Any other boxed type
            // throws InvalidCastException.
            short activeConfId = (short)cnfsParam.GetAttribute(VALUE).AsObject();
            const short fileNameIsInDevice = (short)CONFID.NONE;

            IList <FileId> fileListToUpload = this.GetFilesListToUpload(activeConfId, fileIds);

            // There is one step per file plus one for the work before the loop. The counter starts
            // at 2 because step 1 is already reported. Example: 4 files give 5 steps, reported as
            // 2 through 5 when every file is processed.
            uint nbSteps = (uint)(fileListToUpload.Count + 1);
            NotifyProgress(strProgress, nbSteps, 1);

            uint progressCounter = 2;

            List<String> updatedFiles = new List<string>();
            // Only a logic program read by this upload may become the current one.
            this.atvlogicFileBuffer = null;
            if (bnsParameter != null)
            {
                IAttribute sizeAttr = bnsParameter.GetAttribute(VALUE);
                if (sizeAttr != null)
                {
                    // int.Parse throws on a non-numeric size. A missing parameter or attribute
                    // leaves the size from the previous call in place.
                    this.atvLogicFileSize = int.Parse(sizeAttr.AsString());

                }
            }

            if (!this.updateAtvLogicDataWhileRefresh)
            {
                atvLogicFileSize = 0;
            }

            bool isSuccessOpenSystemForUpload = false;

            // Modbus serial links skip OpenSystemForUpload and CloseSystem. On other links, a null
            // from OpenSystemForUpload fails the whole file phase, but the post-upload steps below
            // still run.
            if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID)
            {
                isSuccessOpenSystemForUpload = true;
            }
            else if (this.OpenSystemForUpload(actId) != null)
            {
                isSuccessOpenSystemForUpload = true;
            }

            if (isSuccessOpenSystemForUpload)
            {
                foreach (FileId fileId in fileListToUpload)
                {
                    string fileVersion = String.Empty;
                    string fileIdentifier = fileId.ToString();

                    CONFID cnfId = GetFileConfId(fileId);

                    // Picks the model version that holds the file, checking V1 first;
                    // logic-program ids count as V1. A file found in neither version is not read
                    // and only advances the progress.
                    if (deviceModel.FileExists(fileIdentifier, "V1") || fileIdentifier.StartsWith(UploadConfService.AtvlogicFileNameStart))
                        fileVersion = "V1";
                    else if (deviceModel.FileExists(fileIdentifier, "V2"))
                        fileVersion = "V2";

                    if (!string.IsNullOrEmpty(fileVersion))
                    {
                        // A file with this id is never read; it only advances the progress.
                        if (fileIdentifier == "0.0.25.1")
                        {
                            NotifyProgress(strProgress, nbSteps, progressCounter++);
                            continue;
                        }
                        // The guard compares the text id, so FileIds with the same text are read
                        // once per call.
                        if (updatedFiles.Contains(fileIdentifier))
                        {
                            NotifyProgress(strProgress, nbSteps, progressCounter++);
                            continue;
                        }
                        // Upload files
                        if (this.atvLogicFileSize == 0 && fileIdentifier.StartsWith(UploadConfService.AtvlogicFileNameStart))
                        {
                            NotifyProgress(strProgress, nbSteps, progressCounter++);
                            continue;
                        }

                        byte[] values = this.UploadFile(deviceAddress, fileId, this.actId);

                        if (values != null)
                        {
                            updatedFiles.Add(fileIdentifier);
                            // Logic-program data is copied into a field instead of being written
                            // to the device model. DoExecute applies it later through
                            // AtvLogicSetCurrentProgram.
                            if (fileIdentifier.StartsWith(UploadConfService.AtvlogicFileNameStart))
                            {
                                this.atvlogicFileBuffer = new byte[values.Length];
                                values.CopyTo(this.atvlogicFileBuffer, 0);
                            }
                            else
                            {
                                this.UpdateFileWithData(fileIdentifier, fileVersion, values);

                                // The drive's working file (no configuration id) stands for the
                                // active configuration. Its data is also copied into the
                                // per-configuration file that GetAssociatedActiveConf returns for
                                // activeConfId. GetFilesListToUpload left that configuration's own
                                // files out, so this copy is what fills them.
                                if ((short)cnfId == fileNameIsInDevice)//Active conf file
                                {
                                    // A null here means there is no associated per-configuration
                                    // file, and then only the working file is updated.
                                    FileId activeConfId2MultiConf = this.GetAssociatedActiveConf(fileId, (byte)activeConfId, fileVersion);
                                    if (activeConfId2MultiConf != null)
                                    {
                                        fileIdentifier = activeConfId2MultiConf.ToString();
                                        this.UpdateFileWithData(fileIdentifier, fileVersion, values);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // One failed file marks the whole upload failed. The remaining files are
                            // not read.
                            uploadSucceeded = false;
                            break;
                        }
                    }
                    NotifyProgress(strProgress, nbSteps, progressCounter++);
                }
                // The system is closed even after a failed file, because the break leaves the loop
                // but not this block.
                if (!(protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID))
                    this.CloseSystem(actId);
            }
                else
            {
                    uploadSucceeded = false;
            }

            // These calls run whether or not the files were read. The post-upload read result is
            // still ANDed into the upload result.
            parameters.DisableConfigurationUpdate(false);
            uploadSucceeded &= PostUpload();
            parameters.EnableConsistency();
            
            if (this.updateScopeDataWhileRefresh) {
                this.UpdateOscilloscopeParameters();
            }

            // The refresh group is read after every upload. A null reply leaves refreshSucceeded
            // true. The chained lookups throw if the model or the group is missing.
            IList<IParameter> refreshParams = this.pmBrick.GetModel(UploadConfService.MODEL_ID).GetGroup(UploadConfService.PARAMETER_VALUES_TO_UPDATE_FROM_DRIVE_GROUP).GetParameters();
            object[] readRefreshParameters = this.ReadNonConsecutiveParameters(refreshParams, actId);
            if (readRefreshParameters!=null)
            {
                refreshSucceeded = ((bool)readRefreshParameters[0]);
            }

            // Only an option board named Profinet adds the monitoring read, and its result is
            // ANDed into the refresh result.
            if (this.currentSelectedOptionBoard != null && (this.currentSelectedOptionBoard.AsString() == "Profinet"))
            {
                IList<IParameter> monitoringParamsProfinet = pmBrick.GetModel(UploadConfService.MODEL_ID).GetGroup(UploadConfService.PROFINET_MONITORING_GROUP).GetParameters();
                object[] readMonitoringParamsProfinetParameters = this.ReadNonConsecutiveParameters(monitoringParamsProfinet, actId);
                if (readMonitoringParamsProfinetParameters != null)
                {
                    refreshSucceeded &= ((bool)readMonitoringParamsProfinetParameters[0]);
                }
            }



                // Example: files read correctly but a refresh reply of {false} gives false. A null
                // refresh reply with everything else true gives true.
                return uploadSucceeded && refreshSucceeded;
        }

        /// <summary>
        /// Updates the oscilloscope settings from the scope parameters read from the drive.
        /// </summary>
        private void UpdateOscilloscopeParameters()
        {
            //Method to fill the dictionaries scopeParamAndLoicalAddressDic and logicalAddressAndParamDic
            this.UpdateLogicalAddressOfScopeParameters();

            IConfiguration deviceCfg = deviceModel.GetConfiguration(ParameterConfigurationConstants.CONFIG_RAM_VALUE);
            IList<IParameter> parametersList = deviceCfg.GetParameters();
            Int32 index = 0;

            String prefixe = "MDL#DeviceParameters|CFG#RAM|PRM#";
            String device = "DEV#Drive";
            String mdlAdr = null, fileChannelLogicAdr = null, paramName = null;
            UInt16 logicalAdress;
            int paramCompt = 0;

                    // Fills each address slot with the Id of a RAM parameter whose mbAddress
                    // matches. The scan stops once it has counted as many matches as there are
                    // slots. Slots with no match keep the empty string. UInt16.Parse throws on an
                    // mbAddress text outside 0 to 65535.
                    foreach (IParameter param in parametersList)
                    {
                        IAttribute attributeMBAdr = param.GetAttribute("mbAddress");
                        if (attributeMBAdr != null)
                        {
                            UInt16 mbAdress = UInt16.Parse(attributeMBAdr.AsString());
                            if (logicalAddressAndParamDic.ContainsKey(mbAdress))
                            {
                                logicalAddressAndParamDic[mbAdress] = param.Id;
                                paramCompt++;

                            }
                        }

                        if (paramCompt == logicalAddressAndParamDic.Count)
                        {
                            break;
                        }
                    }


            // The scope model lives in the ExtraDataPM model. The chained lookups throw if
            // FastScope, FastChannels or Sampling is missing.
            IModel exParamManagerModel = extrDataParametersManager.GetModel("ExtraDataPM");
            IConfiguration fastScopeCfg = exParamManagerModel.GetConfiguration("FastScope");
            IList<IParameter> fastChannelsParametersList = fastScopeCfg.GetSubConfiguration("FastChannels").GetParameters();
            IList<IParameter> fastChannelsGroupParameters = fastChannelsGroup.GetParameters();
            IList<IParameter> fastTriggersGroupParameters = fastTriggersGroup.GetParameters();
            IList<IParameter> fastCapturedDataGroupParameters = fastCapturedDatasGroup.GetParameters();
            IAttribute scsrAttribute = fastScopeCfg.GetParameter("Sampling").GetAttribute("SelectedRate");

            IAttribute scsrValueAttribute = ftbaParameter.GetAttribute(VALUE_ATTRIBUTE);
            if (scsrValueAttribute != null)
            {
                // The base time index is looked up in samplingRateValues. An index that is not in
                // the table leaves the selected rate unchanged.
                Int16 scsrValue = Int16.Parse(scsrValueAttribute.AsObject().ToString());
                if (samplingRateValues.ContainsKey(scsrValue))
                {
                    double samplingRate = samplingRateValues[scsrValue];
                    scsrAttribute.ChangeFrom(this, samplingRate);
                }
            }


            // Channels FC1L to FC4L fill the first four entries of the FastChannels
            // sub-configuration, in that order.
            for (int i = 1; i < 5; i++)
            {
                IAttribute pathAttribute = fastChannelsParametersList[i-1].GetAttribute("ParameterPath");
                IAttribute deviceAttribute = fastChannelsParametersList[i-1].GetAttribute("ParameterDeviceName");
               
                paramName = "FC" + i + "L";

                if (scopeParamAndLoicalAddressDic.ContainsKey(paramName))
                {
                    UInt16 logicalAdd = this.scopeParamAndLoicalAddressDic[paramName];
                    fileChannelLogicAdr = this.logicalAddressAndParamDic[logicalAdd];
                }
               
                // An empty Id means no RAM parameter sits at that address, so the channel is
                // cleared.
                if (fileChannelLogicAdr == String.Empty)
                {
                    deviceAttribute.ChangeFrom(this, "");
                    pathAttribute.ChangeFrom(this, "");
                }
                else
                {
                    bool found = false;
                    // A group Id may carry an index after its last colon. When the RAM Id equals
                    // the part before that colon, the channel uses the base Id followed by :0 and
                    // the zero-based channel number. Example: group Id ABC:01 and RAM Id ABC on
                    // the third channel (i = 3) give ABC:02.
                    foreach (IParameter prm in fastChannelsGroupParameters)
                    {
                        if (prm.Id == fileChannelLogicAdr)
                        {
                            found = true;
                            break;
                        }
                        else if (prm.Id.Contains(":"))
                        {
                            int pos = prm.Id.LastIndexOf(':');
                            String idWithoutIndex = prm.Id.Substring(0, pos);
                            if (idWithoutIndex == fileChannelLogicAdr)
                            {
                                fileChannelLogicAdr = idWithoutIndex + ":0" + (i - 1);
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        // A found channel points to the RAM parameter under the drive device. A
                        // channel that is not found is cleared.
                        mdlAdr = prefixe + fileChannelLogicAdr;
                        deviceAttribute.ChangeFrom(this, device);
                        pathAttribute.ChangeFrom(this, mdlAdr);
                        index++;
                    }
                    else
                    {
                        deviceAttribute.ChangeFrom(this, "");
                        pathAttribute.ChangeFrom(this, "");
                    }
                }
            }

            // These defaults apply when an attribute is missing: growing edge, single mode,
            // standard display and zero values.
            IAttribute foptAttribute = foptParameter.GetAttribute(VALUE_ATTRIBUTE);
            Int16 foptValue = -1;
            TriggerConditionsTypes triggerConditions = TriggerConditionsTypes.GrowingEdge;
            TriggerMode triggerMode = TriggerMode.Single;
            SelectedDisplayType selectedDisplay = SelectedDisplayType.Standard;
            Int16 fvl1 = 0;
            Int16 fvl2 = 0;
            Int16 fms1 = 0;
            Int16 fms2 = 0;
            Int32 idxSamplingDelay = 0;
            IConfiguration fastTriggerCfg = exParamManagerModel.GetConfiguration("FastTriggers");
            IAttribute fvl1Attribute = fvl1Parameter.GetAttribute(VALUE);
            IAttribute fvl2Attribute = fvl2Parameter.GetAttribute(VALUE);
            IAttribute fms1Attribute = fms1Parameter.GetAttribute(VALUE);
            IAttribute fms2Attribute = fms2Parameter.GetAttribute(VALUE);
            IAttribute deltaXAttribute = ftdyParameter.GetAttribute(VALUE);
            if (fvl1Attribute != null)
            {
                // Each value goes through Convert.ToInt32 with the invariant culture and is then
                // cut to 16 bits. In an unchecked context, 40000 becomes -25536.
                fvl1 = (Int16)Convert.ToInt32(fvl1Attribute.AsObject(), CultureInfo.InvariantCulture);
            }
            if (fvl2Attribute != null)
            {
                fvl2 = (Int16)Convert.ToInt32(fvl2Attribute.AsObject(), CultureInfo.InvariantCulture);
            }
            if (fms1Attribute != null)
            {
                fms1 = (Int16)Convert.ToInt32(fms1Attribute.AsObject(), CultureInfo.InvariantCulture);
            }
            if (fms2Attribute != null)
            {
                fms2 = (Int16)Convert.ToInt32(fms2Attribute.AsObject(), CultureInfo.InvariantCulture);
            }
            if (foptAttribute != null)
            {
                foptValue = Int16.Parse(foptAttribute.AsObject().ToString());
                // Window and bit conditions need the expert display, while edge conditions keep
                // the standard one. An unknown code keeps the growing-edge default.
                switch (foptValue)
                {
                    case (short)EnumFOPT.PSL:
                        triggerConditions = TriggerConditionsTypes.GrowingEdge;
                        break;
                    case (short)EnumFOPT.NSL:
                        triggerConditions = TriggerConditionsTypes.FallingEdge;
                        break;
                    case (short)EnumFOPT.PNSL:
                        triggerConditions = TriggerConditionsTypes.FallingGrowingEdge;
                        break;
                    case (short)EnumFOPT.INW:
                        triggerConditions = TriggerConditionsTypes.WindowsIn;
                        selectedDisplay = SelectedDisplayType.Expert;
                        break;
                    case (short)EnumFOPT.OUTW:
                        triggerConditions = TriggerConditionsTypes.WindowsOut;
                        selectedDisplay = SelectedDisplayType.Expert;
                        break;
                    case (short)EnumFOPT.BIT:
                        triggerConditions = TriggerConditionsTypes.BinaryAnd;
                        selectedDisplay = SelectedDisplayType.Expert;
                        break;
                }
            }
            // Bit triggers are split by which pair is set. Only fvl1/fms1 non-zero stays
            // BinaryAnd, and only fvl2/fms2 non-zero becomes BinaryOr. Both pairs set, or neither,
            // stay BinaryAnd. Example: fvl1 = 0, fms1 = 0, fvl2 = 4, fms2 = 12 gives BinaryOr.
            if (triggerConditions == TriggerConditionsTypes.BinaryAnd)
            {
                if (fvl2 == 0 && fms2 == 0)
                {
                    if (!(fvl1 == 0 && fms1 == 0)) 
                    { 
                        triggerConditions = TriggerConditionsTypes.BinaryAnd;
                         selectedDisplay = SelectedDisplayType.Expert;
                    }
                }
                else if (fvl1 == 0 && fms1 == 0)
                {
                    if (!(fvl2 == 0 && fms2 == 0))
                    {
                        triggerConditions = TriggerConditionsTypes.BinaryOr;
                        selectedDisplay = SelectedDisplayType.Expert;
                    }
                }
            }
            double deltaX = 0;
            if (deltaXAttribute != null)
            {
                // A non-zero delay from samplingDelayValues forces the expert display. An index
                // absent from the table gives 0 and leaves the display as it is. Int32.Parse
                // throws on non-numeric text.
                idxSamplingDelay = Int32.Parse(deltaXAttribute.AsString());
                if (samplingDelayValues.ContainsKey(idxSamplingDelay))
                {
                    deltaX = samplingDelayValues[idxSamplingDelay];
                }
                if (deltaX != 0)
                {
                    selectedDisplay = SelectedDisplayType.Expert;
                }
            }

            IParameter conditionParameter = null;
            IAttribute selectedDisplayAttribute;

            IAttribute filterListAttribute = null;

            selectedDisplayAttribute = fastTriggerCfg.GetAttribute("SelectedDisplay");


            if (fcmdParameter != null)
            {
                Int16 fcmdValue = Int16.Parse(fcmdParameter.GetAttribute(VALUE_ATTRIBUTE).AsObject().ToString());
                // Only AUTO maps to the Auto mode. STOP, SGL and any other code give Single, so
                // StartStop is never chosen here.
                if (fcmdValue == (short)DeviceTriggerMode.STOP)
                {
                    triggerMode = TriggerMode.Single;

                }
                else if (fcmdValue == (short)DeviceTriggerMode.SGL)
                {
                    triggerMode = TriggerMode.Single;

                }
                else if (fcmdValue == (short)DeviceTriggerMode.AUTO)
                {
                    triggerMode = TriggerMode.Auto;

                }
                else
                {
                    triggerMode = TriggerMode.Single;
                }
            }

            // Standard and expert displays have parallel configurations. The mode, delay,
            // condition parameter and filter attribute are all taken from whichever one the
            // display selected.
            if (selectedDisplay == SelectedDisplayType.Standard)
            {
                selectedDisplayAttribute.ChangeFrom(this, SelectedDisplayType.Standard);
                IConfiguration fastStandardTriggersCfg;

                fastStandardTriggersCfg = exParamManagerModel.GetConfiguration("FastStandardTriggers");

                IConfiguration fastStandardTriggerCfg = fastStandardTriggersCfg.GetSubConfiguration("FastStandardTrigger1");
                IAttribute standardTriggerModeAttr = fastStandardTriggersCfg.GetAttribute("SelectedMode");


                standardTriggerModeAttr.ChangeFrom(this, triggerMode.ToString());
                IAttribute standardDeltaXAttribute = fastStandardTriggerCfg.GetAttribute("SelectedDelay");
                standardDeltaXAttribute.ChangeFrom(this, deltaX);
                conditionParameter = fastStandardTriggerCfg.GetParameter("Condition1");
                filterListAttribute = fastStandardTriggerCfg.GetAttribute("SelectedFilter");

            }
            else if (selectedDisplay == SelectedDisplayType.Expert)
            {
                selectedDisplayAttribute.ChangeFrom(this, SelectedDisplayType.Expert);
                IConfiguration fastExpertTriggersCfg = exParamManagerModel.GetConfiguration("FastExpertTriggers");
                IConfiguration fastExpertTriggerCfg = fastExpertTriggersCfg.GetSubConfiguration("FastExpertTrigger1");
                IAttribute expertTriggerModeAttr = fastExpertTriggersCfg.GetAttribute("SelectedMode");

                expertTriggerModeAttr.ChangeFrom(this, triggerMode.ToString());
                IAttribute standardDeltaXAttribute = fastExpertTriggerCfg.GetAttribute("SelectedDelay");
                standardDeltaXAttribute.ChangeFrom(this, deltaX);
                conditionParameter = fastExpertTriggerCfg.GetParameter("Condition1");
                filterListAttribute = fastExpertTriggerCfg.GetAttribute("SelectedFilter");

            }


            // Both display branches set conditionParameter, and selectedDisplay only ever holds
            // those two values, so it is not null here.
            IAttribute deviceAttr = conditionParameter.GetAttribute("ParameterDeviceName");
            IAttribute pathAttr = conditionParameter.GetAttribute("ParameterPath");
            IAttribute selectedAttribute = conditionParameter.GetAttribute("Selected");
            IAttribute conditionsAttribute = conditionParameter.GetAttribute("Type");
            IAttribute triggredAttribute = conditionParameter.GetAttribute("Triggered");
            IAttribute val1Attribute = conditionParameter.GetAttribute("Value1");
            IAttribute val2Attribute = conditionParameter.GetAttribute("Value2");

            
            paramName = "FCTL";
            // UpdateLogicalAddressOfScopeParameters always enters FCTL and its address, so these
            // indexers find their keys.
            logicalAdress = this.scopeParamAndLoicalAddressDic[paramName];
            fileChannelLogicAdr = this.logicalAddressAndParamDic[logicalAdress];

            if (fileChannelLogicAdr == String.Empty)
            {
                deviceAttr.ChangeFrom(this, "");
                pathAttr.ChangeFrom(this, "");
            }
            else
            {
                bool found = false;
                // Unlike the channels, the trigger Id must match a group Id exactly; indexed Ids
                // are not considered.
                foreach (IParameter prm in fastTriggersGroupParameters)
                {
                    if (prm.Id == fileChannelLogicAdr)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    mdlAdr = prefixe + fileChannelLogicAdr;
                    deviceAttr.ChangeFrom(this, device);
                    pathAttr.ChangeFrom(this, mdlAdr);
                }
                else
                {
                    deviceAttr.ChangeFrom(this, "");
                    pathAttr.ChangeFrom(this, "");
                }
            }

            // The single condition is always marked selected and not yet triggered.
            selectedAttribute.ChangeFrom(this, true);
            triggredAttribute.ChangeFrom(this, false);
            conditionsAttribute.ChangeFrom(this, triggerConditions);
            IAttribute fflAttribute = ftflParameter.GetAttribute(VALUE_ATTRIBUTE);
            if (fflAttribute != null)
            {
                // This uses the same table lookup as the rate and the delay. An unknown filter
                // index writes 0, and Int16.Parse throws on non-numeric text.
                Int16 filterIndex = Int16.Parse(fflAttribute.AsString());
                double filterValue = 0;
                if (samplingFilterValues.ContainsKey(filterIndex))
                {
                    filterValue = samplingFilterValues[filterIndex];
                }
                if (filterListAttribute != null)
                {
                    filterListAttribute.ChangeFrom(this, filterValue);
                }
            }
            double fv1Value = 0;
            double fv2Value = 0;
            string unitLabel = string.Empty;
            // Uses the trigger parameter's Id. When it is not a RAM parameter, the window values
            // stay 0.
            IParameter captureVar = deviceCfg.GetParameter(fileChannelLogicAdr);
            if (captureVar != null)
            {
                uint deviceParamNbOfdecimals = this.GetParameterNumberOfDecimal(captureVar);
                fv1Value = fvl1;
                fv2Value = fvl2;
                IAttribute unitLabelAttr = captureVar.GetAttribute("UnitLabel");
                if (unitLabelAttr != null)
                {
                    unitLabel = unitLabelAttr.AsDisplayedValue();
                }
            }
            // Window conditions write both thresholds, BinaryAnd writes fvl1 and fms1, BinaryOr
            // writes fvl2 and fms2, and edge conditions write only the first threshold. The
            // comparison goes through enum names, so it follows what conditionsAttribute holds
            // after the write above.
            if (conditionsAttribute.AsString() == TriggerConditionsTypes.WindowsIn.ToString() ||
                conditionsAttribute.AsString() == TriggerConditionsTypes.WindowsOut.ToString())
            {
                String val1 = fv1Value.ToString();
                String val2 = fv2Value.ToString();
                val1Attribute.ChangeFrom(this, val1);
                val2Attribute.ChangeFrom(this, val2);
            }
            else if (conditionsAttribute.AsString() == TriggerConditionsTypes.BinaryAnd.ToString())
            {
                String val1 = fvl1.ToString();
                String val2 = fms1.ToString();
                val1Attribute.ChangeFrom(this, val1);
                val2Attribute.ChangeFrom(this, val2);
            }
            else if (conditionsAttribute.AsString() == TriggerConditionsTypes.BinaryOr.ToString())
            {
                String val1 = fvl2.ToString();
                String val2 = fms2.ToString();
                val1Attribute.ChangeFrom(this, val1);
                val2Attribute.ChangeFrom(this, val2);

            }
            else
            {
                String val1 = fv1Value.ToString();
                val1Attribute.ChangeFrom(this, val1);
            }

            List<string> devices = new List<string>();
            List<string> captureVariablesList = new List<string>();
            List<string> paramsList = new List<string>();
            // Handles captured variables FV1L to FV3L. Each one found in the captured-data group
            // adds its model path. When it is also a RAM parameter, it also adds its current value
            // with decimals applied, plus its unit. Example: raw 1234 with 2 decimals and unit Hz
            // gives 12.34 Hz, with the decimal separator of the current culture.
            for (int i = 1; i < 4; i++)
            {
                paramName = "FV" + i + "L";
                logicalAdress = scopeParamAndLoicalAddressDic[paramName];
                fileChannelLogicAdr = logicalAddressAndParamDic[logicalAdress];
                bool found = false;
                foreach (IParameter prm in fastCapturedDataGroupParameters)
                {
                    if (prm.Id == fileChannelLogicAdr)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    mdlAdr = prefixe + fileChannelLogicAdr;
                    paramsList.Add(mdlAdr);
                }

                if (found)
                {
                    
                   captureVar = deviceCfg.GetParameter(fileChannelLogicAdr);
                    if (captureVar != null)
                    {
                        uint deviceParamNbOfdecimals = GetParameterNumberOfDecimal(captureVar);
                        double deviceParamValue = 0.0;
                        int rawValue = 0;

                        IAttribute captureVarValue = captureVar.GetAttribute(VALUE);
                        // A value that does not parse as an int shows as 0.
                        if (captureVarValue != null && int.TryParse(captureVarValue.AsObject().ToString(), out rawValue))
                        {
                            deviceParamValue = TransformRawValueToDisplayedValue(captureVar, deviceParamNbOfdecimals, rawValue);
                        }
                        IAttribute unitLabelAttr = captureVar.GetAttribute("UnitLabel");
                        unitLabel = String.Empty;
                        if (unitLabelAttr != null)
                        {
                            unitLabel = unitLabelAttr.AsDisplayedValue();
                        }
                        string value1 = deviceParamValue + " " + unitLabel;

                        captureVariablesList.Add(value1);
                    }
                }
            }

            // Adds one device name per value, so the device list has the same length as
            // captureVariablesList. paramsList can be longer when a found path has no RAM
            // parameter.
            for (int i = 0; i < captureVariablesList.Count; i++)
            {
                devices.Add(device);
            }

            if (fastScopeCfg != null)
            {
                IParameter captureDataParameter = fastScopeCfg.GetParameter("CaptureData");
                if (captureDataParameter != null)
                {
                    IAttribute parameterCaptureDataEnableAttribute = captureDataParameter.GetAttribute("CaptureDataEnable");
                    parameterCaptureDataEnableAttribute.ChangeFrom(this, true);

                    ListOfStringsAttribute deviceNamesListAttribute = captureDataParameter.GetAttribute("ParameterDeviceNamesList") as ListOfStringsAttribute;
                    // The ?. calls skip any list whose attribute is absent or is not a
                    // ListOfStringsAttribute.
                    deviceNamesListAttribute?.ChangeFrom(this, devices);

                    ListOfStringsAttribute parametersPathListAttribute = captureDataParameter.GetAttribute("ParametersList") as ListOfStringsAttribute;
                    parametersPathListAttribute?.ChangeFrom(this, paramsList);

                    ListOfStringsAttribute parametersValuesListAttribute = captureDataParameter.GetAttribute("ParametersValues") as ListOfStringsAttribute;
                    parametersValuesListAttribute?.ChangeFrom(this, captureVariablesList);
                }
            }

            // Reloads the first registered ScopeGUIBrick. The indexer requires at least one to
            // exist.
            ScopeGUIBrick scopeGUI = this.kernel.ElementsProvider.GetElements<ScopeGUIBrick>()[0];
            scopeGUI.ReloadScopeHmi();
        }

        /// <summary>
        /// Turns a raw register value into the displayed number. For 16-bit attributes the raw
        /// value is reinterpreted as signed, so 65526 becomes -10. The result is then divided by 10
        /// to the power of the decimal count. Example: 65526 with 1 decimal gives -1.0, while the
        /// same value on a wider attribute gives 6552.6.
        /// </summary>
        private double TransformRawValueToDisplayedValue(IParameter param, uint nbOfDecimal, int rawValue)
        {
            int deviceParamValue = 0;
            IAttribute attribute = param.GetAttribute(VALUE_ATTRIBUTE);
            var dataTypeId = attribute.DataType;

            if (attribute is Int16EnumAttribute || attribute is Int16MixedAttribute || attribute is Int16Attribute)
            {
                deviceParamValue = (Int16)rawValue;
            }
            else
            {
                deviceParamValue = rawValue;
            }
            double displayedValue = Convert.ToDouble(deviceParamValue);
            if (nbOfDecimal > 0)
            {
                displayedValue /= Math.Pow(10, nbOfDecimal);
            }
            return displayedValue;
        }
        #endregion



        #region private methods

        /// <summary>
        /// Updates the file specified with specified data.
        /// </summary>
        /// <param name="fileIdentifier"></param>
        /// <param name="fileVersion"></param>
        /// <param name="data"></param>
        private void UpdateFileWithData(string fileIdentifier, string fileVersion, byte[] data)
        {
            // Writes the data into the model file of that version; a false return from
            // SetFileContent is ignored. For one id, the written bytes are also traced one at a
            // time.
            if (deviceModel.SetFileContent(fileIdentifier, fileVersion, data))
            {
                if (fileIdentifier == "0.0.10.0")
                {
                    for(int i=0;i<data.Length;i++)
                    {
                    System.Diagnostics.Trace.WriteLine("Jordan : 0.0.10.0 file content values : [ "+i+" ] "+data[i]);
                    }
                }
               
            }
        }

        /// <summary>
        /// Gets the decimal count from the parameter's UnitId and the DecimalNb of the matching
        /// unit in unitConfiguration. The result is 0 when any link is missing or empty, or has
        /// another attribute type.
        /// </summary>
        private uint GetParameterNumberOfDecimal(IParameter prm)
        {
            uint decimals = 0;
            StringAttribute att;
            string unitId;
            IParameter unitParam;
            UInt16Attribute nbAtt;

            string Key = "UnitId";
            att = prm.GetAttribute(Key) as StringAttribute;
            if (att != null)
            {
                unitId = att.AsString();
                if (!unitId.Equals(String.Empty) && unitConfiguration != null)
                {
                    unitParam = unitConfiguration.GetParameter(unitId);
                    if (unitParam != null)
                    {
                        nbAtt = unitParam.GetAttribute("DecimalNb") as UInt16Attribute;
                        if (nbAtt != null)
                            decimals = nbAtt.Value;
                    }
                }
            }

            return decimals;
        }
        /// <summary>
        /// Method to update the logical address of the scope parameter to the global dictionary that would be used during scope data upload.
        /// </summary>
        private void UpdateLogicalAddressOfScopeParameters()
        {
            // Every call starts from empty tables. FC1L is added without a check because the table
            // is empty at that point. Later addresses are checked first because several scope
            // parameters may hold the same address, and Add throws on a repeated key. Each address
            // starts with an empty Id, which UpdateOscilloscopeParameters then fills.
            this.logicalAddressAndParamDic = new System.Collections.Generic.Dictionary<ushort, string>();
            this.scopeParamAndLoicalAddressDic = new System.Collections.Generic.Dictionary<string, ushort>();

            // UInt16.Parse throws on a negative, too large or non-numeric value, which stops the
            // whole oscilloscope update.
            modbusAddress = UInt16.Parse(fc1lParameter.GetAttribute(VALUE).AsString());
            this.logicalAddressAndParamDic.Add(modbusAddress, "");
            this.scopeParamAndLoicalAddressDic.Add("FC1L", modbusAddress);

            modbusAddress = UInt16.Parse(fc2lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FC2L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(fc3lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FC3L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(fc4lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FC4L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(sc1lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("SC1L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(sc2lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("SC2L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(sc3lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("SC3L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(sc4lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("SC4L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

               modbusAddress = UInt16.Parse(fctlParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FCTL", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(sctlParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("SCTL", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }
            modbusAddress = UInt16.Parse(fv1lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FV1L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(fv2lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FV2L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress)) {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = UInt16.Parse(fv3lParameter.GetAttribute(VALUE).AsString());
            this.scopeParamAndLoicalAddressDic.Add("FV3L", modbusAddress);
            if (!this.logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                this.logicalAddressAndParamDic.Add(modbusAddress, "");
            }
        }

        /// <summary>
        /// Method that applies current active conf to the list of files that will uploaded, in order to upload only these files.
        /// </summary>
        /// <param name="activeConfId"></param>
        /// <returns></returns>
        private IList<FileId> GetFilesListToUpload(Int16 activeConfId, IList<FileId> initialFileIds)
        {
            // Keeps the order of the incoming list. The fault file is matched by its text id and
            // kept whatever its configuration id or the mode.
            IList<FileId> fileListToUpload = new List<FileId>();
            bool isOneConfMode = this.IsInOneConffMode();
            foreach(FileId fileId in initialFileIds)
            {
                string fileIdentifier = fileId.ToString();              
                CONFID cnfId = GetFileConfId(fileId);
                if (String.Compare(fileIdentifier, faultFileName) ==0)
                {
                  
                    if (!fileListToUpload.Contains(fileId))
                    {
                        fileListToUpload.Add(fileId);
                    }
                }

                // In one-configuration mode, CONF1 and CONF2 files are never read. Files whose
                // configuration id equals the active id are also skipped, because UploadFiles
                // fills them from the drive's working file. Duplicates are dropped through
                // Contains, which uses FileId's own equality.
                if ((isOneConfMode && ((cnfId == CONFID.CONF1) || (cnfId == CONFID.CONF2))) == false)
                {
                    if (((Int16)cnfId) != activeConfId)
                    {
                        if (!fileListToUpload.Contains(fileId))
                        {
                            fileListToUpload.Add(fileId);
                        }
                    }
                }
            }
            return fileListToUpload;
        }
      #endregion

                  
        #region Internal service calls

        /// <summary>
        /// To check if ATVLogic operation can be done in the current status of the device
        /// </summary>
        /// <returns></returns>
        private bool ATVLogicCanUpload()
        {
            // Asks the logic-program service whether an upload is allowed now. When that service
            // is not registered, the upload is allowed.
            bool result = false;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("ATVLogicCanUploadService"))
            {
                result = (bool)this.kernel.ServicesManager.ExecuteInternalService("ATVLogicCanUploadService", null)[0];
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// To update ATVLogic file in the device's memory
        /// </summary>
        /// <returns></returns>
        private bool AtvLogicSetCurrentProgram(byte[] file)
        {
            // Hands the read program bytes to the logic-program service. Unlike the other
            // wrappers, a missing service counts as failure.
            bool result = false;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicSetCurrentProgramService"))
            {
                object[] args = new object[1] { file };
                result = (bool)this.kernel.ServicesManager.ExecuteInternalService("AtvLogicSetCurrentProgramService",args)[0];
            }
            return result;
        }

        /// <summary>
        /// This method is to perform operations that are required after upload
        /// </summary>
        /// <returns></returns>
        private bool AtvLogicAfterUpload()
        {
            // A missing after-upload service counts as success.
            bool result = false;

            if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicAfterUploadService"))
            {
                result = (bool)this.kernel.ServicesManager.ExecuteInternalService("AtvLogicAfterUploadService", null)[0];
            }
            else
            {
                result = true;
            }
            return result;
        }

        private bool ClearAtvLogicProgramIfExists()
        {
            // Removes any logic program when the drive has none. A missing check service, or no
            // existing program, counts as success. When a program exists, the result is the
            // removal service's answer, or stays true if that service is not registered.
            bool result = false;
            if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicCheckIfProgramExistsService"))
            {
                result = (bool)this.kernel.ServicesManager.ExecuteInternalService("AtvLogicCheckIfProgramExistsService", new object[0])[0];
                if (result)
                {
                    if (this.kernel.ServicesManager.SynchronousServiceRegistered("AtvLogicRemoveAll"))
                    {
                        result = (bool)this.kernel.ServicesManager.ExecuteInternalService("AtvLogicRemoveAll", new object[0])[0];
                    }
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Unprotects the drive.
        /// </summary>
        /// <param name="device">Drive</param>
        /// <param name="currentAction">Current action.</param>
        /// <returns>Result of the service execution.</returns>
        protected object[] ProtectionUnlock(IDeviceBrick device, int currentAction)
        {
            // Returns null when the drive offers no unlock service; otherwise returns the
            // service's own result.
            object[] result = null;
            if (device.SynchronousServiceExists("ATV32ProtectionUnlock"))
            {
                result = device.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock", currentAction);
            }
            return result;
        }
        
        /// <summary>
        /// Reprotects the device.
        /// </summary>
        /// <param name="device">Drive.</param>
        protected void ProtectionRelock(IDeviceBrick device)
        {
            // Does nothing when the relock service is absent.
            if (device.SynchronousServiceExists("ATV32ProtectionRelock"))
            {
                device.ExecuteSynchronousDeviceService("ATV32ProtectionRelock", null);
            }
        }
        
        #endregion

        /// <summary>
        /// Return if the DowngradedCom is true.
        /// </summary>
        /// <returns>return true if in DowngradedCom</returns>
        private bool DowngradedCom()
        {
            // Each of these three methods reads its attribute again on every call, so later checks
            // see changes made during an upload. A missing attribute throws.
            IAttribute attr = (IAttribute)(this.systemDeviceBrick.ExtraDataParametersManager).GetElement(DOWNGRADEDCOMPATH);
            return attr.AsBoolean();
        }

        /// <summary>
        /// Return the value of DowngradedMode.
        /// </summary>
        /// <returns></returns>
        private string DowngradedMode()
        {
            IAttribute attr = (IAttribute)(this.systemDeviceBrick.ExtraDataParametersManager).GetElement(DOWNGRADEDMODEPATH);
            return attr.AsString();
        }

        /// <summary>
        /// Return the compatibility Mode.
        /// </summary>
        /// <returns></returns>
        private string CompatibilityMode()
        {
            IAttribute attr = (IAttribute)(this.systemDeviceBrick.ExtraDataParametersManager).GetElement(COMPATIBILITYMODEPATH);
            return attr.AsString();
        }

        /// <summary>
        /// This method uploads the safety parameters.
        /// </summary>
        /// <returns></returns>
        protected bool UploadSafetyParameters()
        {
            // Reads the parameters listed by a freshly built SafetyParameters. The result is false
            // when the read returns null.
            bool result = false;

            SafetyParameters safetyParamGroup = new SafetyParameters(kernel);

            object[] readSafetyparam = this.ReadNonConsecutiveParameters(safetyParamGroup.Parameters, actId);


            if (readSafetyparam!=null)
            {
                result = ((bool)readSafetyparam[0]);
            }

            return result;
        }

        /// <summary>
        /// Reads the pre-upload and safety parameters.
        /// </summary>
        /// <returns></returns>
        protected bool PreUpload()
        {
            // Un-hides every HMI_CONF parameter, then reads the pre-upload list and the safety
            // list. Both reads always run. The result is true only when both return true, and a
            // null reply from the first read leaves it false whatever the second returns.
            bool result = false;

            if (this.deviceModel.GetConfiguration("HMI_CONF") != null)
            {
                foreach (IParameter parameter in this.deviceModel.GetConfiguration("HMI_CONF").GetParameters())
                {
                    parameter.GetAttribute("Hidden").ChangeFrom(this, false);
                }
            }

            object[] readpreuploadParam = this.ReadNonConsecutiveParameters(preUploadParamList, actId);
            if (readpreuploadParam!=null)
            {
                result = ((bool)readpreuploadParam[0]);
            }

            object[] readsafetyuploadParam = this.ReadNonConsecutiveParameters(safetyParamList, actId);
            if (readsafetyuploadParam!=null)
            {
                result &= ((bool)readsafetyuploadParam[0]);
            }
            

            return result;
        }

        protected bool PostUpload()
        {
            // Unless the drive is in drive-less mode, appends the V1.3 parameters to the
            // postUploadParamList field itself, then reads the list. The result is false when the
            // read returns null.
            bool result = false;

            if (DowngradedMode() != _DRIVE_LESS_MODE)
            {
                if (postUploadParamGroupForV1_3 != null)
                {
                    foreach (IParameter postUploadParametersFor1_3 in postUploadParamGroupForV1_3.GetParameters())
                    {
                        this.postUploadParamList.Add(postUploadParametersFor1_3);
                    }
                }
            }
            object[] readPostUploadParam = this.ReadNonConsecutiveParameters(postUploadParamList, actId);
            if (readPostUploadParam!=null)
            {
                result = ((bool)readPostUploadParam[0]);
            }
            
            return result;
        }

        #region Enumerations

        ///<summary>
        ///This enumeration lists the scope statuses.
        ///</summary>
        private enum DeviceScopeStatus
        {

            ///<summary>
            ///The Scope Status of the device is WAIT.
            ///</summary>
            WAIT = 0,

            ///<summary>
            ///The Scope Status of the device is TRIG.
            ///</summary>
            TRIG = 1,
            ///<summary>
            ///The Scope Status of the device is RDY.
            ///</summary>
            RDY = 2,
            ///<summary>
            ///The Scope Status of the device is STOP.
            ///</summary>
            STOP = 3
        }
        /// <summary>
        /// This enum lists trigger modes.
        /// </summary>
        private enum DeviceTriggerMode
        {
            /// <summary>
            /// The Trigger Mode of the device is STOP mode. 
            /// </summary>
            STOP = 0,
            /// <summary>
            /// The Trigger Mode of the device is Single mode.
            /// </summary>
            SGL = 1,
            /// <summary>
            ///  The Trigger Mode of the device is Auto mode. 
            /// </summary>
            AUTO = 2  
        }
        /// <summary>
        /// This enum lists the trigger conditions of the device.
        /// </summary>
        private enum EnumFOPT
        {
            /// <summary>
            /// These are trigger condition codes read from foptParameter.
            /// UpdateOscilloscopeParameters maps each to a TriggerConditionsTypes value.
            /// </summary>
            PSL = 0,
            NSL = 1,
            PNSL = 2,
            INW = 3,
            OUTW = 4,
            BIT = 5
        }
        /// <summary>
        /// This enum lists the display types of the trigger settings.
        /// </summary>
        private enum SelectedDisplayType
        {
            /// <summary>
            /// Selects which trigger configuration receives the settings: FastStandardTriggers or
            /// FastExpertTriggers.
            /// </summary>
            Standard = 0,
            Expert = 1
        }
        /// <summary>
        /// This enum lists the trigger conditions of the oscilloscope.
        /// </summary>
        private enum TriggerConditionsTypes
        {
            /// <summary>
            /// These values are stored in the condition's Type attribute and compared by name, so
            /// renaming a member changes which Value attributes get written. Their numbers do not
            /// follow the order of EnumFOPT.
            /// </summary>
            FallingEdge = 0,
            GrowingEdge = 1,
            FallingGrowingEdge = 2,
            WindowsOut = 3,
            WindowsIn = 4,
            BinaryAnd = 5,
            BinaryOr = 6
        }
        /// <summary>
        /// This enum lists the trigger modes of the oscilloscope.
        /// </summary>
        private enum TriggerMode
        {
            /// <summary>
            /// These values are written to SelectedMode by name, and the names match the
            /// TRIGGER_MODE_ constants.
            /// </summary>
            Single = 0,
            Auto = 1,
            StartStop = 2
        }
        #endregion
    }

}
