using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections;

using ArchitectureLayer.Architecture.Attributes;

using DD.FM;
using DD.FM.Architecture;

using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;


using ATV32Protection;

using ATV32DriveV1DeviceServices.Common;

namespace ATV32DriveV1DeviceServices.Download
{
    /// <summary>
    /// Stores the configuration to the drive. It connects, checks compatibility, refuses in active
    /// safety mode, asks the user to confirm, then reads the drive's transfer rights to decide
    /// whether to store directly, refuse, or unlock first.
    /// </summary>
    [DefaultService(true)]
    public class DownloadDriveV1 : DownloadConfService
    {

        /// <summary>
        /// Numbering starts at 1, so Download is 2, Connect is 3 and UnKnown is 4.
        /// </summary>
        public enum CurrentAction
        {
            Upload = 1,
            Download,
            Connect,
            UnKnown
        }

        private const string WARNINGLABEL_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#WarningMessage_Area|ATB#label.Text";
        private StringAttribute warningLabelAttribute = null;
        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        private StringAttribute currentOperationLabelAttribute = null;
        private const string PROGRESSBARVALUE_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value";
        private Int16Attribute progressBarValueAttribute = null;
        private const string SYNCHRONIZED_PARAM_PATH = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        private IAttribute synchronizedAtt = null;

        private const string DOWNLOAD_DEVICE_SERVICE_ID = "DownloadDevice";
        private const string ACTION_ID = "DownloadDriveV1";
        private const string CONNECT_FROM_OFFLINE_PROJECT = "ConnectToDevice";
        private const string CONNECT_FROM_HOME_PAGE = "CreateProjectOnlineAction";

        private ATV32ProtectionManager protectionManager;
        private TransferRights transferRights;

        /// <summary>
        /// The drive's DLR is compared as an int against these values. DLR3 stores directly, DLR2
        /// refuses, DLR1 and DLR0 need an unlock first, and any other value stores directly.
        /// </summary>
        private enum DLRValue
        {
            DLR0 = 0,
            DLR1,
            DLR2,
            DLR3
        };

        /// <summary>
        /// ULR1 is the level passed to ProtectionUnlock before a DLR1 or DLR0 store.
        /// </summary>
        private enum ULRValue
        {
            ULR0 = 0,
            ULR1
        };

        readonly CheckForTransfertCompability checkForTransfertCompatibility;

        public DownloadDriveV1(DD.SysDev.Architecture.IDeviceBrick serviceOwner) : base(DOWNLOAD_DEVICE_SERVICE_ID, ACTION_ID, serviceOwner) 
        {
            checkForTransfertCompatibility = new CheckForTransfertCompability(systemDeviceBrick, 1, DOWNLOAD_DEVICE_SERVICE_ID);
            protectionManager = new ATV32ProtectionManager(systemDeviceBrick);
            // This placeholder is replaced by the online read in LaunchDownload before DLR is
            // used.
            transferRights = new TransferRights();
        }

        /// <summary>
        /// Shows the downloading label, then returns the base result unchanged.
        /// </summary>
        public override bool BeforeExecute()
        {
            currentOperationLabelAttribute = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL) as StringAttribute;
            currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
            return (base.BeforeExecute());
        }

        /// <summary>
        /// Clears the operation label before the base class finishes.
        /// </summary>
        public override void EndExecute()
        {
            currentOperationLabelAttribute = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL) as StringAttribute;
            currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
            base.EndExecute();
        }

        /// <summary>
        /// Element 0 of the returned array is the success flag. Every return path resets the
        /// connection and clears the operation label, the warning label and the progress bar.
        /// </summary>
        protected override object[] LaunchDownload(object[] arguments)
        {
            // This failure value is returned unchanged when the connection, compatibility or
            // transfer-rights step fails, or when DLR2 refuses the store.
            object[] downloadOK = { false, null };
            object[] result = null;

            currentOperationLabelAttribute = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL) as StringAttribute;
            warningLabelAttribute = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(WARNINGLABEL_PATH) as StringAttribute;
            // The warning stays visible for the whole transfer and is cleared on every exit.
            warningLabelAttribute.ChangeFromString(this, Properties.Resources.Upload_Warning);

            progressBarValueAttribute = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(PROGRESSBARVALUE_PATH) as Int16Attribute;

            synchronizedAtt = systemDeviceBrick.ExtraDataParametersManager.GetAttribute(SYNCHRONIZED_PARAM_PATH);


            // Each run starts from a reset connection state, and the state is reset again on every
            // exit.
            iocConnection.Reset();
            currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.ESTABLISHING_CONNECTION);

            // The RAM parameters are resolved before connecting so the safety read can refresh
            // their cached value attributes. All except SMSS and GDLS are dereferenced without a
            // null check, so they must exist in RAM.
            IConfiguration ram = deviceModel.GetConfiguration(RAM_CONFIGURATION_NAME);
            IParameter stos = ram.GetParameter(STOS_PARAMETER_NAME);
            stosValueAttrib = stos.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter slss = ram.GetParameter(SLSS_PARAMETER_NAME);
            slssValueAttrib = slss.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter ss1s = ram.GetParameter(SS1S_PARAMETER_NAME);
            ss1sValueAttrib = ss1s.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter sfty = ram.GetParameter(SFTY_PARAMETER_NAME);
            sftyValueAttrib = sfty.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter sffe = ram.GetParameter(SFFE_PARAMETER_NAME);
            sffeValueAttrib = sffe.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter saff = ram.GetParameter(SAFF_PARAMETER_NAME);
            saffValueAttrib = saff.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter ulr = ram.GetParameter(ULR_PARAMETER_NAME);
            ulrValueAttrib = ulr.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter dlr = ram.GetParameter(DLR_PARAMETER_NAME);
            dlrValueAttrib = dlr.GetAttribute(VALUE_ATTRIBUTE_NAME);
            IParameter sms = ram.GetParameter(SMSS_PARAMETER_NAME);
            if (sms != null)
            {
                smssValueAttrib = sms.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }
            IParameter gdls = ram.GetParameter(GDLS_PARAMETER_NAME);
            if (gdls != null)
            {
                gdlsValueAttrib = gdls.GetAttribute(VALUE_ATTRIBUTE_NAME);
            }

            // SMSS and GDLS are read only when both exist, matching CheckForSafetyStatus, which
            // uses them only when both attributes are set.
            List<IParameter> safetyList = new List<IParameter>();
            safetyList.Add(stos);
            safetyList.Add(slss);
            safetyList.Add(ss1s);
            safetyList.Add(sfty);
            safetyList.Add(sffe);
            safetyList.Add(saff);
            if ((sms != null) && (gdls != null))
            {
                safetyList.Add(sms);
                safetyList.Add(gdls);
            }

            bool connectok = Connect(); //Connect Here

            if (connectok)
            {
                currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CONNECTION_SUCCEED);

                bool checkProtocolCompatibility = true;


                currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CHECKING_DRIVE_COMPATIBILITY);
                // The compatibility check runs only when Synchronized is "NO". If the attribute is
                // missing or holds any other value, the check is skipped and counts as passed.
                if ((synchronizedAtt != null) && (synchronizedAtt.AsString() == "NO"))
                {
                    checkProtocolCompatibility = checkForTransfertCompatibility.CheckDriveCompatibility();
                }

                if (checkProtocolCompatibility)
                {
                    currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CHECKING_DRIVE_PROTECTION);

                    string curUC = currentUCAttribute.AsString();

                    //Safety Checks
                    object[] safetyStatus = ReadNonConsecutiveParameters(safetyList, "SafetyStatusCheck");
                    // Danger is evaluated only when the read reports success in element 0. A null
                    // or failed read leaves isSafetyDanger false.
                    bool isSafetyDanger = false;
                    if ((safetyStatus != null) && ((bool)safetyStatus[0]))
                    {
                        isSafetyDanger = CheckForSafetyStatus();
                    }

                    // In active safety mode the store is refused with an OK-only dialog, followed
                    // by the same cleanup as the other early exits.
                    if (isSafetyDanger)
                    {
                        MsgConf safetyMsgBoxConfiguration = new MsgConf();
                        safetyMsgBoxConfiguration.title = Properties.Resources.TITLE_DOWNLOAD;
                        safetyMsgBoxConfiguration.iconType = MsgIco.WARNING;
                        safetyMsgBoxConfiguration.buttonsList = DD.FM.MsgStyle.OK;

                        List<string> safetyBody = new List<string>();
                        safetyBody.Add(Properties.Resources.STORE_TO_DEVICE_NOT_ALLOWED_IN_SAFETY_MODE);

                        systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(safetyMsgBoxConfiguration, safetyBody);

                        Disconnect();
                        iocConnection.Reset();
                        currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                        warningLabelAttribute.ChangeFromString(this, string.Empty);
                        progressBarValueAttribute.ChangeFromString(this, "0");

                        Trace.WriteLine("Download STOP");

                        downloadOK[0] = false;
                        return downloadOK;
                    }

                    //Synchro Checks
                    if (WarnOnStoreToDevice() != MsgBt.YesButton)
                    {
                        // Disconnect from the drive if NO is selected on the store to device warning
                        Disconnect();
                        iocConnection.Reset();
                        currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                        warningLabelAttribute.ChangeFromString(this, string.Empty);
                        progressBarValueAttribute.ChangeFromString(this, "0");
                        Trace.WriteLine("Download STOP");

                        downloadOK[0] = false;
                        return downloadOK;
                    }

                    // If reading the transfer rights throws, the store is aborted with
                    // ShowProtectionReadError and the usual cleanup.
                    try
                    {
                        transferRights = protectionManager.ReadTransferRightsOnline();
                    }
                    catch (Exception)
                    {
                        Disconnect();
                        checkForTransfertCompatibility.ShowProtectionReadError();
                        iocConnection.Reset();
                        currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                        warningLabelAttribute.ChangeFromString(this, string.Empty);
                        progressBarValueAttribute.ChangeFromString(this, "0");
                        Trace.WriteLine("Download STOP");

                        downloadOK[0] = false;
                        return downloadOK;
                    }

                    // Values outside 0..3 fall through to the last branch and store without
                    // unlocking.
                    int driveDLR = transferRights.DLR;

                    if (driveDLR == (int)DLRValue.DLR3)
                    {
                        currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
                        downloadOK = TransfertDeviceConfiguration(arguments);
                        ProtectionRelock(systemDeviceBrick);
                    }
                    else if (driveDLR == (int)DLRValue.DLR2)
                    {
                        // Display a Dialog message - disallow storing to the drive
                        MsgConf storeToDriveNotAllowedMessageBoxConfig = new MsgConf();
                        storeToDriveNotAllowedMessageBoxConfig.title = Properties.Resources.PROTECTION;
                        storeToDriveNotAllowedMessageBoxConfig.iconType = MsgIco.WARNING;
                        storeToDriveNotAllowedMessageBoxConfig.buttonsList = DD.FM.MsgStyle.OK;
                        List<string> storeToDriveNotAllowedMessageBody = new List<string>()
                                                        {
                                                            Properties.Resources.STORE_TO_DEVICE_NOT_ALLOWED
                                                        };

                        systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(storeToDriveNotAllowedMessageBoxConfig, storeToDriveNotAllowedMessageBody);
                        downloadOK[0] = false;
                    }
                    else if (driveDLR == (int)DLRValue.DLR1 || driveDLR == (int)DLRValue.DLR0)
                    {
                        // ProtectionUnlock's result must have at least three elements, and element
                        // 0 is the unlock outcome. When element 2 is true, neither the store nor
                        // the password dialog runs.
                        result = ProtectionUnlock(systemDeviceBrick, (int)ULRValue.ULR1);

                        if ((result != null) && (result.Length > 2))
                        {
                            // On this path the returned array holds a single element instead of
                            // the two-element default.
                            downloadOK = new object[] { (bool)result[0] };
                            if ((bool)result[2] == false)
                            {
                                if ((bool)result[0])
                                {
                                    //Unlock OK
                                    currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
                                    downloadOK = TransfertDeviceConfiguration(arguments);
                                    ProtectionRelock(systemDeviceBrick);
                                }
                                else
                                {
                                    // Display a Dialog message - password failed
                                    FunctionsManagerBrick functionManager = kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(String.Format(cFunctionManagerBrickPath, kernel.DomainId));
                                    if (functionManager != null)
                                    {
                                        functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1002" });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Display a Dialog message - password failed
                            FunctionsManagerBrick functionManager = kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(String.Format(cFunctionManagerBrickPath, kernel.DomainId));
                            if (functionManager != null)
                            {
                                functionManager.DisplayComplexDialogBox("ErrorMessageDisplayPanel", new object[] { "Error1002" });
                            }
                        }
                    }
                    else
                    {
                        // Any DLR other than 0..3 stores without an unlock, then relocks like the
                        // DLR3 branch.
                        currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.DownloadingParameters);
                        downloadOK = TransfertDeviceConfiguration(arguments);

                        ProtectionRelock(systemDeviceBrick);
                    }
                    // Every protection branch ends here. On paths that stored, ProtectionRelock
                    // has already run.
                    Disconnect();
                    
                }
                else
                {
                    // The compatibility error is shown after disconnecting.
                    Disconnect();
                    checkForTransfertCompatibility.ShowError();
                    currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
                    warningLabelAttribute.ChangeFromString(this, string.Empty);
                }
            }
            else
            {
                currentOperationLabelAttribute.ChangeFromString(this, Properties.Resources.CONNECTION_FAILED);
            }
            // This is the shared cleanup for all paths that did not return early.
            iocConnection.Reset();
            currentOperationLabelAttribute.ChangeFromString(this, string.Empty);
            warningLabelAttribute.ChangeFromString(this, string.Empty);
            progressBarValueAttribute.ChangeFromString(this, "0");

            Trace.WriteLine("Download STOP");

            return downloadOK;
        }

        #region Safety Mode
        /// <summary>
        /// These are the RAM parameter names resolved in LaunchDownload.
        /// </summary>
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
        #endregion
        IList<IParameter> paramListToCheckBeforeDownload;

        /// <summary>
        /// {0} is replaced with kernel.DomainId.
        /// </summary>
        private const string cFunctionManagerBrickPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        /// <summary>
        /// Uses the attributes just refreshed by ReadNonConsecutiveParameters. SFTY and SFFE must
        /// give a non-null AsObject, because ToString is called on it.
        /// </summary>
        private bool CheckForSafetyStatus()
        {
            bool isDanger = false;

            /*Check that there is the presence of any DANGER functions that are active
             * ParameterGroup SafetyStatusCheck should be in RAM Memory and read in a Non Consecutive way */

            if ((sftyValueAttrib.AsObject()).ToString() == "1" && (sffeValueAttrib.AsObject()).ToString() == "0")
            {
                string stos = stosValueAttrib.AsString();
                string slss = slssValueAttrib.AsString();
                string ss1s = ss1sValueAttrib.AsString();

                string sms = string.Empty;
                string gdls = string.Empty;
                if ((gdlsValueAttrib != null) && (smssValueAttrib != null))
                {
                    sms = smssValueAttrib.AsString();
                    gdls = gdlsValueAttrib.AsString();
                }

                // Danger requires SFTY "1" and SFFE "0", plus either STOS not IDLE, or SS1S,
                // SLSS, SMSS or GDLS (when read) being neither NO nor IDLE. For example,
                // STOS=IDLE, SS1S=NO, SLSS=IDLE is not danger, but SLSS=ACTIVE is.
                string IDLE = "IDLE";
                string NO = "NO";

                //Check for Low Level Active
                if ((stos != IDLE) || ((ss1s != NO) && (ss1s != IDLE)) || ((slss != NO) && (slss != IDLE)) ||
                    ((sms != string.Empty) && (sms != NO) && (sms != IDLE)) || ((gdls != string.Empty) && (gdls != NO) && (gdls != IDLE)))
                {
                    //Danger
                    isDanger = true;
                }
            }

            return isDanger;
        }

        /// <summary>
        /// Any answer other than YesButton, including closing the dialog, cancels the store in
        /// LaunchDownload.
        /// </summary>
        private MsgBt WarnOnStoreToDevice()
        {
            MsgConf storeToDeviceMsgBoxConfiguration = new MsgConf();
            storeToDeviceMsgBoxConfiguration.title = Properties.Resources.TITLE_DOWNLOAD;
            storeToDeviceMsgBoxConfiguration.iconType = MsgIco.WARNING;
            storeToDeviceMsgBoxConfiguration.buttonsList = DD.FM.MsgStyle.YESNO;

            List<string> storeToDeviceMessageBody = new List<string>();
            storeToDeviceMessageBody.Add(Properties.Resources.WARN_ON_STORE_TO_DEVICE);

            return systemDeviceBrick.FunctionManager.DisplayMessageDialogBox(storeToDeviceMsgBoxConfiguration, storeToDeviceMessageBody);
        }

    }
}
