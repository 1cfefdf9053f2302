using System;
using System.Collections.Generic;
using ArchitectureLayer.Services;
using ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes;
using ATV32DriveV1DeviceServices.Upload;
using ATV32ParametersManager;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using GUIDeviceLibrary.SafetyPopup;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using Resources = ATV32DriveV1DeviceServices.Properties.Resources;

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Base class for upload configuration services.
    /// </summary>
    public abstract class BasicUploadConfService : BasicTransferService
    {
        #region Constants

        /// <summary>
        /// Path of the Parameter:Downgraded communication.
        /// </summary>
        private const string DOWNGRADEDCOMPATH =
            "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value";

        /// <summary>
        /// Path of the Parameter:Downgraded Mode.
        /// </summary>
        private const string DOWNGRADEDMODEPATH =
            "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value";

        /// <summary>
        /// Path of the Parameter:Compatibility Mode.
        /// </summary>
        private const string COMPATIBILITYMODEPATH =
            "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#CompatibilityMode|ATB#value";

        /// <summary>
        /// Parameter:Is This first time warning
        /// </summary>
        private const string FIRST_UPLOAD_WARNING_PATH =
            "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#FirstTimeUpload|ATB#value";

        /// <summary>
        /// Parameter:Previous Upload CompatibilityMode
        /// </summary>
        private const string PREV_UPLOAD_COMPTMODE_PATH =
           "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#PrevUploadComptMode|ATB#value";


        /// <summary>
        /// Parameter:Is Warning Ignored
        /// </summary>
        private const string IS_WARNING_IGNORED_PATH =
            "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#IsWarningIgnored|ATB#value";

        /// <summary>
        /// The drive serial number address.
        /// </summary>
        private const byte DRIVE_SERIAL_NUMBER_ADDRESS = 128;

        /// <summary>
        /// vspe field index for Serial Number.
        /// </summary>
        private const int VSPE_INDEX = 2;

        /// <summary>
        /// Specifies the identification object for the application specific object.
        /// </summary>
        private const string GET_OBJECT = "ReadIdentificationObject";

        /// <summary>
        /// The system device Slave Modbus address.
        /// </summary>
        private const byte SYSTEM_DEVICE_ADD = 1;

        /// <summary>
        /// Port Id.
        /// </summary>
        private const byte PORT_ID = 0;

        /// <summary>
        /// The action id for getting the serial number.
        /// </summary>
        private const string ACTION_ID = "ReadObjectAction";

        /// <summary>
        /// Name of the DriveLess Mode.
        /// </summary>
        private const string _DRIVE_LESS_MODE = "DRIVE_LESS";

        /// <summary>
        /// Name of the DownLoadOnly Mode.
        /// </summary>
        private const string _DOWNLOAD_ONLY_MODE = "DOWNLOAD_ONLY";

        /// <summary>
        /// Name of the DriveSupr Mode.
        /// </summary>
        private const string _DRIVE_SUP_MODE = "DRIVE_SUP";

        /// <summary>
        /// Name of the NONE Mode.
        /// </summary>
        private const string _NONE_MODE = "NONE";

        /// <summary>
        /// Name of the NUTRAL CmptMode.
        /// </summary>
        private const string _NUTRAL_CMPT_MODE = "NUTRAL";

        /// <summary>
        /// Name of the DriveSupr CmptMode.
        /// </summary>
        private const string _DRIVE_SUPR_CMPT_MODE = "DRIVE_SUP";
        /// <summary>
        /// Name of the DEVICE_LESS.
        /// </summary>
        private const string _DRIVE_LESS_CMPT_MODE = "DRIVE_LESS";

        /// <summary>
        /// Name of the DriveInconsistent CmptMode.
        /// </summary>
        private const string _DRIVE_INCONST_CMPT_MODE = "DRIVE_INCONSISTENT";

        /// <summary>
        /// Name of the DeviceInconsistent CmptMode.
        /// </summary>
        private const string _DEVICE_INCONST_CMPT_MODE = "DEVICE_INCONSISTENT";

        /// <summary>
        ///  The PMBrick Path.
        /// </summary>
        private const string BRICK_PATH = "ATV32#DEV#Drive#DeviceModule.CD.ParameterModel";

        /// <summary>
        /// The name of the device device model Id
        /// </summary>
        private const string MODEL_ID = "DeviceParameters";

        /// <summary>
        /// The _ transfer interrupted danger screen gui id
        /// </summary>
        private const string _TransferInterruptionDangerScreenGuiId =
            "TransferInterruptionDangerScreen";

        /// <summary>
        /// CurrentUC Parameter address
        /// </summary>
        private const string currentUCPath =
            "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";

        /// <summary>
        /// The firmware version 
        /// </summary>
        private const string firmwarePath =
            "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version";

        /// <summary>
        /// option board usage address
        /// </summary>
        private const string OptionBoardTempName =
            "MDL#Topology|CFG#System_Temp|CFG#Drive_Temp|CFG#ATV32OB_Temp|PRM#ATV32OB_Identification|ATB#ATV32OB_Name";

        /// <summary>
        /// The profinet monitoring group
        /// </summary>
        private const string PROFINET_MONITORING_GROUP = "ProfinetMonitoringParameters";

        #endregion
                
        #region Members

        /// <summary>
        /// Action Id specific to the child upload services.
        /// </summary>
        protected string actId;
        /// <summary>
        /// ParameterList to Read.
        /// </summary>
        private IList<IParameter> preUploadParamList;

        /// <summary>
        /// ParameterList to Read.
        /// </summary>
        private IList<IParameter> postUploadParamList;

        /// <summary>
        /// ParameterList to Read.
        /// </summary>
        private IList<IParameter> parametersListToUpload;

        /// <summary>
        /// Identifier of this service.
        /// </summary>
        private readonly string serviceId = string.Empty;

        /// <summary>
        /// Holds the literal variable "Value"
        /// </summary>
        private string VALUE_ATTRIBUTE = "Value";

        /// <summary>
        /// ParameterList to Read for Safety Parameters.
        /// </summary>
        private IList<IParameter> safetyParamList;

        /// <summary>
        /// Attribute to Read/Set the Warningstates.
        /// </summary>
        private IAttribute firstTimeWarningAtt;

        /// <summary>
        /// Attribute to get the Compatibility Mode for previous Upload.
        /// </summary>
        private IAttribute prevUploadComptModeAtt;

        /// <summary>
        /// Attribute to Read/Set the Is warning Ignored.
        /// </summary>
        private IAttribute isWarningIgnoredAtt;

        /// <summary>
        /// Parameters manager brick resolved from BRICK_PATH. It is used for the factory reset of
        /// an inconsistent device and for the Profinet monitoring group.
        /// </summary>
        private ParametersManagerBrick pmBrick;

        /// <summary>
        /// Group resolved by name from the device model. It is null when the model does not define
        /// it.
        /// </summary>
        IGroup postUploadParamGroupForV1_3;

        /// <summary>
        ///  The attribute which contains the option board name 
        /// <para>“0: 1- Modbus TCP 2- ProfiNet 3- Ethernet IP 4- Devicenet”</para>
        /// </summary>
        private IAttribute currentSelectedOptionBoard;

        /// <summary>
        /// The extra data parameters manager of the system device.
        /// </summary>
        private IParametersManagerPort extrDataParametersManager;

        /// <summary>
        /// The attribute holding the current selected UC for the connected device.
        /// </summary>
        private IAttribute currentUCAttribute;

        /// <summary>
        /// this object gets the function manager reference.
        /// </summary>
        private FunctionsManagerBrick functionManager;

        /// <summary>
        /// Path of the function manager brick.
        /// </summary>
        private const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        #endregion
        
        #region Abstract Methods

        /// <summary>
        /// Performs the configuration upload.
        /// </summary>
        /// <param name="arguments">Contains the input arguments.</param>
        /// <returns>
        /// Returns an array of objects. The first element <see cref="System.Boolean"/> returns either
        /// <c>true</c> if the service execution succeeds or <c>false</c> otherwise.
        /// The second element returns the service specific Identification Id with which resources for
        /// the service has to be loaded. For example in case of Quick commissioning this identification Id is
        /// an Unique Function Code and for Upload Drive configuration its the Serial number, Accordingly
        /// it should be formatted.
        /// </returns>
        protected abstract object[] LaunchUpload(object[] arguments);

        #endregion

        #region Variables
        /// <summary>
        /// This will inform user about the Safety Messages.
        /// </summary>
        private readonly SafetyMessages m_safetyMsgs = new SafetyMessages();

        /// <summary>
        /// Hold the flag to indicate the FirstTime Connection
        /// </summary>
        protected bool isFirstTime = true;

        /// <summary>
        /// Indicates whether the scope data is updated while refreshing.
        /// </summary>
        protected bool updateScopeDataWhileRefresh = true;

        /// <summary>
        /// Indicates whether the ATV logic data is updated while refreshing.
        /// </summary>
        protected bool updateAtvLogicDataWhileRefresh = true;

        /// <summary>
        /// Firmware versions which support the ethernet file upload.
        /// </summary>
        private List<string> supportedFWList =
            new List<string>
            {
                "V1.8IEXX",
                "V2.1IEXX",
                "V2.3IEXX"
            };
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an instance of <see cref="BasicUploadConfService"/> class.
        /// </summary>
        /// <param name="serviceId">This id must be unique within the service owner.</param>
        /// <param name="actionId">Action Id specific to the child upload services.</param>
        /// <param name="serviceOwner">
        /// Reference to this service owner. When a service performs an action in the field of devices,
        /// the absolute path to this object is used to refer to the device for which the action is relevant.
        ///            
        /// </param>
        public BasicUploadConfService(string serviceId, string actionId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            // Kept for ShowQuestionBox, in addition to the id passed to the base class.
            this.serviceId = serviceId;
            // Passed to every read, open, upload and close call of the transfer.
            actId = actionId;
        }

        #endregion Constructors

        #region Overridden Methods

        /// <summary>
        /// Called before service execution.
        /// </summary>
        /// <returns><c>true</c> if the service can be executed, <c>false</c> otherwise.</returns>
        public override bool BeforeExecute()
        {
            // The base check runs first. Parameter collection and the function manager lookup
            // happen even when the base returns false.
            bool beforeExecuteVal = base.BeforeExecute();

            // The upload lists are rebuilt on every execution, so option board changes between
            // runs are picked up.
            InitializaParameters();

            if (kernel != null)
            {
                // The function manager stays null when there is no kernel. ShowQuestionBox checks
                // for that before displaying its error panel.
                functionManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(cFunctionManagerBrickPath, kernel.DomainId));
            }

            return beforeExecuteVal;
        }

        /// <summary>
        /// Executes the service.
        /// </summary>
        /// <param name="arguments">
        /// Contains an array of objects, with information pertaining to the service.
        /// </param>
        /// <returns>
        /// Returns an array of objects, with the results of the service.
        /// </returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            // Default result: failure with no identification id. It is returned unchanged when the
            // downgraded mode is download-only.
            object[] retVal = new object[2] { false, null };

            // While the protocols manager is in timeout, nothing is read and the caller gets a
            // one-element array holding only false.
            if (!systemDeviceBrick.ProtocolsManager.IsInTimeout())
            {
                // A downgraded communication in download-only mode blocks the upload entirely, so
                // only an error is reported and LaunchUpload is never called.
                if (DowngradedCom() && (DowngradedMode() == _DOWNLOAD_ONLY_MODE))
                {
                    kernel.ServicesManager.NotifyError(
                        ErrorLevel.ERROR,
                        Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION);
                }
                else
                {
                    string compatibilityMode = CompatibilityMode();
                    // The compatibility dialog is shown only under downgraded communication, and
                    // only for a mode other than NUTRAL. A false answer from ShowQuestionBox stops
                    // the upload before any reset or transfer.
                    if (DowngradedCom() && (CompatibilityMode() != _NUTRAL_CMPT_MODE)
                        && !ShowQuestionBox(serviceId, CompatibilityMode()))
                    {
                        retVal[0] = false;
                        return retVal;
                    }

                    // For DEVICE_INCONSISTENT the parameter model is reset to factory settings
                    // before the upload. The reset only runs when consistency could be disabled.
                    if (compatibilityMode == _DEVICE_INCONST_CMPT_MODE)
                    {
                        if (pmBrick is ATV32ParametersManagerBrick)
                        {
                            var atvPmBrick = pmBrick as ATV32ParametersManagerBrick;

                            if (atvPmBrick.DisableConsistency())
                            {
                                // The finally block re-enables consistency even if the reset
                                // throws, so the model is not left with consistency switched off.
                                try
                                {
                                    atvPmBrick.ResetToFactorySettings();
                                }
                                finally
                                {
                                    atvPmBrick.EnableConsistency();
                                }
                            }
                        }
                    }
                    // The derived service decides the shape of the result. By the abstract
                    // contract, element 0 is the success flag and element 1 is the identification
                    // id.
                    retVal = LaunchUpload(arguments);
                }
            }
            else
            {
                retVal = new object[1] { false };
            }
            return retVal;
        }

        #endregion Overridden Methods

        #region Private Methods

        /// <summary>
        /// Collects the parameters to upload and the bricks and attributes used during the upload.
        /// </summary>
        private void InitializaParameters()
        {
            if (systemDeviceBrick != null)
            {
                extrDataParametersManager = systemDeviceBrick.ExtraDataParametersManager;
                currentUCAttribute = extrDataParametersManager.GetElement(currentUCPath) as IAttribute;
            }

            if (deviceModel != null)
            {
                // The RAM configuration is requested before the groups are read from the device
                // model.
                deviceModel.GetConfiguration("RAM");
                // The order of appends below is the order in which parameters are passed to
                // ReadNonConsecutiveParameters: settings, enumerated, ethernet, safety, then the
                // post-upload group. A missing group is simply skipped.
                parametersListToUpload = new List<IParameter>();

                // settings parameters stored in other files
                IGroup settingsGroup = deviceModel.GetGroup("SettingsParametersInOtherFilesGroup");
                if (settingsGroup != null)
                {
                    foreach (IParameter parameter in settingsGroup.GetParameters())
                    {
                        parametersListToUpload.Add(parameter);
                    }
                }

                // enumerated parameters missing from the settings group
                IGroup enumGroup = deviceModel.GetGroup("EnumParametersWhichAreNotInSettingsGroup");
                if (enumGroup != null)
                {
                    foreach (IParameter parameter in enumGroup.GetParameters())
                    {
                        parametersListToUpload.Add(parameter);
                    }
                }

                IConfiguration currentDriveConfig = systemDeviceBrick.ParametersManager.GetModel("Topology")
                    .GetConfiguration("System_Current").GetSubConfiguration("Drive_Current");
                IAttribute currentStandardMode = currentDriveConfig.GetParameter("Drive_Identification")
                    .GetAttribute("Drive_IsStandardMode");
                IConfiguration newDriveConfig = systemDeviceBrick.ParametersManager.GetModel("Topology")
                    .GetConfiguration("System_New").GetSubConfiguration("Drive_New");
                IAttribute newStandardMode = newDriveConfig.GetParameter("Drive_Identification")
                    .GetAttribute("Drive_IsStandardMode");

                // The current drive configuration takes precedence. The new configuration is
                // consulted only when the current standard mode attribute is missing or empty.
                // When both are empty, no ethernet parameters are added.
                bool ethernetTabExists = false;
                if ((currentStandardMode != null) && !string.IsNullOrEmpty(currentStandardMode.AsString()))
                {
                    IAttribute optionBoardName = currentDriveConfig.GetSubConfiguration("ATV32OB_Current")
                        .GetParameter("ATV32OB_Identification").GetAttribute("ATV32OB_Name");
                    ethernetTabExists = CheckIfOptionBoardParameterListTabExists(optionBoardName);
                }
                else if ((newStandardMode != null) && !string.IsNullOrEmpty(newStandardMode.AsString()))
                {
                    IAttribute optionBoardName = newDriveConfig.GetSubConfiguration("ATV32OB_New")
                        .GetParameter("ATV32OB_Identification").GetAttribute("ATV32OB_Name");
                    ethernetTabExists = CheckIfOptionBoardParameterListTabExists(optionBoardName);
                }

                // ethernet parameters only when the ethernet option board is used
                if (ethernetTabExists)
                {
                    IGroup ethernetGroup = deviceModel.GetGroup("EtherNetParametersGroup");
                    if (ethernetGroup != null)
                    {
                        foreach (IParameter parameter in ethernetGroup.GetParameters())
                        {
                            parametersListToUpload.Add(parameter);
                        }
                    }
                }

                IGroup safetyGroup = deviceModel.GetGroup("SafetyParameterGroup");
                if (safetyGroup != null)
                {
                    // The safety list is kept on its own as well as being merged into the upload
                    // list.
                    safetyParamList = safetyGroup.GetParameters();
                    foreach (IParameter parameter in safetyParamList)
                    {
                        parametersListToUpload.Add(parameter);
                    }
                }

                // The group reference is kept in a field as well as being merged into the upload
                // list.
                postUploadParamGroupForV1_3 = deviceModel.GetGroup("PostUploadParametersGroupForV1.3");
                if (postUploadParamGroupForV1_3 != null)
                {
                    foreach (IParameter parameter in postUploadParamGroupForV1_3.GetParameters())
                    {
                        parametersListToUpload.Add(parameter);
                    }
                }
            }

            // Resolved on every call, from a fixed brick path, whether or not a device model
            // exists.
            pmBrick = systemDeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(BRICK_PATH);
            // The option board name is read from the temporary topology. Later it is compared
            // against "Profinet" to decide whether monitoring parameters are read.
            currentSelectedOptionBoard = systemDeviceBrick.ParametersManager.GetAttribute(OptionBoardTempName);
        }

        /// <summary>
        /// Checks whether the option board has an ethernet parameter list tab.
        /// </summary>
        /// <param name="optionBoardNameAttr">The attribute holding the option board name.</param>
        /// <returns><c>true</c> if the tab exists, <c>false</c> otherwise.</returns>
        private bool CheckIfOptionBoardParameterListTabExists(IAttribute optionBoardNameAttr)
        {
            bool tabExists = false;
            // The match is exact and case-sensitive. A null attribute, or any other board name,
            // gives false.
            if ((optionBoardNameAttr != null) && optionBoardNameAttr.AsString().Equals("Modbus TCP - EtherNet IP"))
            {
                tabExists = true;
            }
            return tabExists;
        }

        /// <summary>
        /// To Sets the warning Ignored.
        /// </summary>
        /// <param name="isWarningIgnored">Warning Ignored Input.</param>
        private void SetWarningIgnored(bool isWarningIgnored)
        {
            // The attribute is resolved once and then cached for later calls.
            if (isWarningIgnoredAtt == null)
            {
                isWarningIgnoredAtt =
                systemDeviceBrick.ExtraDataParametersManager.GetElement(IS_WARNING_IGNORED_PATH)
                    as IAttribute;
            }
            isWarningIgnoredAtt.ChangeFrom(this, isWarningIgnored);

        }

        /// <summary>
        /// Gets the Is firsttime Warning.
        /// </summary>
        /// <returns> IsFirstTimeWarning</returns>
        private bool IsFirstTimeWarning()
        {

            // When the compatibility mode differs from the one stored at the previous upload, the
            // first-time flag is set back to true and the ignored flag is cleared. The new mode is
            // then stored, so the warning shows again after every mode change.
            prevUploadComptModeAtt =
                systemDeviceBrick.ExtraDataParametersManager.GetElement(PREV_UPLOAD_COMPTMODE_PATH)
                    as IAttribute;
            string compmtMode = CompatibilityMode();
            if (prevUploadComptModeAtt.AsString() != compmtMode)
            {
                SetFirstTimeWarning(true);
                SetWarningIgnored(false);
                prevUploadComptModeAtt.ChangeFromString(this, compmtMode);
            }
            // The first-time flag is re-read after the possible reset above, so the value returned
            // reflects that reset.
            firstTimeWarningAtt =
                systemDeviceBrick.ExtraDataParametersManager.GetElement(FIRST_UPLOAD_WARNING_PATH) as
                IAttribute;
            return firstTimeWarningAtt.AsBoolean();
        }

        /// <summary>
        /// Sets the Is firsttime Warning.
        /// </summary>
        /// <param name="isFirstTime">Firsttime Input.</param>
        private void SetFirstTimeWarning(bool isFirstTime)
        {

            // The attribute is resolved once and then cached for later calls.
            if (firstTimeWarningAtt == null)
            {
                firstTimeWarningAtt =
                    systemDeviceBrick.ExtraDataParametersManager.GetElement(FIRST_UPLOAD_WARNING_PATH)
                        as IAttribute;
            }
            firstTimeWarningAtt.ChangeFrom(this, isFirstTime);
        }

        /// <summary>
        /// Gets the device firmware version.
        /// </summary>
        /// <returns>firmware version</returns>
        private string GetDeviceFirmwareVersion()
        {
            // Reads the identification object at address 128. Element 2 of the returned words
            // holds the coupled version that is formatted below.
            ushort[] Vspemajorminorsvnrev = GetUShortValues(DRIVE_SERIAL_NUMBER_ADDRESS);
            return FormatVersionToString(Vspemajorminorsvnrev[VSPE_INDEX]);
        }

        /// <summary>
        /// Gets the DTM firmware version.
        /// </summary>
        /// <returns>Firmware Version</returns>
        private string GetDTMFirmwareVersion()
        {
            // This version comes from the topology model, not from the device. It is the value
            // compared against supportedFWList during the upload.
            return (systemDeviceBrick.ParametersManager.GetElement(firmwarePath) as IAttribute).AsString();

        }

        /// <summary>
        /// Reads the identification object at the given address from the device.
        /// </summary>
        /// <returns>
        /// The values of the object as an ushort array.
        /// </returns>
        private ushort[] GetUShortValues(byte address)
        {
            //This array will be the value to send to protocols manager to launch read of the specific Id 
            //Object
            ushort[] serialNumber = null;

            // Each read opens its own connection. The lock and the connection are always released
            // in the finally block, whatever the read returns; without the lock, the connection
            // is closed at once.
            object[] connectResult = protocolsManager.Connect();

            // When the connection fails, or the lock is not obtained, the method returns null.
            if ((connectResult != null) && (connectResult.Length != 0) && (bool)connectResult[0])
            {
                if (protocolsManager.LockProtocol())
                {
                    try
                    {
                        // Reads exactly one object, the trailing 1, from slave 1 on port 0.
                        object[] result =
                            protocolsManager.ExecuteCommunicationService(GET_OBJECT,
                                                                                    SYSTEM_DEVICE_ADD,
                                                                                    PORT_ID,
                                                                                    ACTION_ID,
                                                                                    address, (byte)1);

                        // test actionresults
                        if (result != null)
                        {
                            // Only a two-element result with a true flag and an object[] payload
                            // is parsed. The payload's element 1 is expected to be the raw byte[]
                            // of the object.
                            if ((result.Length == 2) && (bool)result[0] && (result[1].GetType() == typeof(object[])))
                            {
                                try
                                {
                                    object[] actionRes = (object[])result[1];
                                    serialNumber = ByteToShort((byte[])actionRes[1]);
                                }
                                catch (Exception)
                                {
                                    // Any cast or indexing failure while parsing yields a single
                                    // zero word instead of an exception.
                                    serialNumber = new ushort[1];
                                }
                            }
                        }
                        // Covers a rejected result and an empty or odd-length byte array, for
                        // which ByteToShort returns null.
                        if (serialNumber == null)
                        {
                            serialNumber = new ushort[1];
                        }
                    }
                    finally
                    {
                        protocolsManager.ReleaseProtocolLock();
                        protocolsManager.Disconnect();
                    }
                }
                else
                {
                    protocolsManager.Disconnect();
                }
            }
            return serialNumber;
        }

        /// <summary>
        /// this method creates a string representation of product version out of the array of values enum type
        /// firmware version byet array 
        /// </summary>
        /// <param name="productVersionCoupled">enum type ushort array </param>
        /// <returns>returns a string that represents the product version</returns>
        public string FormatVersionToString(ushort productVersionCoupled)
        {
            // The high byte holds the major digits and the low byte the minor digits, one hex
            // nibble each. Example: 0x1804 gives "V1.8IE04", and 0x2137 gives "V2.1IE37".
            byte coupledmajorVersion = GetMostSignificantByte(productVersionCoupled);
            byte coupledMinorVersion = GetLeastSignificantByte(productVersionCoupled);

            byte firstmajordigit = (byte)((coupledmajorVersion >> 4) & 0x0F);
            byte secondmajordigit = (byte)(coupledmajorVersion & 0x0F);
            byte firstminordigit = (byte)((coupledMinorVersion >> 4) & 0x0F);
            byte secondminordigit = (byte)(coupledMinorVersion & 0x0F);

            // Each nibble is printed as one hex digit, so a nibble of 10 to 15 appears as A to F.
            return "V" + firstmajordigit.ToString("X") + "." + secondmajordigit.ToString("X") + "IE" + firstminordigit.ToString("X") + secondminordigit.ToString("X");
        }


        /// <summary>
        /// gets the low weight byte from a ushort
        /// </summary>
        /// <param name="code">ushort code</param>
        /// <returns>least significalt byte</returns>
        public byte GetLeastSignificantByte(ushort code)
        {
            return (byte)(code & 0xff);
        }

        /// <summary>
        /// get the most significant bytes
        /// </summary>
        /// <param name="code">ushort code</param>
        /// <returns>most significant byte</returns>
        public byte GetMostSignificantByte(ushort code)
        {
            // shift the value 8 bits right and convert to a byte
            return (byte)((code >> 8) & 0xff);
        }
        /// <summary>
        /// Converts a byte array in to ushot array
        /// </summary>
        /// <param name="bytesArray">byte array</param>
        /// <returns>Returns ushotarray</returns>
        public ushort[] ByteToShort(byte[] bytesArray)
        {
            ushort[] ShortArray = null;
            // An empty array or an odd-length array returns null rather than a partial result.
            if ((bytesArray.Length != 0) && (bytesArray.Length % 2 == 0)) //It also checks for Odd length
            {
                int shortArrayLen = bytesArray.Length / 2; //since each ushort element takes up 2 indices in the Byte Array


                ShortArray = new ushort[shortArrayLen];

                for (int i = 0; i < shortArrayLen; i++)
                {
                    // Bytes are paired big-endian. For example, { 0x12, 0x34, 0x00, 0x0A } gives {
                    // 0x1234, 0x000A }.
                    ShortArray[i] = GetWord(bytesArray[i * 2], bytesArray[(i * 2) + 1]);
                }
            }
            return ShortArray;
        }

        /// <summary>
        /// Copies the specified first byte.
        /// </summary>
        /// <param name="firstByte">The first byte.</param>
        /// <param name="secondByte">The second byte.</param>
        /// <returns></returns>
        protected static ushort GetWord(byte firstByte, byte secondByte)
        {
            // The first byte becomes the high byte. Example: 0x12 and 0x34 give 0x1234.
            return (ushort)((firstByte << 8) | secondByte);
        }

        /// <summary>
        /// Shows the question box.
        /// </summary>
        /// <param name="currentServiceId">The current service id.</param>
        /// <param name="compatibilityMode">The compatibility mode.</param>
        /// <returns></returns>
        public bool ShowQuestionBox(string currentServiceId, string compatibilityMode)
        {
            // Modes without a case here, including NUTRAL, show nothing and return true.
            bool retVal = true;

            DialogBoxUtility.DialogBoxStyle dialogStyle = DialogBoxUtility.DialogBoxStyle.OK;

            IList<string> drivemsgs = new List<string>();

            switch (compatibilityMode)
            {
                // Informs only. The dialog has an OK button alone, and the upload continues
                // afterwards.
                case _DRIVE_SUPR_CMPT_MODE: //InconsistanceMode-2

                    drivemsgs.Add(Resources.FWC_STMT_TITLE);
                    drivemsgs.Add(Resources.FWC_STMT_UPLOAD_AVOIDANCE_SUPIRIOR);
                    dialogStyle = DialogBoxUtility.DialogBoxStyle.OK;
                    DisplayModalDialogBox("CompatConfirmationId", true,
                                          new object[] { drivemsgs, dialogStyle });
                    retVal = true;
                    break;
                // This is the only mode that returns false, which makes DoExecute abort the
                // upload. The error panel is shown only when a function manager was found.
                case _DRIVE_INCONST_CMPT_MODE: //DriveInconsist-1
                    if (functionManager != null)
                    {
                        functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1014" });
                    }
                    retVal = false;
                    break;
                case _DRIVE_LESS_CMPT_MODE: //DeviceLess
                    retVal = true;
                    break;
                // Informs only. DoExecute then resets this model to factory settings before
                // uploading.
                case _DEVICE_INCONST_CMPT_MODE: //DeviceInconsist-3

                    drivemsgs.Add(Resources.FWC_STMT_TITLE);
                    drivemsgs.Add(Resources.FWC_STMT_UPLOAD_AVOIDANCE_DEVICE_INCONST);
                    dialogStyle = DialogBoxUtility.DialogBoxStyle.OK;
                    DisplayModalDialogBox("CompatConfirmationId", true,
                                          new object[] { drivemsgs, dialogStyle });
                    retVal = true;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Transfers configuration parameter from Drive to System device.
        /// </summary>
        /// <param name="arguments">None.</param>
        /// <returns>
        /// An array of objects. The first element <see cref="System.Boolean"/>
        /// returns either <c>true</c> if the service execution is a success or <c>false</c> otherwise.
        /// </returns>
        protected object[] TransfertDeviceConfiguration(object[] arguments)
        {
            object[] serviceResult = new object[] { false };

            object[] uploadConnInfo = null;

            // On the Modbus serial link, the upload uses its own connection, built from the first
            // element of the user connection info.
            if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID)
            {
                uploadConnInfo = protocolsManager.GetUserConnectionInfoAsObjects();
                if ((uploadConnInfo != null) && (uploadConnInfo.Length != 0))
                {
                    // The connection result is kept as the current connection id for the rest of
                    // the transfer; the connection info is kept for the disconnect.
                    ConnectionId = protocolsManager.Connect(true, new[] { uploadConnInfo[0], 20000 });
                }
            }
            serviceResult[0] = UploadParameterFromDevice();

            // Any failed transfer, whether from parameters or files, shows the interruption danger
            // screen before returning.
            if (!(bool)serviceResult[0])
            {
                DisplayModalDialogBox(_TransferInterruptionDangerScreenGuiId, false, null);
            }

            // The disconnect runs only when a connection was attempted above. When no connection
            // info was available, no disconnect is made.
            if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID && uploadConnInfo != null && uploadConnInfo.Length != 0)
            {
                protocolsManager.Disconnect(true, new[] { uploadConnInfo[0], 12000 });
            }
            return serviceResult;
        }

        /// <summary>
        /// Transfers the parameter from device.
        /// </summary>
        /// <returns>Returns true or false based on Data Transfer from configuration tab</returns>
        private bool UploadParameterFromDevice()
        {
            bool fileUploadStat = false;
            // get device firmware version
            string drvFirmwareVersion = GetDTMFirmwareVersion();

            
            var notifyMessage =  Resources.UploadingParameters;
            //notify progress
            NotifyProgress(notifyMessage,100, 0);

            // The two files always uploaded. Each 4-byte buffer is parsed into a FileId from
            // offset 0.
            byte[] fileId1 = new byte[4] { 0x00, 0x00, 0x0A, 0x00 };
            byte[] fileId2 = new byte[4] { 0x00, 0x00, 0x12, 0x00 };

            FileId file1 = new FileId();

            FileId file2 = new FileId();

            file1.FromBuffer(fileId1, 0);

            file2.FromBuffer(fileId2, 0);

            IList<FileId> fldFilesList = new List<FileId>
            {
            file1,
            file2
            };

            // Stays default unless the firmware version is supported. It is uploaded only under
            // that same check further down.
            FileId file3 = new FileId();

            // if the device part firmware version is in the supported list
            // prepare the ethernet file id
            if (supportedFWList.Contains(drvFirmwareVersion))
            {
                byte[] fileId3 = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
                file3.FromBuffer(fileId3, 0);
            }

            // The status starts true, so it holds if the parameter read returns null. Each failed
            // file then clears it.
            fileUploadStat = true;

            string firmwareVersion1 = "V1";
            string firmwareVersion2 = "V2";

            // Consistency is switched off for the whole transfer and switched back on at the end.
            // The same applies to configuration updates, which are blocked after the parameter
            // read.
            var atvport = deviceBrick.ParametersManager as ATV32ParametersManager.IATV32ParametersManagerPort;
            atvport.DisableConsistency();

            //notify progress
            NotifyProgress(notifyMessage,100, 1);


            // All collected parameters are read in one call before any file is transferred. Its
            // result replaces the initial status.
            object[] parametersResult = ReadNonConsecutiveParameters(parametersListToUpload,actId);


            if (parametersResult != null)
            {
                fileUploadStat = (bool)parametersResult[0];
            }

            NotifyProgress(notifyMessage,100, 30);
            atvport.DisableConfigurationUpdate(true);


            bool result = false;
            // On Modbus serial, no system open is needed and the transfer proceeds directly. On
            // other links, the files are transferred only if OpenSystemForUpload returns a result.
            if (protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID)
            {
                result = true;
            }
            else
            {

                if (OpenSystemForUpload(actId) != null)
                {
                    result = true;
                }
            }

            uint totalfilecounts = (uint)fldFilesList.Count;

            // With two files the total is 20 and each file reports filecounter * 5. The first file
            // reports 10 of 20 and the second 15 of 20, which keeps the bar between the 30
            // reported earlier and the 90 reported after the loop.
            uint filecounter = 2;
            if (result)
            {
                string strFileVersion = string.Empty;

                // start the count to 2 in order to avoid a round close to 0 for a first file over 10

                foreach (FileId id in fldFilesList)
                {
                    byte[] cfData = UploadFile(SYSTEM_DEVICE_ADD, id,actId);
                    if (cfData != null)
                    {
                        NotifyProgress(notifyMessage,(totalfilecounts * 10), filecounter * 5);
                        string strFileID = id.ToString();
                        // A file ID known under V1 takes V1. Only otherwise is V2 tried.
                        if (deviceModel.FileExists(strFileID, firmwareVersion1))
                        {
                            strFileVersion = firmwareVersion1;
                        }
                        else if (deviceModel.FileExists(strFileID, firmwareVersion2))
                        {
                            strFileVersion = firmwareVersion2;
                        }
                        UpdateFileWithData(strFileID, strFileVersion, cfData);
                    }
                    else
                    {
                        // Once a file has failed, the status stays false for the rest of the loop.
                        fileUploadStat &= false;
                    }
                    filecounter++;
                }
                NotifyProgress(notifyMessage,100,90);
                // The same supported-firmware check that prepared file3 decides whether it is
                // uploaded.
                if (supportedFWList.Contains(drvFirmwareVersion))
                {
                    byte[] file3Data = UploadFile(SYSTEM_DEVICE_ADD, file3,actId);
                    if (file3Data != null)
                    {
                        string strFileID = file3.ToString();
                        if (deviceModel.FileExists(strFileID, firmwareVersion1))
                        {
                            strFileVersion = firmwareVersion1;
                        }
                        else if (deviceModel.FileExists(strFileID, firmwareVersion2))
                        {
                            strFileVersion = firmwareVersion2;
                        }
                        UpdateFileWithData(strFileID, strFileVersion, file3Data);
                    }
                    else
                    {
                        fileUploadStat &= false;
                    }
                }

                // check if the option board is profinet
                if ((currentSelectedOptionBoard != null) &&
                    (currentSelectedOptionBoard.AsString() == "Profinet"))
                {
                    var profinetMonitoringParameters = pmBrick.GetModel(MODEL_ID).
                               GetGroup(PROFINET_MONITORING_GROUP).
                               GetParameters();

                    // upload the Profinet monitoring parameters
                    object[] profinetResult = ReadNonConsecutiveParameters(profinetMonitoringParameters,actId);

                    // check results
                    if (profinetResult != null)
                    {
                        // A failed Profinet read fails the upload; a success keeps the status
                        // gathered so far.
                        fileUploadStat &= (bool)profinetResult[0];
                    }
                }
                // notify progress
                NotifyProgress(notifyMessage,100, 100);
            }

            // The system is closed only on links where it was opened, which means everything but
            // Modbus serial.
            if (!(protocolsManager.GetWorkingPhysicalProtocol() == MODBUS_SL_ID))
            {
                CloseSystem(actId);
            }
            // Configuration updates are re-enabled before consistency, the reverse of the order in
            // which they were disabled.
            atvport.DisableConfigurationUpdate(false);
            atvport.EnableConsistency();

            // notify progress
            NotifyProgress(notifyMessage,100, 100);

            return fileUploadStat;
        }

        /// <summary>
        /// Parameter:Downgradedcom value
        /// </summary>
        /// <returns>DowngradedCom value.</returns>
        private bool DowngradedCom()
        {

            // True when the tool runs with downgraded communication. Combined with the modes
            // below, it decides whether the upload is blocked or a dialog is shown.
            return ((systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDCOMPATH)) as IAttribute).AsBoolean();
        }
        /// <summary>
        /// Parameter:DowngradedMode
        /// </summary>
        /// <returns>DowngradedModevalue</returns>
        private string DowngradedMode()
        {
            return ((systemDeviceBrick.ExtraDataParametersManager.GetElement(DOWNGRADEDMODEPATH)) as IAttribute).AsString();
        }
        /// <summary>
        /// Parameter:Compatibility Mode
        /// </summary>
        /// <returns>Compatibility Mode</returns>
        private string CompatibilityMode()
        {
            return ((systemDeviceBrick.ExtraDataParametersManager.GetElement(COMPATIBILITYMODEPATH)) as IAttribute).AsString();
        }

        /// <summary>
        /// Updates the file with data.
        /// </summary>
        /// <param name="fileIdentifier">The file identifier.</param>
        /// <param name="fileVersion">The file version.</param>
        /// <param name="data">The file content.</param>
        private void UpdateFileWithData(string fileIdentifier, string fileVersion, byte[] data)
        {
            // cf file is updated
            deviceModel.SetFileContent(fileIdentifier, fileVersion, data);
        }

        /// <summary>
        /// Protection unlock call to all devices of a hierarchy.
        /// </summary>
        /// <param name="device">The device currently connected.</param>
        /// <param name="currentAction">The current action.</param>
        /// <returns>
        /// An array of objects. The first element <see cref="System.Boolean"/>
        /// returns either <c>true</c> if the service execution is a success or <c>false</c> otherwise.
        /// </returns>
        protected object[] ProtectionUnlock(IDeviceBrick device, int currentAction)
        {
            // Defaults to success when no device in the hierarchy offers the unlock service.
            var retValue = new object[] { true };

            if (device.SynchronousServiceExists("ATV32ProtectionUnlock"))
            {
                retValue = device.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock",
                                                                            currentAction);
            }

            // Only direct sub devices are visited. The value returned is the first failed result,
            // or the last device's result when all succeeded.
            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                if (subDevice.SynchronousServiceExists("ATV32ProtectionUnlock"))
                {
                    object[] subDeviceResult = subDevice.ExecuteSynchronousDeviceService("ATV32ProtectionUnlock",
                                                                                   currentAction);
                    retValue = (bool)retValue[0] ? subDeviceResult : retValue;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Protection relock call to all devices of a hierarchy.
        /// </summary>
        /// <param name="device">The device currently connected.</param>
        protected void ProtectionRelock(IDeviceBrick device)
        {
            // Relock, unlike unlock, recurses through the hierarchy. A sub device without the
            // relock service is not descended into.
            if (device.SynchronousServiceExists("ATV32ProtectionRelock"))
            {
                device.ExecuteSynchronousDeviceService("ATV32ProtectionRelock", null);
            }

            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                if (subDevice.SynchronousServiceExists("ATV32ProtectionRelock"))
                {
                    ProtectionRelock(subDevice);
                }
            }
        }

        #endregion Private Methods
    }
}
