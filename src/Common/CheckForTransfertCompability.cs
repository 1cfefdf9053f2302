/*
 * Decides whether parameters can be transferred to a drive by comparing a block of compatibility
 * values with the drive's own. getDeviceCompatDatas packs nineteen 16-bit values, read from the
 * local parameter model or fixed, into a byte array. The private ExecuteDeviceCompatibility sends
 * that array through the protocols manager and reads back the drive's status byte and echo.
 * CheckDriveCompatibility maps the status to a boolean, a user confirmation popup, or an error
 * code kept in errorMsg for ShowError. Each drive exchange runs only while the protocol lock is
 * held and releases it in a finally block, and parseCompatData turns either side's bytes into one
 * ushort per CompatibilityEnum slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using GUIDeviceLibrary.SafetyPopup;
using ATV32DriveV1DeviceServices.Properties;
namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Class managing the operation of checking if a download procedure is possible
    /// </summary>
    public class CheckForTransfertCompability
    {
        /// <summary>
        /// Safety texts loaded from the device parameter model by RetrieveSafetyMessages;
        /// ShowQuestionBox looks up its VFDC entry.
        /// </summary>
        private readonly SafetyMessages m_safetyMsgs = new SafetyMessages();
        /// <summary>
        /// Device System Part
        /// </summary>
        public DD.SysDev.Architecture.DeviceBrick deviceToUpload;

        /// <summary>
        /// Protocol manager
        /// </summary>
        private readonly DD.ProtMgr.Architecture.IProtocolsManagerPort protocolsManager;

        /// <summary>
        /// Modbus IOC connection management
        /// </summary>
        private readonly IOCConnection iocConnection;
        /// <summary>
        /// Path of the status bar label attribute, looked up in the device's extra data parameters
        /// manager and set while the drive is queried.
        /// </summary>
        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        private ParametersManager.Valorizations.Attributes.StringAttribute currentOperationLabelAttribute;
        /// <summary>
        /// Passed as the third argument to both communication services.
        /// </summary>
        private const string CHECK_ACTION = "CheckAction";
        private readonly byte deviceAddress;
        /// <summary>
        /// Contains the compatibility datas.
        /// </summary>
        private readonly List<string> compatibilityPaths = new List<string>();
        /// <summary>
        /// Number of 16-bit slots decoded by parseCompatData; each slot takes two bytes, so
        /// decoding reads 38 bytes.
        /// </summary>
        public uint COMPATIBILITYCOUNT = (uint)CompatibilityEnum.COMPATIBILITYCOUNT;
        /// <summary>
        /// Slot index of each compatibility value in the packed data; COMPATIBILITYCOUNT is the
        /// slot count, not a value.
        /// </summary>
        public enum CompatibilityEnum
        {
            NCV = 0,
            VCAL = 1,
            C1CT = 2,
            PWVU = 3,
            CTVU = 4,
            PN0 = 5,
            PN1 = 6,
            PN2 = 7,
            SPN = 8,
            SFE1 = 9,
            SFE2 = 10,
            SFE3 = 11,
            SFE4 = 12,
            VGP = 13,
            VFDC = 14,
            O1CT = 15,
            O1CG = 16,
            BNVD = 17,
            CTVD = 18,
            COMPATIBILITYCOUNT = 19,
        }
        /// <summary>
        /// Status byte returned by the drive; CheckDriveCompatibility maps each code to a result or
        /// an errorMsg.
        /// </summary>
        public enum AnswerCodeEnum
        {
            CONF_OK = 0,
            CONF_ERROR,
            CONF_ASKUSER,
            CONF_NOTUNDERSTOOD,
            CONF_NOTCOMPAT
        }
        private readonly DD.FM.Architecture.IFunctionsProvider functionManager;
        /// <summary>
        /// Error code set by CheckDriveCompatibility and shown by ShowError; it starts as the empty
        /// string.
        /// </summary>
        public string errorMsg = string.Empty;
        private readonly string serviceId = string.Empty;
        /// <summary>
        /// MDL_path and ATB_Value wrap a PRM# name to form each parameter path read by
        /// getDeviceCompatDatas.
        /// </summary>
        private const string MDL_path = "MDL#DeviceParameters|CFG#RAM|";
        private const string ATB_Value = "|ATB#Value";
        /// <summary>
        /// BRICK_PATH and MODEL_ID locate the parameter model from which safety messages are read.
        /// </summary>
        private const string BRICK_PATH = "ATV32#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string MODEL_ID = "DeviceParameters";
        /// <summary>
        /// The protocols manager, function manager and parameter managers all come from the given
        /// device brick. The status label attribute may be null; the drive query checks for that
        /// before updating it.
        /// </summary>
        public CheckForTransfertCompability(DD.SysDev.Architecture.DeviceBrick systemDevice, byte deviceAddress, string serviceId)
        {
            deviceToUpload = systemDevice;
            protocolsManager = deviceToUpload.ProtocolsManager;
            iocConnection = new IOCConnection(deviceToUpload, protocolsManager);
            this.deviceAddress = deviceAddress;
            functionManager = systemDevice.functionManager;
            this.serviceId = serviceId;
            currentOperationLabelAttribute = (ParametersManager.Valorizations.Attributes.StringAttribute)systemDevice.extraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
        }
        /// <summary>
        /// Gets the device compatibility datas.
        /// </summary>
        /// <returns></returns>
        public ushort[] GetDeviceCompatibilityDatas()
        {
            // Gives the local values in the same ushort form as GetDriveCompatibilityDatas, so the
            // two arrays can be compared slot by slot.
            byte[] devcompatData = getDeviceCompatDatas();
            return parseCompatData(devcompatData);
        }
        /// <summary>
        /// Check if the drive is compatible for download from local parameters.
        /// </summary>
        /// <returns></returns>
        public bool CheckDriveCompatibility()
        {
            // CONF_ERROR is the fallback: if the protocol lock cannot be taken the private check
            // returns it, and the method ends with errorMsg set to Error1006.
            byte answer = (byte)AnswerCodeEnum.CONF_ERROR;
            bool result = false;
            byte[] devCompatDatas = getDeviceCompatDatas();
            object[] compatibilityResult = ExecuteDeviceCompatibility(devCompatDatas);
            if (compatibilityResult != null)
            {
                answer = (byte)compatibilityResult[0];
            }
            switch (answer)
            {
                case (byte)AnswerCodeEnum.CONF_OK:
                    result = true;
                    break;
                case (byte)AnswerCodeEnum.CONF_ERROR:
                    errorMsg = "Error1006";
                    break;
                // The drive leaves the decision to the user: OK on the safety popup accepts the
                // transfer, anything else rejects it.
                case (byte)AnswerCodeEnum.CONF_ASKUSER:
                    //CONF_ASKUSER
                    if (ShowQuestionBox(serviceId))
                    {
                        result = true;
                    }
                    else
                    {
                        errorMsg = "CONF_ASKUSER";
                    }
                    break;
                case (byte)AnswerCodeEnum.CONF_NOTUNDERSTOOD:
                    errorMsg = "CONF_NOTUNDERSTOOD";
                    break;
                case (byte)AnswerCodeEnum.CONF_NOTCOMPAT:
                    errorMsg = "CONF_NOTCOMPAT";
                    break;
                // An unknown status byte returns false and leaves errorMsg as it was.
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reloads the safety dictionaries from the parameter model on each call; any exception is
        /// swallowed, so a failure leaves them as they were and the popup may be skipped.
        /// </summary>
        void RetrieveSafetyMessages()
        {
            try
            {
                var model = deviceToUpload.Kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(BRICK_PATH).GetModel(MODEL_ID);
                m_safetyMsgs.FillSafetyDictionaries(model);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Display the security pop up message box.
        /// </summary>
        /// <param name="currentServiceId"></param>
        /// <returns></returns>
        public bool ShowQuestionBox(string currentServiceId)
        {
            RetrieveSafetyMessages();
            // Without a VFDC entry no popup is shown and the transfer is accepted; with one, only
            // an OK result accepts it.
            if (m_safetyMsgs.SafetyParameters.ContainsKey("VFDC") == true &&
               new SafetyPopupWindow(m_safetyMsgs.SafetyParameters["VFDC"], ePopupButtonType.OkCancel).ShowDialog() != DialogResult.OK)
                return false;

            return true;
        }
        /// <summary>
        /// Gets the drive compatibility datas.
        /// </summary>
        /// <returns></returns>
        public ushort[] GetDriveCompatibilityDatas()
        {
            // Element 1 is null when the lock was not obtained or the reply could not be decoded.
            object[] result = ExecuteDeviceCompatibility();
            return (ushort[])result[1];
        }

        /// <summary>
        /// Get the device compatibility datas
        /// </summary>
        /// <returns></returns>
        public object[] ExecuteDeviceCompatibility()
        {
            // The status bar shows the checking message only for the duration of the request and
            // is cleared afterwards, even when the lock is not obtained.
            if (currentOperationLabelAttribute != null)
            {
                currentOperationLabelAttribute.ChangeFrom(this, Resources.CHECKING_DRIVE_COMPATIBILITY);
            }

            bool ok = false;
            ushort[] CompatibilitySettings = null; //null if an error occurs
            // If the lock is not obtained, no request is sent and the method returns false with
            // null settings.
            if (protocolsManager.LockProtocol())
            {
                try
                {
                    // Arguments are the drive address, a zero byte and CHECK_ACTION; the reply's
                    // element 1 holds the status byte and the raw compatibility bytes.
                    object[] result = protocolsManager.ExecuteCommunicationService("GetDeviceCompatibility", new object[] { this.deviceAddress, (byte)0x00, CHECK_ACTION });
                    // Only a reply whose first element is true is decoded. ok means the drive's
                    // status byte was CONF_OK. The settings may be decoded even when ok is false.
                    if (result != null && result.Length > 0 && result[0] is bool && (bool)result[0] == true)
                    {
                        // values[0] is the status byte and values[1] the raw compatibility bytes;
                        // a reply with fewer than two elements leaves ok false and the settings
                        // null.
                        object[] values = (object[])result[1];
                        if (values != null && values.Length > 1)
                        {
                            if ((byte)values[0] == (byte)AnswerCodeEnum.CONF_OK)
                            {
                                ok = true;
                            }
                            if (values[1] != null)
                            {
                                CompatibilitySettings = parseCompatData((byte[])values[1]);
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally so a failing request cannot keep other callers off the
                    // protocol.
                    protocolsManager.ReleaseProtocolLock();
                }
            }
            if (currentOperationLabelAttribute != null)
            {
                currentOperationLabelAttribute.ChangeFrom(this, string.Empty);
            }
            return new object[] { ok, CompatibilitySettings };
        }


        /// <summary>
        /// Checks that the source device is compatible before (from local configuration datas)
        /// </summary>
        /// <returns></returns>
        private object[] ExecuteDeviceCompatibility(byte[] compatibilityDatas)
        {
            // Stays CONF_ERROR when the lock is not obtained or the reply's first element is
            // false.
            byte answer = (byte)AnswerCodeEnum.CONF_ERROR;
            ushort[] CompatibilitySettings = null; //null if an error occurs
            Stopwatch requestTime = new Stopwatch();
            if (protocolsManager.LockProtocol())
            {
                try
                {
                    requestTime.Start();
                    // The local block is sent as the fourth argument; the drive replies with its
                    // status byte and an echo of the data.
                    object[] result = protocolsManager.ExecuteCommunicationService("CheckDeviceCompatibility", new object[] { this.deviceAddress, (byte)0x00, CHECK_ACTION, compatibilityDatas });
                    requestTime.Stop();
                    if ((bool)result[0])
                    {
                        // result[1] is an array whose element 0 is the status byte and element 1
                        // the echoed data.
                        byte[] SplittedValue = (byte[])(((object[])result[1])[1]);
                        // The drive echoes the data back. The answer is CONF_OK only when its
                        // status byte is CONF_OK and the echo has the same length and every byte
                        // matches. The decoded settings are still returned when the length
                        // matches but the bytes differ.
                        if (SplittedValue != null && SplittedValue.Length == compatibilityDatas.Length)
                        {
                            // Starts false for an empty echo, so a zero-length block can never
                            // yield CONF_OK.
                            bool allMatch = SplittedValue.Length > 0;
                            for (int i = 0; i < SplittedValue.Length; i++)
                            {
                                if (SplittedValue[i] != compatibilityDatas[i])
                                {
                                    allMatch = false;
                                    break;
                                }
                            }
                            if (allMatch)
                            {
                                answer = (byte)AnswerCodeEnum.CONF_OK;
                            }
                            CompatibilitySettings = parseCompatData(SplittedValue);
                        }
                        // A status byte other than CONF_OK is the drive's own answer (ask the
                        // user, not compatible...), whatever the echo.
                        byte status = (byte)(((object[])result[1])[0]);
                        // Example: status CONF_ASKUSER (2) with a fully matching echo gives answer
                        // 2, which CheckDriveCompatibility turns into the user popup.
                        if (status != (byte)AnswerCodeEnum.CONF_OK)
                        {
                            answer = status;
                        }
                    }
                }
                finally
                {
                    protocolsManager.ReleaseProtocolLock();
                }
            }
            return new object[] { answer, CompatibilitySettings };
        }
        private byte[] getDeviceCompatDatas()
        {
            // The list is rebuilt on each call; its order sets each value's slot, which
            // parseCompatData and CompatibilityEnum address by position.
            compatibilityPaths.Clear(); 
            compatibilityPaths.Add(MDL_path + "PRM#NCV" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#VCAL" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#C1CT" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#PWVU" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#CTVU" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#PN0" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#PN1" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#PN2" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#SPN" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#SFE1" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#SFE2" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#SFE3" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#SFE4" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#VGP" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#VFD" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#O1CT" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#O1CG" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#BNVD" + ATB_Value);
            compatibilityPaths.Add(MDL_path + "PRM#CTVD" + ATB_Value); 

            // Two bytes per path: 19 paths give a 38-byte block, the size parseCompatData expects.
            byte[] devCompatDatas = new byte[compatibilityPaths.Count * 2];
            int start = 0;
            foreach (string path in compatibilityPaths)
            {
                byte[] value;
                // The PN0, PN1 and PN2 slots are fixed byte pairs instead of values read from the
                // parameter model.
                if (path.Contains("PN0"))
                {
                    value = new byte[] { (byte)'T', (byte)'A' };
                }
                else if(path.Contains("PN1"))
                {
                    value = new byte[] { (byte)'3', (byte)'V' };
                } 
                else if(path.Contains("PN2"))
                {
                    value = new byte[] { 0x00, (byte)'2' };
                }
                else
                {
                    value = deviceToUpload.ParametersManager.GetAttribute(path).AsBytes();
                }
                // Each pair is stored swapped: value {A, B} is written as B at start and A at
                // start + 1.
                devCompatDatas[start + 1] = value[0];
                devCompatDatas[start] = value[1];
                start += 2;
            }
            return devCompatDatas;
        }
        /// <summary>
        /// Converts the compatibility datas into a ushort[]
        /// </summary>
        /// <param name="compatData"></param>
        /// <returns></returns>
        private ushort[] parseCompatData(byte[] compatData)
        {
            // One slot per CompatibilityEnum value; the input must hold at least
            // COMPATIBILITYCOUNT * 2 bytes or indexing throws.
            ushort[] result = new ushort[COMPATIBILITYCOUNT];
            byte[] intermediateBuffer = new byte[2];
            for (uint i = 0; i < COMPATIBILITYCOUNT; i++)
            {
                // Bytes are swapped back before BitConverter, which uses the machine byte order;
                // on a little-endian machine the pair {0x12, 0x34} becomes 0x1234, so the first
                // byte of each pair is the high byte.
                intermediateBuffer[0] = compatData[i * 2 + 1];
                intermediateBuffer[1] = compatData[i * 2];
                result[i] = BitConverter.ToUInt16(intermediateBuffer, 0);
            }
            return result;
        }
        /// <summary>
        /// Display an error to the user.
        /// </summary>
        public void ShowError()
        {
            // Nothing is shown while errorMsg is empty, for example after a successful check.
            if (errorMsg != string.Empty)
            {
                functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { errorMsg });
            }
        }
        /// <summary>
        /// Display the error of a failed read of the drive's protection (its transfer rights).
        /// </summary>
        public void ShowProtectionReadError()
        {
            // Always shows the fixed code Error1003, independent of errorMsg.
            functionManager.DisplayComplexDialogBoxNoBorder("ErrorMessageDisplayPanel", new object[] { "Error1003" });
        }
    }
}
