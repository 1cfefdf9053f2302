/*
 * Polls the drive once per cycle and mirrors its state into the device model. Under the protocol
 * lock, DoExecute reads a packed status word and a velocity, then reads a fixed list of RAM
 * parameters in one request into currentParamValues. UpdateStatus decodes the status word bit by
 * bit into attributeValuesToChange and writes the command-panel attributes (local stop, forced
 * local, run allowed, operation enabled) directly; DoExecute then applies the pending device
 * states, copies polled parameters into their RAM attributes and writes the velocity.
 * BeforeExecute must run first, because InitializaParameters resolves the attributes, the
 * parameter list and the statusAttributes map that every later step reads; EndExecute clears that
 * map. Each cycle ends by enabling or disabling functions from running, connection, locked-mode
 * and HMIS state, then running the compatibility check.
 */
#region References
using System;
using System.Collections.Generic;
using System.Linq;
using ArchitectureLayer.Architecture.Attributes;
using System.Diagnostics;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Model;
using ATV32ParametersManager;
using ATV32DriveV1DeviceServices.Common;
using DD.SysDev.Architecture;
#endregion

namespace ATV32DriveV1DeviceServices.Connect
{
    /// <remarks>
    /// <img src="../ImagesResources/DeviceServices/Connect/SynchronizeStates.jpg" />
    /// </remarks>
    [DefaultService(true)]
    public class SynchronizeStatesDriveV1 : TransferService
    {


        #region Constantes Privées

        /// <summary>
        /// Identifier handed both to the base TransferService constructor and to the
        /// CompatibilityMonitoring instance created in InitializaParameters, so both report under
        /// the same service name.
        /// </summary>
        private const string SERVICE_ID = "StatesSynchro";
        
        /// <summary>
        /// Sent as the third argument of the UpdateStatusAndVelocity request in DoExecute; the
        /// communication layer receives it alongside the object count, port and read size.
        /// </summary>
        public const string STATES_SYNCHRO_ACTION_ID = "SynchroStates";

        /// <summary>
        /// Extra-data model that holds the DeviceStates, ATVCommandState, AdditionnalStates and
        /// FaultDetection configurations this service writes to.
        /// </summary>
        private const string ENVIRONEMENT_MODEL_ID = "Environment";
        /// <summary>
        /// Communication service run at the start of every cycle; DoExecute only uses its answer
        /// when it is a two-element array of a success flag and an Object[] of { uint status,
        /// ushort velocity }.
        /// </summary>
        private const string UPDATE_STATUS_REQUEST_ID = "UpdateStatusAndVelocity";
        
        /// <summary>
        /// Single-object read service used by GetETAValue and GetUNTValue, each of which reads one
        /// 2-byte register at a Modbus address taken from the RAM configuration.
        /// </summary>
        private const string OBJECT_READ_REQUEST_ID = "IocReadObject";


        /// <summary>
        /// Parameter ids inside the DeviceStates configuration; each serves as the key in both
        /// statusAttributes (the target attribute) and attributeValuesToChange (the pending value
        /// for this cycle).
        /// </summary>
        const string MEMO_IN_PROGRESS = "MemoInProgress";
        const string HIGH_POWER_SUPPLY = "HighPowerSupply";
        const string MOTOR_RUNNING = "MotorRunning";
        const string CURRENT_INJECTION = "CurrentInjection";
        const string RUNNING_FORWARD = "RunningForward";
        const string IN_FAULT = "InFault";
        const string FAULT_DETAILS = "FaultDetails";
        const string FAULT_RESET_ALLOWED = "FaultResetAllowed";
        const string DEVICE_CONTROLED_BY_ANOTHER_PS3 = "DeviceControledByAnotherPS3";
        const string DEVICE_CONTROLED_BY_PS3 = "DeviceControledByPS3";
        const string LOCAL_MODE_FORCED = "LocalModeForced";
        const string READY_FOR_GATING_REQUEST = "ReadyForGatingRequest";
        const string DISABLE_VOLTA = "NotReadyForGatingRequest_DisableVolta";
        const string DC_STOP = "NotReadyForGatingRequest_DCStop";
        const string FAST_STOP = "NotReadyForGatingRequest_FastStop";
        const string POWER_REMOVAL = "NotReadyForGatingRequest_PowerRemoval";
        const string VELOCITY = "Velocity";
        /// <summary>
        /// The 17 DeviceStates ids looked up in InitializaParameters; an id whose parameter is
        /// absent from the configuration gets no entry in statusAttributes, so ChangeAttributeValue
        /// silently drops values for it.
        /// </summary>
        private readonly string[] DEVICE_STATES =
        {
            MEMO_IN_PROGRESS,HIGH_POWER_SUPPLY,MOTOR_RUNNING,CURRENT_INJECTION,
            RUNNING_FORWARD, IN_FAULT,FAULT_DETAILS,FAULT_RESET_ALLOWED,DEVICE_CONTROLED_BY_ANOTHER_PS3,
            DEVICE_CONTROLED_BY_PS3, LOCAL_MODE_FORCED,READY_FOR_GATING_REQUEST, DISABLE_VOLTA,
            DC_STOP, FAST_STOP, POWER_REMOVAL, VELOCITY
        };

        /// <summary>
        /// Paths use the MDL#|CFG#|PRM#|ATB# form understood by
        /// ExtraDataParametersManager.GetElement; each is resolved lazily on first use and the
        /// resulting attribute is cached in a field below.
        /// </summary>
        private const string IS_WARNING_IGNORED_PATH = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#IsWarningIgnored|ATB#value";
        /// <summary>
        /// Name of the attribute carried by every ATVCommandState parameter; the Environment
        /// DeviceStates parameters use "value" instead.
        /// </summary>
        protected const string COMMAND_STATE_ATTRIB = "command.state";
        /// <summary>
        /// Bare parameter id used by SetRunAllowedState, which resolves RunAllowed through
        /// commandStatesConfig rather than through the full STATE_RUN_ALLOWED path.
        /// </summary>
        protected const string STATE_RUN_ALLOWED_PARAM = "State_RunAllowed";
        protected const string STATE_RUN_ALLOWED = "MDL#Environment|CFG#ATVCommandState|PRM#State_RunAllowed|ATB#command.state";
        protected const string STATE_FORWARD_ALLOWED = "MDL#Environment|CFG#ATVCommandState|PRM#State_ForwardAllowed|ATB#command.state";
        protected const string STATE_RESET_ALLOWED = "MDL#Environment|CFG#ATVCommandState|PRM#State_ResetAllowed|ATB#command.state";
        protected const string STATE_VALUE_ALLOWED = "MDL#Environment|CFG#ATVCommandState|PRM#State_ValueAllowed|ATB#command.state";
        protected const string STATE_RUNNING = "MDL#Environment|CFG#ATVCommandState|PRM#State_Running|ATB#command.state";
        protected const string STATE_RUNCOMMAND_ENABLED = "MDL#Environment|CFG#ATVCommandState|PRM#State_RunCommandEnabled|ATB#command.state";
        /// <summary>
        /// Set to true by SetSynchroServiceStartedAttribute after every cycle in which the
        /// parameter read succeeds.
        /// </summary>
        protected const string SYNCHRO_SERVICE_STARTED = "MDL#Environment|CFG#AdditionnalStates|PRM#SynchroServiceStarted|ATB#value";
        protected const string STATE_CONNECTED = "MDL#Environment|CFG#ATVCommandState|PRM#State_IsConnected|ATB#command.state";
        protected const string STATE_LOCAL_FORCING_ACTIVE = "MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state";
        protected const string NOT_READY_FOR_GATING_REQUEST_FASTSTOP = "MDL#Environment|CFG#DeviceStates|PRM#NotReadyForGatingRequest_FastStop|ATB#value";
        /// <summary>
        /// Same DeviceStates MotorRunning "value" attribute that this service writes through
        /// statusAttributes, so IsMotorRunning reads back what the last applied cycle stored.
        /// </summary>
        protected const string MOTOR_RUNNING_STATE = "MDL#Environment|CFG#DeviceStates|PRM#MotorRunning|ATB#value";
        /// <summary>
        /// Firmware version lives in the Topology model and is read through
        /// systemDeviceBrick.ParametersManager, not through the extra-data manager used for the
        /// Environment paths.
        /// </summary>
        private const string firmwareVersionPath = "MDL#Topology|CFG#System_Temp|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version";
        /// <summary>
        /// Compared by exact string equality: only when the drive reports one of these strings are
        /// STFR, SAF1, SAF2 and SF00 to SF11 resolved and polled; any other value leaves those 15
        /// parameters out entirely.
        /// </summary>
        private List<string> supportedFWList = new List<string> { "V1.8IEXX", "V2.1IEXX", "V2.3IEXX", "V2.5IEXX", "V2.7IEXX" };

        /// <summary>
        /// Command attributes resolved as a side effect of IsStateRunning; UpdateStatus sets
        /// Command_Reverse or Command_Forward to true when the input assigned to SAF or SAR is
        /// active.
        /// </summary>
        protected const string COMMAND_REVERSE = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Reverse|ATB#command.state";
        protected const string COMMAND_FORWARD = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Forward|ATB#command.state";
        protected const string COMMAND_RUN = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Run|ATB#command.state";

        #endregion

        #region Variables Privées

        /// <summary>
        /// Lazily resolved attribute caches: null until their first lookup, then kept for the life
        /// of the instance, because neither EndExecute nor BeforeExecute resets them.
        /// </summary>
        IAttribute isWarningIgnoredAtt = null;

        IAttribute stateRunAllowedAtt = null;
        IAttribute stateForwardAllowedAtt = null;
        IAttribute stateResetAllowedAtt = null;
        IAttribute stateValueAllowedAtt = null;
        IAttribute stateRunningAtt = null;
        IAttribute commandReverseAtt = null;
        IAttribute commandForwardAtt = null;
        IAttribute commandRunAtt = null;
        IAttribute stateConnectedAtt = null;
        IAttribute stateRunCommandEnabledAtt = null;
        IAttribute synchroServiceStartedAtt = null;

        IAttribute motorRunningAtt = null;

        /// <summary>
        /// FLU value (as the enum's string) seen on the previous cycle; the command-panel allowed
        /// states are rewritten only when the current FLU string differs from it, and it starts as
        /// "FNO" for the first comparison.
        /// </summary>
        string prevFLUAttribute = "FNO";

        /// <summary>
        /// HMIS display string from the previous ToggleStateRunAllowed call, so RunAllowed is
        /// rewritten only when the HMIS string changes between cycles.
        /// </summary>
        string prevHMISAttributeValue = "";

        /// <summary>
        /// Maps each DeviceStates id to its "value" attribute; rebuilt in InitializaParameters and
        /// emptied by EndExecute, after which ChangeAttributeValue writes nothing.
        /// </summary>
        private Dictionary<string, IAttribute> statusAttributes = null;

        /// <summary>
        /// Obtained with an "as" cast, so it is null when the parameters manager does not implement
        /// this port interface.
        /// </summary>
        IATV32ParametersManagerPort ps3PmPort = null;

        /// <summary>
        /// Stays null when systemDeviceBrick is null, and a null value makes both firmware checks
        /// false, so the safety-function parameters are skipped.
        /// </summary>
        IAttribute firmwareVersionAttribute;

        /// <summary>
        /// Refreshed every cycle from the DeviceProtection ContinueInLockedMode attribute; when
        /// true, the oscilloscope and configuration functions are disabled whether or not the motor
        /// runs.
        /// </summary>
        bool isContinueLockedMode = false;

        #endregion

        #region Constructeur

        /// <summary>
        /// Hands SERVICE_ID and the owner to the base service and keeps the owner for function
        /// enabling and compatibility checks.
        /// </summary>
        public SynchronizeStatesDriveV1(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {
            // Direct cast, so an owner that is not a DeviceBrick throws InvalidCastException here
            // rather than later.
            this.currentDevice = (DeviceBrick)serviceOwner;
        }
        #endregion

        #region Méthode(s)

        #region Public Methods

        /// <summary>
        /// Returns the base result unchanged but always reinitializes parameters, even when the
        /// base reports false; each call replaces the dictionaries, the parameter list and the
        /// compatibility monitor.
        /// </summary>
        public override bool BeforeExecute()
        {
            bool result = base.BeforeExecute();

            InitializaParameters();
            return result;
        }
        /// <summary>
        /// Parameters read together in one ReadNonConsecutiveParametersValue call each cycle; the
        /// reply is a name-to-raw-ushort dictionary that the Update*Param methods and the Get*
        /// helpers look up by parameter name.
        /// </summary>
        private IList<IParameter> addParamsList = null;

        /// <summary>
        /// Resolves every RAM, DeviceStates and ATVCommandState attribute this service touches and
        /// builds addParamsList. Only SMSS, GDLS, EBHT, MSTP and PRST are null-checked; every other
        /// parameter is dereferenced directly, so a configuration lacking one of them throws
        /// NullReferenceException during initialization.
        /// </summary>
        private void InitializaParameters()
        {
            // A new monitor per initialization; DoExecute checks its InconsistentMode every cycle
            // that is not in timeout.
            compatibilityMonitoring = new CompatibilityMonitoring(currentDevice);
            compatibilityMonitoring.ServiceID = SERVICE_ID;
            statusAttributes = new Dictionary<string, IAttribute>(16);
            addParamsList = new List<IParameter>();
            // Filled by UpdateStatus and drained by DoExecute and UpdateStateParameterValues
            // within the same cycle.
            attributeValuesToChange = new Dictionary<string, Object>();
            ps3PmPort = this.systemDeviceBrick.ParametersManager as IATV32ParametersManagerPort;

            // RAM configuration is the source of every polled drive parameter and of the Modbus
            // addresses used for direct register reads.
            ramConfiguration = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME);
            DownloadStatusConfiguration = deviceModel.GetConfiguration(DOWNLOAD_CONFIGURATION_NAME);
            IParameter downloadStatusParam = DownloadStatusConfiguration.GetParameter(DOWNLOAD_STATUS_PARAMETER_NAME);
            // This attribute object is the lock target in DoExecute, so the parameter poll and its
            // application never overlap with other code locking the same object; if it is null the
            // poll is skipped.
            downloadInProgress = downloadStatusParam.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter adcParameter = ramConfiguration.GetParameter(ADC_PARAMETER_NAME);
            adcValueAttrib = adcParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter hmisParameter = ramConfiguration.GetParameter(HMIS_PARAMETER_NAME);
            hmisValueAttrib = hmisParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter dp0Parameter = ramConfiguration.GetParameter(DP0_PARAMETER_NAME);
            dp0ValueAttrib = dp0Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter etaParameter = ramConfiguration.GetParameter(ETA_PARAMETER_NAME);
            etaValueAttrib = etaParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            // The mbAddress attribute is unboxed with a (ushort) cast, which throws
            // InvalidCastException unless the boxed object is exactly a ushort; the value is then
            // widened into the uint field.
            etaAddressAttrib = ramConfiguration.GetParameter(ETA_PARAMETER_NAME).GetAttribute(MB_ADDRESS_ATTRIBUTE_NAME);
            DRIVE_ETA_ADDRESS = (ushort)etaAddressAttrib.AsObject();

            IParameter etiParameter = ramConfiguration.GetParameter(ETI_PARAMETER_NAME);
            etiValueAttrib = etiParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            etiAddressAttrib = ramConfiguration.GetParameter(ETI_PARAMETER_NAME).GetAttribute(MB_ADDRESS_ATTRIBUTE_NAME);
            DRIVE_ETI_ADDRESS = (ushort)etiAddressAttrib.AsObject();

            IParameter tccParameter = ramConfiguration.GetParameter(TCC_PARAMETER_NAME);
            tccValueAttrib = tccParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter benParameter = ramConfiguration.GetParameter(BEN_PARAMETER_NAME);
            benValueAttrib = benParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter fbstParameter = ramConfiguration.GetParameter(FBST_PARAMETER_NAME);
            fbstValueAttrib = fbstParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter fbcdParameter = ramConfiguration.GetParameter(FBCD_PARAMETER_NAME);
            fbcdValueAttrib = fbcdParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter fbrmParameter = ramConfiguration.GetParameter(FBRM_PARAMETER_NAME);
            fbrmValueAttrib = fbrmParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter fbftParameter = ramConfiguration.GetParameter(FBFT_PARAMETER_NAME);
            fbftValueAttrib = fbftParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter stosParameter = ramConfiguration.GetParameter(STOS_PARAMETER_NAME);
            stosValueAttrib = stosParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter slssParameter = ramConfiguration.GetParameter(SLSS_PARAMETER_NAME);
            slssValueAttrib = slssParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter ss1sParameter = ramConfiguration.GetParameter(SS1S_PARAMETER_NAME);
            ss1sValueAttrib = ss1sParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter smssParameter = ramConfiguration.GetParameter(SMSS_PARAMETER_NAME);
            // SMSS and GDLS are optional; their attributes stay null when the parameter is absent,
            // and both must be present before either is polled or updated.
            if (smssParameter != null)
            {
                smssValueAttrib = smssParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }
            IParameter gdlsParameter = ramConfiguration.GetParameter(GDLS_PARAMETER_NAME);
            if (gdlsParameter != null)
            {
                gdlsValueAttrib = gdlsParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }
            // Declared null outside the firmware branch so that the later firmware check can add
            // them to addParamsList under exactly the same condition that resolved them.
            IParameter stfrParameter = null;
            IParameter saf1Parameter = null;
            IParameter saf2Parameter = null;
            IParameter sf00Parameter = null;
            IParameter sf01Parameter = null;
            IParameter sf02Parameter = null;
            IParameter sf03Parameter = null;
            IParameter sf04Parameter = null;
            IParameter sf05Parameter = null;
            IParameter sf06Parameter = null;
            IParameter sf07Parameter = null;
            IParameter sf08Parameter = null;
            IParameter sf09Parameter = null;
            IParameter sf10Parameter = null;
            IParameter sf11Parameter = null;
            if (systemDeviceBrick != null)
            {
                // The element is cast to IAttribute; if the path resolves to something else the
                // cast throws.
                firmwareVersionAttribute = (IAttribute)systemDeviceBrick.ParametersManager.GetElement(firmwareVersionPath);
            }

            // Example: a drive reporting "V2.3IEXX" resolves the 15 safety-function parameters,
            // while "V2.2IEXX" leaves both parameters and attributes null. This condition must
            // stay identical to the one guarding their addition to addParamsList, or null entries
            // would be queued for reading.
            if (firmwareVersionAttribute != null && supportedFWList.Contains(firmwareVersionAttribute.AsString()))
            {
                stfrParameter = ramConfiguration.GetParameter(STFR_PARAMETER_NAME);
                stfrValueAttrib = stfrParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

                saf1Parameter = ramConfiguration.GetParameter(SAF1_PARAMETER_NAME);
                saf1ValueAttrib = saf1Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                saf2Parameter = ramConfiguration.GetParameter(SAF2_PARAMETER_NAME);
                saf2ValueAttrib = saf2Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf00Parameter = ramConfiguration.GetParameter(SF00_PARAMETER_NAME);
                sf00ValueAttrib = sf00Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf01Parameter = ramConfiguration.GetParameter(SF01_PARAMETER_NAME);
                sf01ValueAttrib = sf01Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf02Parameter = ramConfiguration.GetParameter(SF02_PARAMETER_NAME);
                sf02ValueAttrib = sf02Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf03Parameter = ramConfiguration.GetParameter(SF03_PARAMETER_NAME);
                sf03ValueAttrib = sf03Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf04Parameter = ramConfiguration.GetParameter(SF04_PARAMETER_NAME);
                sf04ValueAttrib = sf04Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf05Parameter = ramConfiguration.GetParameter(SF05_PARAMETER_NAME);
                sf05ValueAttrib = sf05Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf06Parameter = ramConfiguration.GetParameter(SF06_PARAMETER_NAME);
                sf06ValueAttrib = sf06Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf07Parameter = ramConfiguration.GetParameter(SF07_PARAMETER_NAME);
                sf07ValueAttrib = sf07Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf08Parameter = ramConfiguration.GetParameter(SF08_PARAMETER_NAME);
                sf08ValueAttrib = sf08Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf09Parameter = ramConfiguration.GetParameter(SF09_PARAMETER_NAME);
                sf09ValueAttrib = sf09Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf10Parameter = ramConfiguration.GetParameter(SF10_PARAMETER_NAME);
                sf10ValueAttrib = sf10Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
                sf11Parameter = ramConfiguration.GetParameter(SF11_PARAMETER_NAME);
                sf11ValueAttrib = sf11Parameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }

            // SFFE is polled on every firmware, unlike the STFR and SAF1 to SF11 group above.
            IParameter sffeParameter = ramConfiguration.GetParameter(SFFE_PARAMETER_NAME);
            sffeValueAttrib = sffeParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter il1rParameter = ramConfiguration.GetParameter(IL1R_PARAMETER_NAME);
            il1rValueAttrib = il1rParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter frhParameter = ramConfiguration.GetParameter(FRH_PARAMETER_NAME);
            frhValueAttrib = frhParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter untParameter = ramConfiguration.GetParameter(UNT_PARAMETER_NAME);
            untValueAttrib = untParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            // Address used by GetUNTValue, which reads UNT directly on every UpdateStatus call
            // instead of relying on the batched poll.
            untAddressAttrib = ramConfiguration.GetParameter(UNT_PARAMETER_NAME).GetAttribute(MB_ADDRESS_ATTRIBUTE_NAME);
            DRIVE_UNT_ADDRESS = (ushort)untAddressAttrib.AsObject();

            IParameter rrsParameter = ramConfiguration.GetParameter(RRS_PARAMETER_NAME);
            rrsValueAttrib = rrsParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter ebhtParameter = ramConfiguration.GetParameter(EBHT_PARAMETER_NAME);
            // Optional parameter; UpdateEBHTParam checks the attribute for null before writing.
            if (ebhtParameter != null)
            {
                ebhtValueAttrib = ebhtParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }

            IParameter safParameter = ramConfiguration.GetParameter(SAF_PARAMETER_NAME);
            safValueAttrib = safParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter sarParameter = ramConfiguration.GetParameter(SAR_PARAMETER_NAME);
            sarValueAttrib = sarParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter dafParameter = ramConfiguration.GetParameter(DAF_PARAMETER_NAME);
            dafValueAttrib = dafParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter darParameter = ramConfiguration.GetParameter(DAR_PARAMETER_NAME);
            darValueAttrib = darParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter mstpParameter = ramConfiguration.GetParameter(MSTP_PARAMETER_NAME);
            if (mstpParameter != null)
            {
                mstpValueAttrib = mstpParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }
            IParameter prstParameter = ramConfiguration.GetParameter(PRST_PARAMETER_NAME);
            if (prstParameter != null)
            {
                prstValueAttrib = prstParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }
            IParameter rinParameter = ramConfiguration.GetParameter(RIN_PARAMETER_NAME);
            rinValueAttrib = rinParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            // These four parameter objects are not resolved in this method, so they must already
            // be non-null here; their attributes are refreshed by UpdateSafetyAndMultiConfigParam.
            chmValueAttrib = chmParam.GetAttribute(VALUE_ATTRIBUTE_NAME);
            cnf1ValueAttrib = cnf1Param.GetAttribute(VALUE_ATTRIBUTE_NAME);
            cnf2ValueAttrib = cnf2Param.GetAttribute(VALUE_ATTRIBUTE_NAME);
            cnfsValueAttrib = cnfsParam.GetAttribute(VALUE_ATTRIBUTE_NAME);

            // Resolved from RAM again rather than from ramConfiguration; the Get*Value helpers
            // read their polled raw values from currentParamValues by name.
            nstParameter = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME).GetParameter(NST_PARAMETER_NAME);
            fstParameter = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME).GetParameter(FST_PARAMETER_NAME);
            tunParameter = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME).GetParameter(TUN_PARAMETER_NAME);
            fluParameter = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME).GetParameter(FLU_PARAMETER_NAME);
            floParameter = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME).GetParameter(FLO_PARAMETER_NAME);
            // The DeviceStates, ATVCommandState and FaultDetection configurations all come from
            // this extra-data model, not from deviceModel.
            IModel environmentModel = this.systemDeviceBrick.ExtraDataParametersManager.GetModel(ENVIRONEMENT_MODEL_ID);

            IAttribute vAtt = null;
            IParameter vParameter = null;
            // Dictionary.Add would throw on a repeated id, which cannot happen here because
            // statusAttributes is freshly created and DEVICE_STATES holds no duplicates.
            deviceStatesConfig = environmentModel.GetConfiguration(DEVICE_STATES_CONFIG);
            foreach (string attributeId in DEVICE_STATES)
            {
                vParameter = deviceStatesConfig.GetParameter(attributeId);
                if (vParameter != null)
                {
                    // Environment attributes are named "value" in lower case, unlike the RAM
                    // parameters, which use VALUE_ATTRIBUTE_NAME ("Value").
                    vAtt = vParameter.GetAttribute("value");
                    statusAttributes.Add(attributeId, vAtt);
                }
            }

            /*
             * This is for writing in all "CommandState" value.
             */
            commandStatesConfig = environmentModel.GetConfiguration(COMMAND_STATES_CONFIG);
            // These three command-state attributes are written directly by UpdateStatus each cycle
            // rather than through attributeValuesToChange.
            localStopAttrib = commandStatesConfig.GetParameter("State_LocalStopActive").GetAttribute(COMMAND_STATE_ATTRIB);
            forcedLocalAttrib = commandStatesConfig.GetParameter("State_LocalForcingActive").GetAttribute(COMMAND_STATE_ATTRIB);
            operationEnabled = commandStatesConfig.GetParameter("State_RunCommandEnabled").GetAttribute(COMMAND_STATE_ATTRIB);

            // Same attribute that statusAttributes holds for InFault, so UpdateStatus writes the
            // fault bit through ChangeAttributeValue before reading it back here to choose the
            // displayed fault.
            faultStateAttrib = deviceStatesConfig.GetParameter(IN_FAULT).GetAttribute("value");
            // Receives either the DP0 display string or "NOF" at the end of each UpdateStatus
            // call.
            faultDisplayAttrib = environmentModel.GetConfiguration("FaultDetection").GetParameter("CurrentFault").GetAttribute("value");

            // Order of the batched read request; the reply is consumed by name, so reordering
            // affects only the request.
            addParamsList.Add(tccParameter);
            addParamsList.Add(benParameter);
            addParamsList.Add(hmisParameter);
            addParamsList.Add(etaParameter);
            addParamsList.Add(dp0Parameter);

            addParamsList.Add(fbstParameter);
            addParamsList.Add(fbcdParameter);
            addParamsList.Add(fbftParameter);

            addParamsList.Add(il1rParameter);
            addParamsList.Add(rrsParameter);
            // EBHT joins the read only when its parameter exists, matching the null check in
            // UpdateEBHTParam.
            if (ebhtParameter != null)
            {
                addParamsList.Add(ebhtParameter);
            }
            addParamsList.Add(safParameter);
            addParamsList.Add(sarParameter);
            addParamsList.Add(dafParameter);
            addParamsList.Add(darParameter);
            addParamsList.Add(frhParameter);
            addParamsList.Add(stosParameter);
            addParamsList.Add(slssParameter);
            addParamsList.Add(ss1sParameter);
            // SMSS and GDLS are queued only as a pair, mirroring the both-non-null test in
            // UpdateSafetyAndMultiConfigParam.
            if (smssParameter != null && gdlsParameter != null)
            {
                addParamsList.Add(smssParameter);
                addParamsList.Add(gdlsParameter);
            }
            addParamsList.Add(sffeParameter);
            // Must match the firmware condition used when resolving these parameters; otherwise
            // the null locals above would be added to the read list.
            if (firmwareVersionAttribute != null && supportedFWList.Contains(firmwareVersionAttribute.AsString()))
            {
                addParamsList.Add(stfrParameter);
                addParamsList.Add(saf1Parameter);
                addParamsList.Add(saf2Parameter);
                addParamsList.Add(sf00Parameter);
                addParamsList.Add(sf01Parameter);
                addParamsList.Add(sf02Parameter);
                addParamsList.Add(sf03Parameter);
                addParamsList.Add(sf04Parameter);
                addParamsList.Add(sf05Parameter);
                addParamsList.Add(sf06Parameter);
                addParamsList.Add(sf07Parameter);
                addParamsList.Add(sf08Parameter);
                addParamsList.Add(sf09Parameter);
                addParamsList.Add(sf10Parameter);
                addParamsList.Add(sf11Parameter);
            }

            addParamsList.Add(cnfsParam);
            addParamsList.Add(cnf1Param);
            addParamsList.Add(cnf2Param);
            addParamsList.Add(chmParam);

            // ADC, NST, FST, FLO, TUN and FLU are polled only to drive the decisions in
            // UpdateStatus and IsLIActive; FBRM is resolved but not queued, so UpdateATVLogicParam
            // reads whatever value its attribute already holds.
            addParamsList.Add(adcParameter);
            addParamsList.Add(nstParameter);
            addParamsList.Add(fstParameter);
            addParamsList.Add(floParameter);
            addParamsList.Add(tunParameter);
            addParamsList.Add(fluParameter);
        }

        private void frhValueAttrib_ValueChanged(object sender, IAttribute attribute)
        {

        }


        /// <summary>
        /// Empties statusAttributes only; cached lazy attributes and currentParamValues survive
        /// until the next BeforeExecute.
        /// </summary>
        public override void EndExecute()
        {
            statusAttributes.Clear();
        }

        /// <summary>
        /// One synchronization cycle. Returns { false } on protocol timeout or a null status reply
        /// and { true } otherwise, including when the protocol lock cannot be taken, in which case
        /// nothing is read or written. The arguments are ignored.
        /// </summary>
        protected override Object[] DoExecute(params Object[] arguments)
        {
            // Passed as the fourth element of the status request; it stays 0.
            ushort readSize = 0;
            Object[] returnedValues = new Object[] { true };
            // Checked before locking so a timed-out link reports failure immediately without
            // touching any attribute.
            if (protocolsManager.IsInTimeout())
            {
                Trace.WriteLine("BSH:SStimeout aagide");
                returnedValues = new object[] { false };
                return returnedValues;
            }
            // All device I/O happens under this lock, and the finally block releases it only when
            // it was actually acquired.
            if (protocolsManager.LockProtocol())
            {
                try
                {
                    /*
                     * We do not use 'ReadService' (because we do not read parameters)
                     * We do not use 'InitializeService' (because we 're intiliazing the other way)
                     */
                    Object[] updateReadRequestResult = protocolsManager.ExecuteCommunicationService(
                                UPDATE_STATUS_REQUEST_ID,
                                new Object[]
									{
										UPDATE_READ_OBJECT_COUNT,
										UPDATE_READ_PORT_ID,
										STATES_SYNCHRO_ACTION_ID,
                        readSize
									});

                    // A null reply marks the cycle as failed, yet the function-enabling and
                    // compatibility steps below still run on the previous values.
                    if (updateReadRequestResult == null)
                        returnedValues = new object[] { false };

                    // Index 0 carries the success flag and index 1 the payload; the (bool)
                    // unboxing throws if index 0 holds anything other than a bool.
                    if (updateReadRequestResult != null && updateReadRequestResult.Length == 2 &&
                        (bool)updateReadRequestResult[UPDATE_READ_REQUEST_RESULT_INDEX])
                    {
                        Object[] dataArray = (Object[])updateReadRequestResult[UPDATE_READ_REQUEST_DATA_INDEX];
                        // dataArray[0] must be a boxed uint (status word) and dataArray[1] a boxed
                        // ushort (velocity); the unboxing casts throw on any other type.
                        if (dataArray != null && dataArray.Length == 2)
                        {
                            uint newStatus = (uint)dataArray[0];

                            // With no download-status attribute the parameter poll and every state
                            // update are skipped, although SynchroServiceStarted and the function
                            // states are still evaluated.
                            if (downloadInProgress != null)
                            {
                                lock (downloadInProgress)
                                {
                                    // Reuses updateReadRequestResult for the batched parameter
                                    // read, so the status reply is no longer available after this
                                    // point; only newStatus and dataArray are kept.
                                    updateReadRequestResult = ReadNonConsecutiveParametersValue(addParamsList, "StatusParamUpdate");
                                    if (updateReadRequestResult != null && (bool)updateReadRequestResult[UPDATE_READ_REQUEST_RESULT_INDEX])
                                    {
                                        // Must be assigned before UpdateStatus, because
                                        // UpdateStatus and every Get* helper read the polled
                                        // values from this dictionary.
                                        currentParamValues = (IDictionary<string, ushort>)updateReadRequestResult[UPDATE_READ_REQUEST_DATA_INDEX];
                                        if (currentParamValues != null)
                                        {
                                            // Decodes the status word and stages the device
                                            // states, writing command-panel attributes on the way;
                                            // ToggleStateRunAllowed at its end therefore still
                                            // sees the HMIS string from before the write below.
                                            UpdateStatus(newStatus);
                                            // Stores the polled HMIS as a short enum value; when
                                            // HMIS is missing from the reply, GetHMISAttribute
                                            // falls back to TUN.
                                            hmisValueAttrib.ChangeFrom(this, (short)GetHMISAttribute());
                                            SetSynchroServiceStartedAttribute(true);

                                            // MotorRunning is applied ahead of the other staged
                                            // states, which UpdateStateParameterValues then
                                            // applies while skipping it; it is staged only when
                                            // TUN is NO and HMIS is not FLU.
                                            if (attributeValuesToChange.ContainsKey(MOTOR_RUNNING))
                                            {
                                                ChangeAttributeValue(MOTOR_RUNNING, attributeValuesToChange[MOTOR_RUNNING]);
                                            }
                                            UpdateStateParameterValues();

                                            // Copies the polled raw values into their RAM
                                            // attributes; each method writes only the keys present
                                            // in the reply.
                                            UpdateATVLogicParam();
                                            UpdateSafetyAndMultiConfigParam();
                                            UpdateRRSParam();
                                            UpdateFRHParam();
                                            UpdateBENParam();
                                            UpdateIL1RParam();
                                            UpdateSAF_SAR_Param();
                                            UpdateEBHTParam();
                                            UpdateRINParam();
                                            

                                            // Velocity is written last, as the raw ushort from the
                                            // status reply, into the Velocity device state.
                                            ushort newVelocity = (ushort)dataArray[1];
                                            ChangeAttributeValue(VELOCITY, newVelocity);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Re-resolved from deviceModel every cycle; a missing DeviceProtection
                    // configuration or parameter throws here and is not caught before the lock is
                    // released.
                    continueLockedModeAtt = deviceModel.GetConfiguration("DeviceProtection")
                                    .GetParameter("DeviceProtectionPrm").GetAttribute("ContinueInLockedMode");

                    isContinueLockedMode = continueLockedModeAtt.AsBoolean();

                    // Autotune is disabled when commands are not connected, the drive is running,
                    // or HMIS shows NST, FST, FLU, DCB or STO, and enabled otherwise; the HMIS
                    // string is the one written this cycle if the poll succeeded.
                    if (!(IsCommandConnected()) || IsStateRunning() || hmisValueAttrib.AsString().Equals(NST_PARAMETER_NAME) ||
                        hmisValueAttrib.AsString().Equals(FST_PARAMETER_NAME)
                        || hmisValueAttrib.AsString().Equals(FLU_PARAMETER_NAME)
                        || hmisValueAttrib.AsString().Equals("DCB") ||
                        hmisValueAttrib.AsString().Equals(STO_PARAMETER_NAME) || (!IsCommandConnected() && isContinueLockedMode))
                    {
                        currentDevice.functionManager.DisableFunctions(new String[] { "ATV32Autotune" });
                    }
                    else
                    {
                        currentDevice.functionManager.EnableFunctions(new String[] { "ATV32Autotune" });
                    }
                    // Running (command state) or motor running (device state) disables the six
                    // configuration functions, plus the oscilloscope in locked mode. When idle,
                    // locked mode still disables all seven, and only idle and unlocked enables all
                    // seven.
                    if (IsStateRunning() || IsMotorRunning())
                    {
                        if (isContinueLockedMode)
                        {
                            currentDevice.functionManager.DisableFunctions(new String[] { "Oscilloscope" ,
                                                                                    "ATV32MultiConfIdFunction" ,
                                                                                    "PersonalisationServiceId" ,
                                                                                    "Factory Settings",
                                                                                    "ATV32Configuration",
                                                                                    "MultiConfigurtionId",
                                                                                    "ATV32Protection"});
                        }
                        else
                        {
                            currentDevice.functionManager.DisableFunctions(new String[] {"ATV32MultiConfIdFunction" ,
                                                                                        "PersonalisationServiceId" ,
                                                                                        "Factory Settings",
                                                                                        "ATV32Configuration",
                                                                                        "MultiConfigurtionId",
                                                                                        "ATV32Protection"});
                        }
                    }
                    else
                    {
                        if (isContinueLockedMode)
                        {
                            currentDevice.functionManager.DisableFunctions(new String[] { "Oscilloscope" ,
                                                                                    "ATV32MultiConfIdFunction" ,
                                                                                    "PersonalisationServiceId" ,
                                                                                    "Factory Settings",
                                                                                    "ATV32Configuration",
                                                                                    "MultiConfigurtionId",
                                                                                    "ATV32Protection"});
                        }
                        else
                        {
                            currentDevice.functionManager.EnableFunctions(new String[] { "Oscilloscope" ,
                                                                                    "ATV32MultiConfIdFunction" ,
                                                                                    "PersonalisationServiceId" ,
                                                                                    "Factory Settings",
                                                                                    "ATV32Configuration",
                                                                                    "MultiConfigurtionId",
                                                                                    "ATV32Protection"});
                        }
                    }

                    // Applied after UpdateStatus, so STO forces RunAllowed false for this cycle
                    // even if ToggleStateRunAllowed set it true.
                    if (hmisValueAttrib.AsString().Equals(STO_PARAMETER_NAME))
                    {
                        SetRunAllowedState(false);
                    }

                    // Skipped when the link timed out during this cycle. The check is launched
                    // only while InconsistentMode equals the empty string, and the question box is
                    // shown as soon as it differs, which can happen within this cycle, right after
                    // the launch.
                    if (!protocolsManager.IsInTimeout())
                    {
                        if (compatibilityMonitoring.InconsistentMode == "")
                        {
                            compatibilityMonitoring.LaunchCompatibilityCheck();
                        }
                        if (compatibilityMonitoring.InconsistentMode != "")
                        {
                            compatibilityMonitoring.ShowQuestionBox();
                        }
                    }
                }
                finally
                {
                    // Released even when an update throws, so later cycles can lock the protocol
                    // again.
                    protocolsManager.ReleaseProtocolLock();
                }
            }
            return returnedValues;
        }

        /// <summary>
        /// Like the other Update*Param methods, copies the polled raw ushort into the RAM attribute
        /// only when the reply contains that name; a missing key leaves the attribute at its
        /// previous value.
        /// </summary>
        private void UpdateRRSParam()
        {
            if (currentParamValues.ContainsKey(RRS_PARAMETER_NAME))
            {
                this.rrsValueAttrib.ChangeFrom(this, currentParamValues[RRS_PARAMETER_NAME]);
            }
        }

        /// <summary>
        /// EBHT is optional, so the attribute is checked for null before the key lookup.
        /// </summary>
        private void UpdateEBHTParam()
        {
            if (ebhtValueAttrib != null)
            {
                if (currentParamValues.ContainsKey(EBHT_PARAMETER_NAME))
                {
                    this.ebhtValueAttrib.ChangeFrom(this, currentParamValues[EBHT_PARAMETER_NAME]);
                }
            }
        }

        private void UpdateSAF_SAR_Param()
        {
            if (currentParamValues.ContainsKey(SAF_PARAMETER_NAME))
            {
                this.safValueAttrib.ChangeFrom(this, currentParamValues[SAF_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SAR_PARAMETER_NAME))
            {
                this.sarValueAttrib.ChangeFrom(this, currentParamValues[SAR_PARAMETER_NAME]);
            }
        }

        private void UpdateFRHParam()
        {
            if (currentParamValues.ContainsKey(FRH_PARAMETER_NAME))
            {
                this.frhValueAttrib.ChangeFrom(this, currentParamValues[FRH_PARAMETER_NAME]);
            }
        }

        private void UpdateBENParam()
        {
            if (currentParamValues.ContainsKey(BEN_PARAMETER_NAME))
            {
                this.benValueAttrib.ChangeFrom(this, currentParamValues[BEN_PARAMETER_NAME]);
            }
        }

        private void UpdateIL1RParam()
        {
            if (currentParamValues.ContainsKey(IL1R_PARAMETER_NAME))
            {
                this.il1rValueAttrib.ChangeFrom(this, currentParamValues[IL1R_PARAMETER_NAME]);
            }
        }

        private void UpdateRINParam()
        {
            if (currentParamValues.ContainsKey(RIN_PARAMETER_NAME))
            {
                this.rinValueAttrib.ChangeFrom(this, currentParamValues[RIN_PARAMETER_NAME]);
            }
        }

        /// <summary>
        /// The firmware-gated attributes (SAF1, SAF2, SF00 to SF11) are null on unsupported
        /// firmware, but their names are then absent from the reply, so the ContainsKey guards keep
        /// them from being dereferenced. SMSS and GDLS are handled only when both attributes were
        /// resolved.
        /// </summary>
        private void UpdateSafetyAndMultiConfigParam()
        {
            if (currentParamValues.ContainsKey(STOS_PARAMETER_NAME))
            {
                this.stosValueAttrib.ChangeFrom(this, currentParamValues[STOS_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SLSS_PARAMETER_NAME))
            {
                this.slssValueAttrib.ChangeFrom(this, currentParamValues[SLSS_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SS1S_PARAMETER_NAME))
            {
                this.ss1sValueAttrib.ChangeFrom(this, currentParamValues[SS1S_PARAMETER_NAME]);
            }
            if (this.smssValueAttrib != null && this.gdlsValueAttrib != null)
            {
                if (currentParamValues.ContainsKey(SMSS_PARAMETER_NAME))
                {
                    this.smssValueAttrib.ChangeFrom(this, currentParamValues[SMSS_PARAMETER_NAME]);
                }
                if (currentParamValues.ContainsKey(GDLS_PARAMETER_NAME))
                {
                    this.gdlsValueAttrib.ChangeFrom(this, currentParamValues[GDLS_PARAMETER_NAME]);
                }
            }
            if (currentParamValues.ContainsKey(SFFE_PARAMETER_NAME))
            {
                this.sffeValueAttrib.ChangeFrom(this, currentParamValues[SFFE_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SAF1_PARAMETER_NAME))
            {
                this.saf1ValueAttrib.ChangeFrom(this, currentParamValues[SAF1_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SAF2_PARAMETER_NAME))
            {
                this.saf2ValueAttrib.ChangeFrom(this, currentParamValues[SAF2_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF00_PARAMETER_NAME))
            {
                this.sf00ValueAttrib.ChangeFrom(this, currentParamValues[SF00_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF01_PARAMETER_NAME))
            {
                this.sf01ValueAttrib.ChangeFrom(this, currentParamValues[SF01_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF02_PARAMETER_NAME))
            {
                this.sf02ValueAttrib.ChangeFrom(this, currentParamValues[SF02_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF03_PARAMETER_NAME))
            {
                this.sf03ValueAttrib.ChangeFrom(this, currentParamValues[SF03_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF04_PARAMETER_NAME))
            {
                this.sf04ValueAttrib.ChangeFrom(this, currentParamValues[SF04_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF05_PARAMETER_NAME))
            {
                this.sf05ValueAttrib.ChangeFrom(this, currentParamValues[SF05_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF06_PARAMETER_NAME))
            {
                this.sf06ValueAttrib.ChangeFrom(this, currentParamValues[SF06_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF07_PARAMETER_NAME))
            {
                this.sf07ValueAttrib.ChangeFrom(this, currentParamValues[SF07_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF08_PARAMETER_NAME))
            {
                this.sf08ValueAttrib.ChangeFrom(this, currentParamValues[SF08_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF09_PARAMETER_NAME))
            {
                this.sf09ValueAttrib.ChangeFrom(this, currentParamValues[SF09_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF10_PARAMETER_NAME))
            {
                this.sf10ValueAttrib.ChangeFrom(this, currentParamValues[SF10_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(SF11_PARAMETER_NAME))
            {
                this.sf11ValueAttrib.ChangeFrom(this, currentParamValues[SF11_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(CHM_PARAMETER_NAME))
            {
                this.chmValueAttrib.ChangeFrom(this, currentParamValues[CHM_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(CNF1_PARAMETER_NAME))
            {
                this.cnf1ValueAttrib.ChangeFrom(this, currentParamValues[CNF1_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(CNF2_PARAMETER_NAME))
            {
                this.cnf2ValueAttrib.ChangeFrom(this, currentParamValues[CNF2_PARAMETER_NAME]);
            }
            if (currentParamValues.ContainsKey(CNFS_PARAMETER_NAME))
            {
                this.cnfsValueAttrib.ChangeFrom(this, currentParamValues[CNFS_PARAMETER_NAME]);
            }
        }

        /// <summary>
        /// FBST is written first because the following test reads its display string from the
        /// attribute just updated; FBCD is copied only inside that test, while FBFT is copied
        /// unconditionally.
        /// </summary>
        private void UpdateATVLogicParam()
        {
            if (currentParamValues.ContainsKey(FBST_PARAMETER_NAME))
            {
                this.fbstValueAttrib.ChangeFrom(this, currentParamValues[FBST_PARAMETER_NAME]);
            }
            string FBSTValue = fbstValueAttrib.AsString();
            string FBRMValue = fbrmValueAttrib.AsString();
            if (FBSTValue == "ERR" || FBSTValue == "RUN" || FBRMValue != "YES" || FBRMValue != "NO")
            {
                if (currentParamValues.ContainsKey(FBCD_PARAMETER_NAME))
                {
                    this.fbcdValueAttrib.ChangeFrom(this, currentParamValues[FBCD_PARAMETER_NAME]);
                }
            }
            if (currentParamValues.ContainsKey(FBFT_PARAMETER_NAME))
            {
                this.fbftValueAttrib.ChangeFrom(this, currentParamValues[FBFT_PARAMETER_NAME]);
            }
        }

        /// <summary>
        /// Applies every staged device state except MotorRunning, which DoExecute applied already;
        /// ids with no statusAttributes entry are dropped by ChangeAttributeValue.
        /// </summary>
        private void UpdateStateParameterValues()
        {
            foreach (string attributeId in attributeValuesToChange.Keys)
            {
                if (attributeId != MOTOR_RUNNING)
                {
                    if (attributeValuesToChange.ContainsKey(attributeId))
                    {
                        ChangeAttributeValue(attributeId, attributeValuesToChange[attributeId]);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily resolves the AdditionnalStates SynchroServiceStarted attribute and writes the
        /// given flag.
        /// </summary>
        private void SetSynchroServiceStartedAttribute(bool state)
        {
            if (synchroServiceStartedAtt == null)
                synchroServiceStartedAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(SYNCHRO_SERVICE_STARTED);

            synchroServiceStartedAtt.ChangeFrom(this, state);
        }

        /// <summary>
        /// Lazily resolves the WarningStates IsWarningIgnored attribute and returns its boolean
        /// value.
        /// </summary>
        private bool ConsistencyWarningBeenIgnored()
        {
            if (isWarningIgnoredAtt == null)
            {
                isWarningIgnoredAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(IS_WARNING_IGNORED_PATH);
            }
            return isWarningIgnoredAtt.AsBoolean();
        }

        /// <summary>
        /// Besides returning State_Running, this resolves and caches Command_Reverse,
        /// Command_Forward and Command_Run; the SAF/SAR branch of UpdateStatus null-checks those
        /// fields and writes them only after this method has run at least once.
        /// </summary>
        private bool IsStateRunning()
        {
            if (stateRunningAtt == null)
            {
                stateRunningAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_RUNNING);
            }
            if (commandReverseAtt == null)
            {
                commandReverseAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(COMMAND_REVERSE);
            }
            if (commandForwardAtt == null)
            {
                commandForwardAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(COMMAND_FORWARD);
            }
            if (commandRunAtt == null)
            {
                commandRunAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(COMMAND_RUN);
            }
            return stateRunningAtt.AsBoolean();
        }

        /// <summary>
        /// Returns the DeviceStates MotorRunning value, which reflects the last value applied
        /// through statusAttributes.
        /// </summary>
        private bool IsMotorRunning()
        {
            if (motorRunningAtt == null)
            {
                motorRunningAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(MOTOR_RUNNING_STATE);
            }
            return motorRunningAtt.AsBoolean();
        }

        /// <summary>
        /// ATVCommandState State_IsConnected; connection gates the forced-local write, the
        /// local-stop computation and the SAF/SAR handling in UpdateStatus.
        /// </summary>
        private bool IsCommandConnected()
        {
            if (stateConnectedAtt == null)
            {
                stateConnectedAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_CONNECTED);
            }
            return stateConnectedAtt.AsBoolean();
        }

        /// <summary>
        /// Writes false to State_RunCommandEnabled, the same parameter and attribute that
        /// operationEnabled addresses, so it can overwrite the value UpdateStatus set.
        /// </summary>
        private void SetRunningState()
        {
            if (stateRunCommandEnabledAtt == null)
            {
                stateRunCommandEnabledAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_RUNCOMMAND_ENABLED);
            }
            stateRunCommandEnabledAtt.ChangeFrom(this, false);
        }

        uint prevStatus = 0;
        short skipCounter = 0;
        const short SKIP_COUNTER_MAX = 1;

        /// <summary>
        /// Writes the given flag to RunAllowed, ForwardAllowed, ResetAllowed and ValueAllowed, then
        /// clears RunCommandEnabled if the drive is running. UpdateStatus calls it only when FLU
        /// changes: with false while HMIS shows FLU, with true otherwise.
        /// </summary>
        private void SetCommandPanelStatesOnFlux(bool state)
        {
            SetRunAllowedState(state);
            if (stateForwardAllowedAtt == null)
            {
                stateForwardAllowedAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_FORWARD_ALLOWED);
            }
            stateForwardAllowedAtt.ChangeFrom(this, state);
            if (stateResetAllowedAtt == null)
            {
                stateResetAllowedAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_RESET_ALLOWED);
            }
            stateResetAllowedAtt.ChangeFrom(this, state);
            if (stateValueAllowedAtt == null)
            {
                stateValueAllowedAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_VALUE_ALLOWED);
            }
            stateValueAllowedAtt.ChangeFrom(this, state);
            if (IsStateRunning())
            {
                SetRunningState();
            }
        }

        /// <summary>
        /// Needs commandStatesConfig, so it only works after InitializaParameters; the attribute is
        /// resolved once and cached.
        /// </summary>
        private void SetRunAllowedState(bool state)
        {
            if (stateRunAllowedAtt == null)
            {
                stateRunAllowedAtt = commandStatesConfig.GetParameter(STATE_RUN_ALLOWED_PARAM).GetAttribute(COMMAND_STATE_ATTRIB);
            }
            stateRunAllowedAtt.ChangeFrom(this, state);
        }

        /// <summary>
        /// Name-to-raw-value map from the latest successful parameter poll; null until the first
        /// one, and every Get* helper and IsLIActive dereference it directly.
        /// </summary>
        IDictionary<string, ushort> currentParamValues = null;
        /// <summary>
        /// Accumulates the display-terminal stop bit with OR and is reset to false after each
        /// local-stop write, so a press counts for exactly one written cycle.
        /// </summary>
        bool isHMIStopKeyPressed = false;
        /// <summary>
        /// Reads status flags from bit 0 upward with a mask shifted after each one. With TUN at NO:
        /// 0 memo, 1 high power, 2 run allowed, 3 current injection, 4 forward (inverted), 5 fault,
        /// 6 reset allowed, 7 other PS3, 8 PS3, 9 local forced, 10 ready for gating, 11 to 14 the
        /// four not-ready reasons. When TUN is not NO the mask skips one shift, so every flag from
        /// forward onward is taken one bit lower.
        /// </summary>
        private void UpdateStatus(uint newStatus)
        {
            // Cleared first because every id below is added with Add, which would throw on a key
            // left from the previous cycle.
            attributeValuesToChange.Clear();
            uint mask = 0x01;
            bool val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(MEMO_IN_PROGRESS, val);
            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(HIGH_POWER_SUPPLY, val);
            mask <<= 1;

            bool isRunAllowed = this.GetBoolean(mask, newStatus);
            // Motor running is true when status bit 2 is set or the raw FBST value is 3 or 4; for
            // example status 0x0000 with FBST 4 still gives true.
            short fbstValue = (short)((currentParamValues.ContainsKey(FBST_PARAMETER_NAME)) ? currentParamValues[FBST_PARAMETER_NAME] : 0);
            bool isFBSTValueERRorRUN = (fbstValue == 3 || fbstValue == 4);
            val = isRunAllowed || isFBSTValueERRorRUN;
            bool fbstVal = val;
            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            bool currentInjVal = val;
            // Defaults to 0 when ETA was not polled, which leaves every ETA-derived bit clear.
            ushort etaValue = ((currentParamValues.ContainsKey(ETA_PARAMETER_NAME)) ? currentParamValues[ETA_PARAMETER_NAME] : (ushort)0);

            // Sixteen-character binary text, most significant bit first; for example ETA 0x4004
            // becomes "0100000000000100", so index 1 is bit 14 and the last character is bit 0.
            string etaByte = Convert.ToString((int)etaValue, 2).PadLeft(16, '0');


            /*
             * Forward/Reverse handling
             */
            if (GetTUNAttribute().Equals(ParameterEnums.TUN_PARAMETER_VALUES.NO))
            {
                // Uses the enum name of the polled FLU value (or its number when undefined) so it
                // can be compared with the stored previous string.
                String currentFLUAttribute = GetFLUAttribute().ToString();
                if (GetHMISAttribute().Equals(ParameterEnums.HMIS_PARAMETER_VALUES.FLU))
                {

                    if (!prevFLUAttribute.Equals(currentFLUAttribute))
                    {

                        SetCommandPanelStatesOnFlux(false);

                        prevFLUAttribute = currentFLUAttribute;
                    }

                    // While HMIS shows FLU, neither MotorRunning nor CurrentInjection is staged;
                    // only the mask advances so the forward bit is still read from bit 4.
                    mask <<= 1;
                }
                else
                {
                    if (!prevFLUAttribute.Equals(currentFLUAttribute))
                    {
                        SetCommandPanelStatesOnFlux(true);
                        prevFLUAttribute = currentFLUAttribute;
                    }

                    //0x0004:operation enabled.The drive is running (the frequency output is switched on).
                    bool runCommandEnabled = (etaValue & 0x0004) != 0;
                    // Operation enabled when ETA bit 2 (0x0004) is set, or HMIS shows ACC, or HMIS
                    // shows DEC while status bit 3 is clear; val still holds bit 3 here.
                    operationEnabled.ChangeFrom(this, (runCommandEnabled || GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.ACC ||
                        (GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.DEC && val == false)));

                    // SAF/SAR handling needs both attributes and a connected command panel, and is
                    // entered when at least one of them is assigned (its display string is not
                    // "NO").
                    if (this.safValueAttrib != null && this.sarValueAttrib != null && IsCommandConnected())
                    {
                        if (safValueAttrib.AsString().Equals("NO") == false || sarValueAttrib.AsString().Equals("NO") == false)
                        {
                            // Inputs are tested active-high here: the assigned LI bit in IL1R must
                            // be 1. SAF takes priority, so SAR is only checked when SAF's input is
                            // inactive.
                            bool isSAFActive = IsLIActive(SAF_PARAMETER_NAME, false);
                            bool isSARActive = IsLIActive(SAR_PARAMETER_NAME, false);
                            //Update SAF/SAR
                            if (isSAFActive)
                            {
                                if (commandReverseAtt != null)
                                {
                                    commandReverseAtt.ChangeFrom(this, true);
                                }
                                if (stateRunningAtt != null)
                                {
                                    stateRunningAtt.ChangeFrom(this, (runCommandEnabled || GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.ACC ||
                            (GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.DEC && val == false)));
                                }
                            }
                            else if (isSARActive)
                            {                                
                                if (commandForwardAtt != null)
                                {
                                    commandForwardAtt.ChangeFrom(this, true);
                                }
                                if (stateRunningAtt != null)
                                {
                                    stateRunningAtt.ChangeFrom(this, (runCommandEnabled || GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.ACC ||
                            (GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.DEC && val == false)));
                                }
                            }
                        }
                    }
                    // Advances to bit 4 and stages the motor-running and current-injection values
                    // computed from bits 2 and 3.
                    mask <<= 1;
                    attributeValuesToChange.Add(MOTOR_RUNNING, fbstVal);
                    attributeValuesToChange.Add(CURRENT_INJECTION, currentInjVal);

                }
            }

            // A cleared bit means forward: status 0x0010 stages RunningForward false, 0x0000
            // stages true.
            val = GetBoolean(mask, newStatus);
            val = !val;//if running forward bit is not set it means running reverse.
            attributeValuesToChange.Add(RUNNING_FORWARD, val);
            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(IN_FAULT, val);
            //Fault State.
            mask <<= 1;
            // Fault details take bits 5 and 6 as a two-bit number, independent of the shifting
            // mask: status 0x60 gives 3, 0x20 gives 1 and 0x40 gives 2.
            uint faultDetailsTemp = (uint)((newStatus & 0x60) >> 5);
            attributeValuesToChange.Add(FAULT_DETAILS, faultDetailsTemp);
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(FAULT_RESET_ALLOWED, val);
            //ATV Command Panel States
            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(DEVICE_CONTROLED_BY_ANOTHER_PS3, val);

            mask <<= 1;
            // Forced-local state becomes true only when neither PS3 control bit is set and the
            // local-forced bit is set, e.g. status 0x0200 gives true, 0x0280 gives false.
            bool forcedLocalVal = !val;

            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(DEVICE_CONTROLED_BY_PS3, val);
            mask <<= 1;
            forcedLocalVal &= !val;

            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(LOCAL_MODE_FORCED, val);
            mask <<= 1;
            forcedLocalVal &= val;
            // A true forced-local state is written only while commands are connected, whereas
            // false is always written, so a disconnected panel never turns forced local on.
            if (forcedLocalAttrib != null)
            {
                if (forcedLocalVal)
                {
                    if (IsCommandConnected())
                        forcedLocalAttrib.ChangeFrom(this, forcedLocalVal);
                }
                else
                {
                    forcedLocalAttrib.ChangeFrom(this, false);
                }
            }
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(READY_FOR_GATING_REQUEST, val);
            mask <<= 1;
            // Kept so local stop can be combined with readiness after the stop decision below.
            bool readyForGatingVal = val;

            // Stays false when commands are not connected. When connected: STO, a display-terminal
            // stop, or TCC at C3 with HMIS at NST each force true; an assigned NST input reading 0
            // while HMIS is NST gives true; otherwise an assigned FST input decides (active-low)
            // when HMIS is FST or the FastStop device state is set, else false.
            bool localStopVal = false;
            if (IsCommandConnected())
            {
                if (GetHMISAttribute() != ParameterEnums.HMIS_PARAMETER_VALUES.STO)
                {
                    isHMIStopKeyPressed |= IsStoppedFromGDT(etaByte);
                    if (!isHMIStopKeyPressed)
                    {
                        if (!(GetTCCValue() == ParameterEnums.TCC_PARAMETER_VALUES.C3 &&
                            GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.NST))
                        {
                            if ((GetNSTValue() == ParameterEnums.PSLIN_PARAMETER_VALUES.NO) ||
                            !(GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.NST) ||
                            !IsLIActive(NST_PARAMETER_NAME, true))
                            {
                                if (GetFSTValue() != ParameterEnums.PSLIN_PARAMETER_VALUES.NO &&
                                (GetHMISAttribute() == ParameterEnums.HMIS_PARAMETER_VALUES.FST || IsDeviceStateFastStopSet()))
                                {
                                    localStopVal = IsLIActive(FST_PARAMETER_NAME, true);
                                }
                                else
                                {
                                    localStopVal = false;
                                }
                            }
                            else
                            {
                                localStopVal = true;
                            }
                        }
                        else
                        {
                            localStopVal = true;
                        }
                    }
                    else
                    {
                        localStopVal = true;
                    }
                }
                else
                {
                    localStopVal = true;
                }
            }
            // Local stop is written only when the drive also reports ready for gating, so a set
            // stop condition with bit 10 clear still writes false.
            val = readyForGatingVal && localStopVal;

            if (localStopAttrib != null)
            {
                localStopAttrib.ChangeFrom(this, val);
                // Resetting here means a display-terminal stop must be reported again in the next
                // cycle's ETA to keep local stop active.
                isHMIStopKeyPressed = false;
            }
            

            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(DISABLE_VOLTA, val);
            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(DC_STOP, val);
            mask <<= 1;

            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(FAST_STOP, val);

            mask <<= 1;
            val = this.GetBoolean(mask, newStatus);
            attributeValuesToChange.Add(POWER_REMOVAL, val);

            // DP0 and InFault are applied immediately rather than later with the other staged
            // states, because faultStateAttrib, read just below, is the InFault attribute and must
            // reflect this cycle's fault bit.
            if (currentParamValues != null && dp0ValueAttrib != null && attributeValuesToChange != null)
            {
                if (currentParamValues.ContainsKey(DP0_PARAMETER_NAME))
                {
                    this.dp0ValueAttrib.ChangeFrom(this, currentParamValues[DP0_PARAMETER_NAME]);
                }
                if (attributeValuesToChange.ContainsKey(IN_FAULT))
                {
                    ChangeAttributeValue(IN_FAULT, attributeValuesToChange[IN_FAULT]);
                }
            }
            // On fault the current fault display shows DP0's string form; otherwise it is set to
            // "NOF".
            if (faultStateAttrib.AsBoolean())
            {
                faultDisplayAttrib.ChangeFrom(this, dp0ValueAttrib.AsString());
            }
            else
            {
                faultDisplayAttrib.ChangeFrom(this, "NOF");
            }
          
            // UNT is read with a separate synchronous register request on every call; a failed
            // read writes 0.
            untValueAttrib.ChangeFrom(this, GetUNTValue());

             ToggleStateRunAllowed();
        }

        /// <summary>
        /// Checks bit 14 of ETA through its text form: index Length - 15 of the 16-character string
        /// is bit 14, so ETA 0x4000 returns true and 0x0004 returns false.
        /// </summary>
        private bool IsStoppedFromGDT(String etaByte)
        {
            //GDT: Stop drive from Display Terminal
            if (etaByte.Substring(etaByte.Length - 15, 1) == "1")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily resolves the DeviceStates FastStop "value" attribute and returns it as a boolean.
        /// </summary>
        private bool IsDeviceStateFastStopSet()
        {
            if (notReadyForGatingRequest_FastStopAtt == null)
            {
                notReadyForGatingRequest_FastStopAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(NOT_READY_FOR_GATING_REQUEST_FASTSTOP);
            }
            return notReadyForGatingRequest_FastStopAtt.AsBoolean();
        }

        /// <summary>
        /// Lazily resolves ATVCommandState State_LocalForcingActive and returns its boolean value.
        /// </summary>
        private bool IsMotorInForceLocal()
        {
            if (stateLocalForcingActiveAtt == null)
            {
                stateLocalForcingActiveAtt = (IAttribute)systemDeviceBrick.ExtraDataParametersManager.GetElement(STATE_LOCAL_FORCING_ACTIVE);
            }
            return stateLocalForcingActiveAtt.AsBoolean();
        }

        /// <summary>
        /// Maps the parameter's LI assignment to an IL1R bit (LI1 is bit 0, LI6 is bit 5). With
        /// lowBit the input counts as active when that bit is 0, otherwise when it is 1. Example:
        /// IL1R 0x0005 gives "…0101", so LI2 reads 0 and is active-low. An assignment outside LI1
        /// to LI6, including NO, returns true, and a missing IL1R returns false.
        /// </summary>
        private bool IsLIActive(String parameter, Boolean lowBit)
        {
            String bitValue = "";
            ParameterEnums.PSLIN_PARAMETER_VALUES parameterValue = ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            if (currentParamValues.ContainsKey(IL1R_PARAMETER_NAME))
            {
                string il1rValue = Convert.ToString((int)currentParamValues[IL1R_PARAMETER_NAME], 2).PadLeft(16, '0');
                if (parameter == NST_PARAMETER_NAME)
                {
                    parameterValue = GetNSTValue();
                }
                else if (parameter == FST_PARAMETER_NAME)
                {
                    parameterValue = GetFSTValue();
                }
                else if (parameter == FLO_PARAMETER_NAME)
                {
                    parameterValue = GetFLOValue();
                }
                else if (parameter == SAF_PARAMETER_NAME)
                {
                    parameterValue = GetSAFValue();
                }
                else if (parameter == SAR_PARAMETER_NAME)
                {
                    parameterValue = GetSARValue();
                }
                // Only NST, FST, FLO, SAF and SAR are mapped; any other name leaves parameterValue
                // at NO and so reaches the default branch.
                switch (parameterValue)
                {
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI1:
                        bitValue = il1rValue.Substring(il1rValue.Length - 1, 1);
                        break;
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI2:
                        bitValue = il1rValue.Substring(il1rValue.Length - 2, 1);
                        break;
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI3:
                        bitValue = il1rValue.Substring(il1rValue.Length - 3, 1);
                        break;
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI4:
                        bitValue = il1rValue.Substring(il1rValue.Length - 4, 1);
                        break;
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI5:
                        bitValue = il1rValue.Substring(il1rValue.Length - 5, 1);
                        break;
                    case ParameterEnums.PSLIN_PARAMETER_VALUES.LI6:
                        bitValue = il1rValue.Substring(il1rValue.Length - 6, 1);
                        break;
                    default:
                        return true;
                }
                if (lowBit)
                {
                    if (bitValue == "0")
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else if (bitValue == "0")
                    return false;
                else
                    return true;
            }
            return false;
        }



        /// <summary>
        /// Each Get* helper casts the raw polled ushort to its enum without validation, so unnamed
        /// raw values pass through; a parameter missing from the reply yields a fixed fallback (NO
        /// here).
        /// </summary>
        private ParameterEnums.ADC_PARAMETER_VALUES GetADCAttribute()
        {
            if (currentParamValues.ContainsKey(ADC_PARAMETER_NAME) == false)
            {
                return ParameterEnums.ADC_PARAMETER_VALUES.NO;
            }
            else
                return (ParameterEnums.ADC_PARAMETER_VALUES)currentParamValues[ADC_PARAMETER_NAME];
        }

        /// <summary>
        /// Falls back to TUN when HMIS was not polled, which makes the FLU, ACC, DEC, NST, FST and
        /// STO comparisons in UpdateStatus all false.
        /// </summary>
        private ParameterEnums.HMIS_PARAMETER_VALUES GetHMISAttribute()
        {
            if (currentParamValues.ContainsKey(HMIS_PARAMETER_NAME) == false)
            {
                return ParameterEnums.HMIS_PARAMETER_VALUES.TUN;
            }
            else
                return (ParameterEnums.HMIS_PARAMETER_VALUES)currentParamValues[HMIS_PARAMETER_NAME];
        }

        private ParameterEnums.TUN_PARAMETER_VALUES GetTUNAttribute()
        {
            if (currentParamValues.ContainsKey(TUN_PARAMETER_NAME) == false)
            {
                return ParameterEnums.TUN_PARAMETER_VALUES.NO;
            }
            else
                return (ParameterEnums.TUN_PARAMETER_VALUES)currentParamValues[TUN_PARAMETER_NAME];
        }

        /// <summary>
        /// Falls back to FNC; the fallback is still compared as a string against prevFLUAttribute.
        /// </summary>
        private ParameterEnums.FLU_PARAMETER_VALUES GetFLUAttribute()
        {
            if (currentParamValues.ContainsKey(FLU_PARAMETER_NAME) == false)
            {
                return ParameterEnums.FLU_PARAMETER_VALUES.FNC;
            }
            else
                return (ParameterEnums.FLU_PARAMETER_VALUES)currentParamValues[FLU_PARAMETER_NAME];
        }

        private ParameterEnums.PSLIN_PARAMETER_VALUES GetNSTValue()
        {
            if (currentParamValues.ContainsKey(NST_PARAMETER_NAME) == false)
            {
                return ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            }
            else
                return (ParameterEnums.PSLIN_PARAMETER_VALUES)currentParamValues[NST_PARAMETER_NAME];
        }

        private ParameterEnums.PSLIN_PARAMETER_VALUES GetFSTValue()
        {
            if (currentParamValues.ContainsKey(FST_PARAMETER_NAME) == false)
            {
                return ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            }
            else
                return (ParameterEnums.PSLIN_PARAMETER_VALUES)currentParamValues[FST_PARAMETER_NAME];
        }

        private ParameterEnums.PSLIN_PARAMETER_VALUES GetFLOValue()
        {
            if (currentParamValues.ContainsKey(FLO_PARAMETER_NAME) == false)
            {
                return ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            }
            else
                return (ParameterEnums.PSLIN_PARAMETER_VALUES)currentParamValues[FLO_PARAMETER_NAME];
        }

        /// <summary>
        /// Falls back to C2, so the C3 local-stop shortcut in UpdateStatus can apply only when TCC
        /// was actually polled.
        /// </summary>
        private ParameterEnums.TCC_PARAMETER_VALUES GetTCCValue()
        {
            if (currentParamValues.ContainsKey(TCC_PARAMETER_NAME) == false)
            {
                return ParameterEnums.TCC_PARAMETER_VALUES.C2;
            }
            else
                return (ParameterEnums.TCC_PARAMETER_VALUES)currentParamValues[TCC_PARAMETER_NAME];
        }

        private ParameterEnums.PSLIN_PARAMETER_VALUES GetSAFValue()
        {
            if (currentParamValues.ContainsKey(SAF_PARAMETER_NAME) == false)
            {
                return ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            }
            else
            {
                return (ParameterEnums.PSLIN_PARAMETER_VALUES)currentParamValues[SAF_PARAMETER_NAME];
            }
        }
        private ParameterEnums.PSLIN_PARAMETER_VALUES GetSARValue()
        {
            if (currentParamValues.ContainsKey(SAR_PARAMETER_NAME) == false)
            {
                return ParameterEnums.PSLIN_PARAMETER_VALUES.NO;
            }
            else
            {
                return (ParameterEnums.PSLIN_PARAMETER_VALUES)currentParamValues[SAR_PARAMETER_NAME];
            }
        }

        /// <summary>
        /// True when any masked bit is set: mask 0x20 on value 0x24 gives true, on 0x04 gives
        /// false.
        /// </summary>
        private bool GetBoolean(uint mask, uint value)
        {
            return (value & mask) != 0;
        }
        /// <summary>
        /// Staged device-state values for one cycle, keyed by DeviceStates id; status flags are
        /// boxed bools, FaultDetails a uint and Velocity is written directly instead.
        /// </summary>
        IDictionary<string, Object> attributeValuesToChange = null;

        /// <summary>
        /// Writes through statusAttributes only; an id with no configured parameter, or any id
        /// after EndExecute, is ignored without error.
        /// </summary>
        private void ChangeAttributeValue(string attributeId, Object value)
        {
            if (statusAttributes.ContainsKey(attributeId))
            {
                statusAttributes[attributeId].ChangeFrom(this, value);
            }
        }

        /// <summary>
        /// Acts only when the HMIS string changed since the last call: NST, FST, FLU or NLP clear
        /// RunAllowed, any other state sets it. The stored string is then updated so the same HMIS
        /// does not rewrite RunAllowed next cycle.
        /// </summary>
        private void ToggleStateRunAllowed()
        {
            if (prevHMISAttributeValue != hmisValueAttrib.AsString())
            {
                if (hmisValueAttrib.AsString() == NST_PARAMETER_NAME || hmisValueAttrib.AsString() == FST_PARAMETER_NAME ||
                    hmisValueAttrib.AsString() == FLU_PARAMETER_NAME || hmisValueAttrib.AsString() == "NLP")
                {
                    SetRunAllowedState(false);
                }
                else
                {
                    SetRunAllowedState(true);
                }
            }
            prevHMISAttributeValue = hmisValueAttrib.AsString();
        }

        /// <summary>
        /// Combines two bytes big-endian: { 0x12, 0x34 } gives 0x1234 (4660). Fewer than two bytes
        /// throws IndexOutOfRangeException.
        /// </summary>
        public int ConvertToInt(byte[] inTwoBytePassword)
        {
            byte highByte = inTwoBytePassword[0];
            int lowByte = inTwoBytePassword[1];
            return (highByte << 8) + lowByte;
        }

        /// <summary>
        /// Reads the 2-byte ETA register directly and returns its bit 2 (0x0004); returns false
        /// when the read fails or returns no result.
        /// </summary>
        private bool GetETAValue()
        {
            bool operationEnabledBit = false;
            Object[] readResult = null;
            readResult = protocolsManager.ExecuteCommunicationService(OBJECT_READ_REQUEST_ID,
                new Object[] { DRIVE_ETA_ADDRESS, UPDATE_READ_DESTINATION_ADDRESS, DRIVE_ETI_ADDRESS_SIZE, UPDATE_READ_OBJECT_COUNT, UPDATE_READ_PORT_ID, UPDATE_READ_ACTION_ID });
            if (readResult != null && readResult.Length != 0 && (bool)readResult[UPDATE_READ_REQUEST_RESULT_INDEX])
            {
                byte[] data = (byte[])readResult[UPDATE_READ_REQUEST_DATA_INDEX];
                ushort etaValue = (ushort)ConvertToInt(data);
                operationEnabledBit = GetBoolean(0x0004, etaValue);
            }
            return operationEnabledBit;
        }

        /// <summary>
        /// Reads the 2-byte UNT register at the address taken from the RAM configuration; any
        /// failed or empty reply leaves the result at 0.
        /// </summary>
        private ushort GetUNTValue()
        {
            ushort untValue = 0;
            Object[] readResult = null;
            readResult = protocolsManager.ExecuteCommunicationService(OBJECT_READ_REQUEST_ID,
                new Object[] { DRIVE_UNT_ADDRESS, UPDATE_READ_DESTINATION_ADDRESS, DRIVE_ETI_ADDRESS_SIZE, UPDATE_READ_OBJECT_COUNT, UPDATE_READ_PORT_ID, UPDATE_READ_ACTION_ID });
            if (readResult != null && readResult.Length != 0 && (bool)readResult[UPDATE_READ_REQUEST_RESULT_INDEX])
            {
                byte[] data = (byte[])readResult[UPDATE_READ_REQUEST_DATA_INDEX];
                untValue = (ushort)ConvertToInt(data);
            }
            return untValue;
        }
        #endregion

        /// <summary>
        /// Created in InitializaParameters; DoExecute launches its check and shows its question box
        /// based on InconsistentMode.
        /// </summary>
        CompatibilityMonitoring compatibilityMonitoring = null;

        /// <summary>
        /// commandStates configuration stands for states where the command should be from
        /// this service.
        /// deviceStates configuration stands for states from the drive from this service.
        /// The rest not from these two can be updated from other service.(i.e. FaultMonitoring service).
        /// </summary>
        private const string DEVICE_STATES_CONFIG = "DeviceStates";
        /// <summary>
        /// Command states are those this service decides itself (local stop, forced local, run
        /// allowed, operation enabled); they use the "command.state" attribute.
        /// </summary>
        private const string COMMAND_STATES_CONFIG = "ATVCommandState";

        private const string RAM_CONFIGURATION_NAME = "RAM";
        private const string DOWNLOAD_CONFIGURATION_NAME = "ConfDownload";
        private const string MB_ADDRESS_ATTRIBUTE_NAME = "mbAddress";
        /// <summary>
        /// RAM parameter attribute name; Environment parameters use lower-case "value" instead.
        /// </summary>
        private const string VALUE_ATTRIBUTE_NAME = "Value";
        private const string DISPLAYEDVALUE_ATTRIBUTE_NAME = "DisplayedValue";

        /// <summary>
        /// These names serve both as keys into the polled-value dictionary and, for NST, FST, FLU
        /// and STO, as HMIS display strings compared in DoExecute and ToggleStateRunAllowed.
        /// </summary>
        private const string HMIS_PARAMETER_NAME = "HMIS";
        private const string DP0_PARAMETER_NAME = "DP0";
        private const string TCC_PARAMETER_NAME = "TCC";
        private const string BEN_PARAMETER_NAME = "BEN";
        private const string ADC_PARAMETER_NAME = "ADC";
        private const string ETA_PARAMETER_NAME = "ETA";
        private const string ETI_PARAMETER_NAME = "ETI";
        private const string FBST_PARAMETER_NAME = "FBST";
        private const string FBFT_PARAMETER_NAME = "FBFT";
        private const string FBCD_PARAMETER_NAME = "FBCD";
        private const string FBRM_PARAMETER_NAME = "FBRM";
        private const string STOS_PARAMETER_NAME = "STOS";
        private const string SLSS_PARAMETER_NAME = "SLSS";
        private const string SS1S_PARAMETER_NAME = "SS1S";
        private const string SMSS_PARAMETER_NAME = "SMSS";
        private const string GDLS_PARAMETER_NAME = "GDLS";
        private const string STFR_PARAMETER_NAME = "STFR";
        private const string SFFE_PARAMETER_NAME = "SFFE";
        /// <summary>
        /// Used only as an HMIS display string: when HMIS shows it, autotune is disabled,
        /// RunAllowed is cleared and local stop is forced.
        /// </summary>
        private const string STO_PARAMETER_NAME = "STO";
        private const string SAF1_PARAMETER_NAME = "SAF1";
        private const string SAF2_PARAMETER_NAME = "SAF2";
        private const string SF00_PARAMETER_NAME = "SF00";
        private const string SF01_PARAMETER_NAME = "SF01";
        private const string SF02_PARAMETER_NAME = "SF02";
        private const string SF03_PARAMETER_NAME = "SF03";
        private const string SF04_PARAMETER_NAME = "SF04";
        private const string SF05_PARAMETER_NAME = "SF05";
        private const string SF06_PARAMETER_NAME = "SF06";
        private const string SF07_PARAMETER_NAME = "SF07";
        private const string SF08_PARAMETER_NAME = "SF08";
        private const string SF09_PARAMETER_NAME = "SF09";
        private const string SF10_PARAMETER_NAME = "SF10";
        private const string SF11_PARAMETER_NAME = "SF11";
        private const string CHM_PARAMETER_NAME = "CHM";
        private const string CNF1_PARAMETER_NAME = "CNF1";
        private const string CNF2_PARAMETER_NAME = "CNF2";
        private const string CNFS_PARAMETER_NAME = "CNFS";
        private const string FST_PARAMETER_NAME = "FST";
        private const string FLO_PARAMETER_NAME = "FLO";
        private const string NST_PARAMETER_NAME = "NST";
        private const string TUN_PARAMETER_NAME = "TUN";
        private const string FLU_PARAMETER_NAME = "FLU";
        private const string IL1R_PARAMETER_NAME = "IL1R";
        private const string FRH_PARAMETER_NAME = "FRH";
        private const string UNT_PARAMETER_NAME = "UNT";
        private const string RRS_PARAMETER_NAME = "RRS";
        private const string BRH_PARAMETER_NAME = "BRH";
        private const string RIN_PARAMETER_NAME = "RIN";
        private const string EBHT_PARAMETER_NAME = "EBHT";
        private const string SAF_PARAMETER_NAME = "SAF";
        private const string SAR_PARAMETER_NAME = "SAR";
        private const string DAF_PARAMETER_NAME = "DAF";
        private const string DAR_PARAMETER_NAME = "DAR";
        private const string MSTP_PARAMETER_NAME = "MSTP";
        private const string PRST_PARAMETER_NAME = "PRST";        
        private const string DOWNLOAD_STATUS_PARAMETER_NAME = "DownloadStatus";
        /// <summary>
        /// Owner cast to DeviceBrick in the constructor; supplies the function manager for enabling
        /// and disabling functions.
        /// </summary>
        private DeviceBrick currentDevice = null;
        private IConfiguration ramConfiguration = null;
        private IConfiguration DownloadStatusConfiguration = null;
        private IConfiguration deviceStatesConfig = null;
        private IConfiguration commandStatesConfig = null;
        private IConfiguration atvCommandStateConfig = null;

        private IAttribute adcValueAttrib = null;
        private IAttribute hmisValueAttrib = null;
        private IAttribute tccValueAttrib = null;
        private IAttribute benValueAttrib = null;
        private IAttribute dp0ValueAttrib = null;
        private IAttribute etaValueAttrib = null;
        private IAttribute etaAddressAttrib = null;
        private IAttribute etiValueAttrib = null;
        private IAttribute etiAddressAttrib = null;
        /// <summary>
        /// ATVCommandState State_RunCommandEnabled, written by UpdateStatus from ETA bit 2 and the
        /// HMIS ACC/DEC states.
        /// </summary>
        private IAttribute operationEnabled = null;
        private IAttribute fbstValueAttrib = null;
        private IAttribute fbrmValueAttrib = null;
        private IAttribute fbftValueAttrib = null;
        private IAttribute fbcdValueAttrib = null;

        private IAttribute stosValueAttrib = null;
        private IAttribute slssValueAttrib = null;
        private IAttribute ss1sValueAttrib = null;
        private IAttribute smssValueAttrib = null;
        private IAttribute gdlsValueAttrib = null;

        private IAttribute stfrValueAttrib = null;
        private IAttribute sffeValueAttrib = null;
        private IAttribute saf1ValueAttrib = null;
        private IAttribute saf2ValueAttrib = null;
        private IAttribute sf00ValueAttrib = null;
        private IAttribute sf01ValueAttrib = null;
        private IAttribute sf02ValueAttrib = null;
        private IAttribute sf03ValueAttrib = null;
        private IAttribute sf04ValueAttrib = null;
        private IAttribute sf05ValueAttrib = null;
        private IAttribute sf06ValueAttrib = null;
        private IAttribute sf07ValueAttrib = null;
        private IAttribute sf08ValueAttrib = null;
        private IAttribute sf09ValueAttrib = null;
        private IAttribute sf10ValueAttrib = null;
        private IAttribute sf11ValueAttrib = null;
        private IAttribute cnfsValueAttrib = null;
        private IAttribute cnf1ValueAttrib = null;
        private IAttribute cnf2ValueAttrib = null;
        private IAttribute chmValueAttrib = null;

        private IAttribute il1rValueAttrib = null;
        private IAttribute frhValueAttrib = null;

        private IAttribute localStopAttrib = null;
        private IAttribute forcedLocalAttrib = null;
        private IAttribute faultStateAttrib = null;
        private IAttribute faultDisplayAttrib = null;
        /// <summary>
        /// Lock target for the parameter poll; must be non-null for any state to be updated.
        /// </summary>
        private IAttribute downloadInProgress = null;

        private IAttribute fstAttribute = null;

        private IAttribute nstAttribute = null;

        private IParameter nstParameter = null;
        private IParameter fstParameter = null;
        private IParameter tunParameter = null;
        private IParameter fluParameter = null;
        private IParameter floParameter = null;
        private IAttribute stateLocalForcingActiveAtt = null;

        private IAttribute notReadyForGatingRequest_FastStopAtt = null;

        private IAttribute continueLockedModeAtt = null;

        private IAttribute untValueAttrib = null;
        private IAttribute untAddressAttrib = null;
        private IAttribute rrsValueAttrib = null;

        private IAttribute brhValueAttrib = null;

        private IAttribute rinValueAttrib = null;
        private IAttribute ebhtValueAttrib = null;
        private IAttribute safValueAttrib = null;
        private IAttribute sarValueAttrib = null;
        private IAttribute dafValueAttrib = null;
        private IAttribute darValueAttrib = null;
        private IAttribute mstpValueAttrib = null;
        private IAttribute prstValueAttrib = null;

        /// <summary>
        /// Filled from the ushort mbAddress attributes in InitializaParameters and passed as the
        /// register address in direct reads.
        /// </summary>
        private uint DRIVE_ETA_ADDRESS = 0;
        private uint DRIVE_ETI_ADDRESS = 0;
        private uint DRIVE_UNT_ADDRESS = 0;
        /// <summary>
        /// Byte count for a direct register read: two bytes, one 16-bit register, which
        /// ConvertToInt turns into a ushort.
        /// </summary>
        private const byte DRIVE_ETI_ADDRESS_SIZE = 2;

        #region Constantes et variables de mise à jour du status du pilotage

        /// <summary>
        /// Object count sent with the status request and with each direct register read.
        /// </summary>
        private const byte UPDATE_READ_OBJECT_COUNT = 1;

        public const byte UPDATE_READ_DESTINATION_ADDRESS = 1;

        public const byte UPDATE_READ_PORT_ID = 0;

        private const string UPDATE_READ_ACTION_ID = "UpdateRead";

        /// <summary>
        /// Position of the success flag in every communication reply; the payload is at the next
        /// index.
        /// </summary>
        private const int UPDATE_READ_REQUEST_RESULT_INDEX = 0;

        private const int UPDATE_READ_REQUEST_DATA_INDEX = 1;

        #endregion
        #endregion
    }
}
