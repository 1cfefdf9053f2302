using ArchitectureLayer.Architecture.Attributes;
using DD.FM;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;
using System;
using System.Collections.Generic;
using ATV32DriveV1DeviceServices.Common;
using ATV32Protection;
using System.Diagnostics;

namespace ATV32DriveV1DeviceServices.Download
{
    /// <summary>
    /// Download service for the drive. It connects and checks compatibility only while the project
    /// is unsynchronized. It refuses the transfer while a safety function is active, and it follows
    /// the DLR transfer right before writing the configuration. Status bar labels and the progress
    /// bar are reset on every exit path.
    /// </summary>
    [DefaultService(true)]
    public class BasicDownloadDriveV1 : BasicDownloadConfService
    {
        private const string WARNINGLABEL_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#WarningMessage_Area|ATB#label.Text";
        private StringAttribute warningLabelAttribute;

        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        private StringAttribute currentOperationLabelAttribute;

        private const string PROGRESSBARVALUE_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value";
        private Int16Attribute progressBarValueAttribute;

        private const string SYNCHRONIZED_PARAM_PATH = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        private IAttribute synchronizedAtt;

        private const string DOWNLOAD_DEVICE_SERVICE_ID = "DownloadBasicDevice";
        private const string ACTION_ID = "DownloadDriveV1";

        /// <summary>
        /// Members are compared as ints against TransferRights.DLR, so the numeric values must stay
        /// as they are.
        /// </summary>
        private enum DLRValue
        {
            DLR0 = 0, DLR1 = 1, DLR2 = 2, DLR3 = 3     
        }          

        /// <summary>
        /// ULR is read into ulrValueAttrib, but no branch here compares against this enum.
        /// </summary>
        private enum ULRValue
        {
            ULR0 = 0, ULR1 = 1           
        }

        private ATV32ProtectionManager protectionManager;
        private TransferRights transferRights;

        private readonly CheckForTransfertCompability checkForTransfertCompatibility;

        public BasicDownloadDriveV1(IDeviceBrick serviceOwner)
            : base(DOWNLOAD_DEVICE_SERVICE_ID, ACTION_ID, serviceOwner)
        {
            // The compatibility checker is built once per service instance with this service id,
            // so ShowError reports against the same id.
            this.checkForTransfertCompatibility = new CheckForTransfertCompability(this.systemDeviceBrick, 1, DOWNLOAD_DEVICE_SERVICE_ID);
            this.protectionManager = new ATV32Protection.ATV32ProtectionManager(this.systemDeviceBrick);
            this.transferRights = new TransferRights();        
        }

        public override bool BeforeExecute()
        {
            bool result = base.BeforeExecute();
            // The label attribute is looked up again here rather than cached, so it is always
            // taken from the current ExtraDataParametersManager.
            this.currentOperationLabelAttribute = (StringAttribute)systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
            return result;
        }

        public override void EndExecute()
        {
            // The label is cleared before base.EndExecute runs, so the base teardown never sees
            // the downloading text.
            this.currentOperationLabelAttribute = (StringAttribute)systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            this.currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
            base.EndExecute();
        }

        private const string RAM_CONFIGURATION_NAME = "RAM";
        private const string VALUE_ATTRIBUTE_NAME = "Value";

        private const string STOS_PARAMETER_NAME = "STOS";
        private const string SLSS_PARAMETER_NAME = "SLSS";
        private const string SS1S_PARAMETER_NAME = "SS1S";

        private const string SFTY_PARAMETER_NAME = "SFTY";
        private const string SAFF_PARAMETER_NAME = "SAFF";
        private const string SFFE_PARAMETER_NAME = "SFFE";

        private const string SMSS_PARAMETER_NAME = "SMSS";
        private const string GDLS_PARAMETER_NAME = "GDLS";       

        private const string ULR_PARAMETER_NAME = "ULR";
        private const string DLR_PARAMETER_NAME = "DLR";

        private IAttribute stosValueAttrib;
        private IAttribute slssValueAttrib;
        private IAttribute ss1sValueAttrib;

        private IAttribute smssValueAttrib;
        private IAttribute gdlsValueAttrib;

        private IAttribute sftyValueAttrib;        
        private IAttribute sffeValueAttrib;
        private IAttribute saffValueAttrib;

        private IAttribute ulrValueAttrib;
        private IAttribute dlrValueAttrib;

        private IList<IParameter> paramListToCheckBeforeDownload;

        private const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        /// <summary>
        /// Returns an object array whose element 0 is the success flag. On the unlock path it can
        /// become a one-element array, so callers should only rely on index 0.
        /// </summary>
        protected override object[] LaunchDownload(params object[] arguments)
        {
            // The default is a failure, which is kept whenever no transfer is attempted.
            object[] result = new object[] { false, null };
            this.currentOperationLabelAttribute =
                (StringAttribute)systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            this.warningLabelAttribute =
                (StringAttribute)systemDeviceBrick.ExtraDataParametersManager.GetAttribute(WARNINGLABEL_PATH);

            this.warningLabelAttribute.ChangeFromString(this, Properties.Resources.Upload_Warning);

            this.progressBarValueAttribute =
                (Int16Attribute)systemDeviceBrick.ExtraDataParametersManager.GetAttribute(PROGRESSBARVALUE_PATH);

            this.synchronizedAtt =
                systemDeviceBrick.ExtraDataParametersManager.GetAttribute(SYNCHRONIZED_PARAM_PATH);

            // The connection state is reset before connecting, so a previous session cannot leak
            // into this one.
            iocConnection.Reset();
            this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.ESTABLISHING_CONNECTION);

            // Every parameter except SMSS and GDLS is dereferenced without a null check, so the
            // RAM configuration must define all of them.
            IConfiguration ramConfiguration = this.deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME);

            IParameter STOSParameter = ramConfiguration.GetParameter(STOS_PARAMETER_NAME);
            this.stosValueAttrib = STOSParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter SLSSParameter = ramConfiguration.GetParameter(SLSS_PARAMETER_NAME);
            this.slssValueAttrib = SLSSParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter SS1SParameter = ramConfiguration.GetParameter(SS1S_PARAMETER_NAME);
            this.ss1sValueAttrib = SS1SParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter SFTYParameter = ramConfiguration.GetParameter(SFTY_PARAMETER_NAME);
            this.sftyValueAttrib = SFTYParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter SFFEParameter = ramConfiguration.GetParameter(SFFE_PARAMETER_NAME);
            this.sffeValueAttrib = SFFEParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter ULRParameter = ramConfiguration.GetParameter(ULR_PARAMETER_NAME);
            this.ulrValueAttrib = ULRParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            IParameter DLRParameter = ramConfiguration.GetParameter(DLR_PARAMETER_NAME);
            this.dlrValueAttrib = DLRParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);

            // SMSS and GDLS are optional in the model. Each attribute is kept only when its
            // parameter exists.
            IParameter SMSSParameter = ramConfiguration.GetParameter(SMSS_PARAMETER_NAME);
            if (SMSSParameter != null)
            {
                this.smssValueAttrib = SMSSParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }

            IParameter GDLSParameter = ramConfiguration.GetParameter(GDLS_PARAMETER_NAME);
            if (GDLSParameter != null)
            {
                this.gdlsValueAttrib = GDLSParameter.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }                            
           
            this.paramListToCheckBeforeDownload = new List<IParameter>();
            this.paramListToCheckBeforeDownload.Add(STOSParameter);
            this.paramListToCheckBeforeDownload.Add(SLSSParameter);
            this.paramListToCheckBeforeDownload.Add(SS1SParameter);
            this.paramListToCheckBeforeDownload.Add(SFTYParameter);
            this.paramListToCheckBeforeDownload.Add(SFFEParameter);

            // Both optional parameters are added only if both exist, so the read list never holds
            // a null entry.
            if (SMSSParameter != null && GDLSParameter != null)
            {
                this.paramListToCheckBeforeDownload.Add(SMSSParameter);
                this.paramListToCheckBeforeDownload.Add(GDLSParameter);
            }

            // compatible starts as true so that a synchronized project, or one without the
            // Synchronized attribute, skips the compatibility check.
            bool connected = Connect();
            bool appropriateDrive = true;
            if (connected)
            {
                this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CONNECTION_SUCCEED);
                this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CHECKING_DRIVE_COMPATIBILITY);

                // The check runs only when Synchronized reads exactly "NO". A missing attribute
                // counts as synchronized.
                if (this.synchronizedAtt != null && this.synchronizedAtt.AsString() == "NO")
                {
                    appropriateDrive = this.checkForTransfertCompatibility.CheckDriveCompatibility();
                }
                if (appropriateDrive)
                {
                    // Safety values are read from the drive before they are evaluated. If the read
                    // returns null or element 0 is false, the safety check stays false and the
                    // download proceeds.
                    object[] ret = ReadNonConsecutiveParameters(this.paramListToCheckBeforeDownload, "SafetyStatusCheck");
                    bool safetyStatusCheck = false;
                    if (ret != null && (bool)ret[0])
                    {
                        safetyStatusCheck = CheckForSafetyStatus();
                    }

                        // This early return does its own disconnect and UI reset, because it
                        // bypasses the common cleanup at the end of the method.
                        if (safetyStatusCheck)
                    {
                            MsgConf msgConfSafety = new MsgConf();
                            msgConfSafety.title = Properties.Resources.TITLE_DOWNLOAD;
                            msgConfSafety.iconType = MsgIco.Warning;
                            msgConfSafety.buttonsList = MsgStyle.OKOnly;
                            List<string> labelListWarn = new List<string>();
                            labelListWarn.Add(Properties.Resources.STORE_TO_DEVICE_NOT_ALLOWED_IN_SAFETY_MODE);
                            this.systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(msgConfSafety, labelListWarn);
                            Disconnect();
                            iocConnection.Reset();
                            this.currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                            this.warningLabelAttribute.ChangeFromString(this, string.Empty);
                            this.progressBarValueAttribute.ChangeFromString(this, "0");
                            result[0] = false;
                            return result;
                        }

                        // Transfer rights are read online, after the safety check, so the drive's
                        // current DLR decides the branch.
                        this.transferRights = this.protectionManager.ReadTransferRightsOnline();
                    
                        int dlr = this.transferRights.DLR;
                    // At DLR3 the configuration is written directly and then the protection is
                    // relocked.
                    if (dlr == (int)DLRValue.DLR3)
                    {
                        this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
                        result = this.TransfertDeviceConfiguration(arguments);

                        ProtectionRelock(this.systemDeviceBrick);                       

                    }
                    else if (dlr == (int)DLRValue.DLR2)
                    {
                        MsgConf msgConf = new MsgConf();
                        msgConf.title = Properties.Resources.PROTECTION;
                        msgConf.iconType = MsgIco.Warning;
                        msgConf.buttonsList = MsgStyle.OKOnly;
                        List<string> labelList = new List<string>();
                        labelList.Add(Properties.Resources.STORE_TO_DEVICE_NOT_ALLOWED);
                        this.systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(msgConf, labelList);
                        result[0] = false;
                    }
                    else if (dlr == (int)DLRValue.DLR1 || dlr == (int)DLRValue.DLR0)
                    {
                        object[] isCorrect = this.ProtectionUnlock(this.systemDeviceBrick, (int)DownloadDriveV1.CurrentAction.Download);
                        if (isCorrect != null && isCorrect.Length > 2)
                        {
                            // A failed unlock leaves { false } as the result, so the caller sees a
                            // failure without a transfer.
                            result = new object[] { (bool)isCorrect[0] };
                            if (!(bool)isCorrect[2])
                            {
                                if ((bool)isCorrect[0])
                                {
                                    this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
                                    result = this.TransfertDeviceConfiguration(arguments);

                                    ProtectionRelock(this.systemDeviceBrick);
                                }
                                else
                                {
                                    // The function manager brick is resolved by the domain path,
                                    // for example
                                    // "<DomainId>#FunctionModule#FunctionModule.DD.UserFunctions".
                                    // If it is not found, no error is shown.
                                    FunctionsManagerBrick functionsManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(
                                        string.Format(cFunctionManagerBrickPath, kernel.DomainId));
                                    if (functionsManager != null)
                                    {
                                        functionsManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1002" });
                                    }
                                }
                            }
                        }
                        else {
                            FunctionsManagerBrick functionsManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(
                                string.Format(cFunctionManagerBrickPath, kernel.DomainId));
                            if (functionsManager != null)
                            {
                                functionsManager.DisplayComplexDialogBox("ErrorMessageDisplayPanel", new object[] { "Error1002" });
                            }
                        }
                    }
                    else
                    {
                        this.currentOperationLabelAttribute.ChangeFromString(this,Properties.Resources.DownloadingParameters);
                        result = this.TransfertDeviceConfiguration(arguments);

                        ProtectionRelock(this.systemDeviceBrick);
                    }
                    // Disconnect runs after every DLR branch, including the refused and failed
                    // ones.
                    Disconnect();
                }
                else
                {
                    // Disconnect comes before the error dialog, so the drive is released while the
                    // dialog is open.
                    Disconnect();
                    checkForTransfertCompatibility.ShowError();
                    this.currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                    this.warningLabelAttribute.ChangeFromString(this, string.Empty);
                }
            }
            else
            {
                // On a failed connection there is no Disconnect call. Only the label is set, and
                // the common cleanup below then clears it straight away.
                this.currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CONNECTION_FAILED);
            }
            // This common cleanup runs on every path except the safety refusal. It resets the
            // connection, both labels, and the progress bar to "0".
            this.iocConnection.Reset();
            this.currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
            this.warningLabelAttribute.ChangeFromString(this, string.Empty);
            this.progressBarValueAttribute.ChangeFromString(this, "0");
            Trace.WriteLine("Download STOP");
            return result;
        }

        /// <summary>
        /// Returns true only when SFTY is "1" and SFFE is "0" and at least one monitored function
        /// is active: STOS not IDLE, or SS1S, SLSS, SMSS or GDLS neither NO nor IDLE. For example,
        /// STOS=IDLE, SS1S=NO, SLSS=ACTIVE gives true.
        /// </summary>
        private bool CheckForSafetyStatus()
        {
            bool check = false;

            // The values are compared through AsObject().ToString() here, while the function
            // states use AsString(), so these two match on the raw value text.
            if (sftyValueAttrib.AsObject().ToString() == "1" && sffeValueAttrib.AsObject().ToString() == "0")
            {
                string stosString = this.stosValueAttrib.AsString();
                string slssString = this.slssValueAttrib.AsString();
                string ss1sString = this.ss1sValueAttrib.AsString();

                string smssString = string.Empty;
                string gdlsString = string.Empty;
                // SMSS and GDLS are read only when both attributes exist. Otherwise they stay
                // empty strings.
                if (this.gdlsValueAttrib != null && this.smssValueAttrib != null)
                {
                    smssString = this.smssValueAttrib.AsString();
                    gdlsString = this.gdlsValueAttrib.AsString();
                }

                string idle = "IDLE";
                string no = "NO";
                if ((stosString != idle) ||
                    ((ss1sString != no) && (ss1sString != idle)) ||
                    ((slssString != no) && (slssString != idle)) ||
                    ((smssString != string.Empty) && (smssString != no) && (smssString != idle)) ||
                    ((gdlsString != string.Empty) && (gdlsString != no) && (gdlsString != idle)))
                {
                    check = true;                                 
                }              
            }

            return check;
        }          

        /// <summary>
        /// Asks the user to confirm with a No/Yes warning and returns the button that was pressed.
        /// </summary>
        private MsgBt WarnOnStoreToDevice()
        {
            MsgConf msgConfSafety = new MsgConf();
            msgConfSafety.title = Properties.Resources.TITLE_DOWNLOAD;
            msgConfSafety.iconType = MsgIco.Warning;            
            msgConfSafety.buttonsList = MsgStyle.NoYes;
            List<string> labelListWarn = new List<string>();
            labelListWarn.Add(Properties.Resources.WARN_ON_STORE_TO_DEVICE);
            return this.systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(msgConfSafety, labelListWarn);
        }
    }
}
