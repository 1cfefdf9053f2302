using System;


using DD.SysDev.Architecture;


using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Mixed;


namespace ATV32DriveV1DeviceServices.Download
{
    /// <summary>
    /// Reads and writes the COD password on the drive through the object read and write services.
    /// It connects, locks the protocol, then releases the lock and disconnects around each access.
    /// </summary>
    class NanoProtectiOfflineManager
    {
        #region Fields
        private readonly DeviceBrick deviceBrick = null;
        private readonly ParametersManager.Architecture.IParametersManagerPort parameterManager = null;
        private readonly DD.ProtMgr.Architecture.IProtocolsManagerPort protocolsManager = null;
        #endregion


        #region Consts

        public const string _CODPathValue = @"MDL#DeviceParameters|CFG#RAM|PRM#COD|ATB#Value";
        public const string _CODPathAdress = @"MDL#DeviceParameters|CFG#RAM|PRM#COD|ATB#mbAddress";


        private const string _WriteObjectCommunicationServiceId = "IocWriteObject";
        private const string _ReadObjectCommunicationServiceId = "IocReadObject";
        private const string ACTION_ID = "ProtectionAction";
        #endregion

        
        /// <summary>
        /// The initial 0 is always replaced in the constructor by the mbAddress attribute value.
        /// </summary>
        public uint _CODParameterAddress = 0x0000;
        public const byte _DestinationAddress = 1;
        private const byte _NbObject = 1;
        public const byte _PortId = 0;
        /// <summary>
        /// One object of 2 bytes, i.e. a single 16-bit COD value.
        /// </summary>
        private const byte _TotalObjectsSize = 2;

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="systemDevice">Device Brick</param>
        public NanoProtectiOfflineManager(DeviceBrick systemDevice)
        {
            deviceBrick = systemDevice;
            parameterManager = systemDevice.ParametersManager;
            protocolsManager = systemDevice.ProtocolsManager;

            // The mbAddress attribute must exist and parse as UInt16. Otherwise the constructor
            // throws.
            UInt16Attribute codAddressAttrib = parameterManager.GetAttribute(_CODPathAdress) as UInt16Attribute;
            _CODParameterAddress = UInt16.Parse(codAddressAttrib.AsString());
        }
        #endregion

        /// <summary>
        /// Returns {success, password}. If the connection or lock fails, success stays false and
        /// the password stays 1. An exception from the read still releases the lock and disconnects
        /// before it propagates.
        /// </summary>
        public object[] ReverseDeviceProtection()
        {
            object[] retValue = { false, null };
            UInt16 passwordOnDevice = 1;

            if (Connect())
            {
                try
                {
                    if (protocolsManager.LockProtocol())
                    {
                        try
                        {
                            retValue = deviceBrick.ProtocolsManager.ExecuteCommunicationService(_ReadObjectCommunicationServiceId,
                                                                             new object[] { _CODParameterAddress, _DestinationAddress,
                                                                             _TotalObjectsSize, _NbObject, _PortId, ACTION_ID});

                            byte[] twoBytePassword = retValue != null && retValue.Length > 1 && (bool)retValue[0] ? retValue[1] as byte[] : null;

                            // Element 1 must be at least two bytes, most significant first. For
                            // example, {0x12, 0x34} gives 0x1234 = 4660. A failed, null or short
                            // read gives {false, 1}.
                            if (twoBytePassword != null && twoBytePassword.Length > 1)
                            {
                                passwordOnDevice = (ushort)ConvertToInt(twoBytePassword);
                            }
                            else
                            {
                                retValue = new object[] { false, null };
                            }
                        }
                        finally
                        {
                            protocolsManager.ReleaseProtocolLock();
                        }
                    }
                }
                finally
                {
                    protocolsManager.Disconnect();
                }
            }

            return new object[] { retValue[0], passwordOnDevice };
        }

        /// <summary>
        /// A CODBeforeDownload of 1 writes nothing and returns true. Otherwise the current COD
        /// comes from the model's RAM attribute, not from the drive, and must be a
        /// UInt16MixedAttribute.
        /// </summary>
        public bool ApplicationProtection(UInt16 CODBeforeDownload)
        {
            UInt16 CODCurrentlyOnDevice = 1;
            bool isWriteCODOk = true;

            if (CODBeforeDownload != 1)
            {
                CODCurrentlyOnDevice = (UInt16)((UInt16MixedAttribute)parameterManager.GetAttribute(_CODPathValue)).AsObject();
                UInt16 CODForTheDevice = ComputeCODValue(CODCurrentlyOnDevice, CODBeforeDownload);

                isWriteCODOk = writePassword(CODForTheDevice);
                // Inside this block only 0 can match, so a CODBeforeDownload of 0 causes a second
                // write of the same value.
                if (CODBeforeDownload == 1 || CODBeforeDownload == 0)
                {
                    isWriteCODOk = isWriteCODOk && writePassword(CODForTheDevice);
                }
            }
            return isWriteCODOk;
        }
        
        /// <summary>
        /// writes the password to the device.
        /// </summary>
        /// <param name="CODForTheDevice"> password for the device</param>
        /// <returns></returns>
        private bool writePassword(UInt16 CODForTheDevice)
        {
            bool retValue = false;

            if (Connect())
            {
                try
                {
                    if (deviceBrick.ProtocolsManager.LockProtocol())
                    {
                        try
                        {
                            byte MostSignificantByte = GetMostSignificantByte(CODForTheDevice);
                            byte LeastSignificantByte = GetLeastSignificantByte(CODForTheDevice);
                            object[] result = deviceBrick.ProtocolsManager.ExecuteCommunicationService(_WriteObjectCommunicationServiceId, 
                                new object[] { _CODParameterAddress, _DestinationAddress, new byte[]{MostSignificantByte,
                                                                             LeastSignificantByte}, _NbObject, _PortId, ACTION_ID });
                            if (result != null && result.Length == 2 && (bool)result[0])
                            {
                                retValue = (bool)result[0];
                            }
                            // Returning inside the try still runs both finally blocks, so the lock
                            // is released and the connection closed.
                            return retValue;
                        }
                        finally
                        {
                            deviceBrick.ProtocolsManager.ReleaseProtocolLock();
                        }
                    }
                }
                finally
                {
                    protocolsManager.Disconnect();
                }
            }
            return retValue;
        }

        /// <summary>
        /// Calculates the COD value based on the offline value and current drive value for the password
        /// </summary>
        /// <param name="currentCOD"> the value currently on the drive </param>
        /// <param name="beforeCOD"> the offline password value </param>
        /// <returns></returns>
        private UInt16 ComputeCODValue(UInt16 currentCOD, UInt16 beforeCOD)
        {
            UInt16 CODForTheDevice = 1;

            if (currentCOD == 0 && beforeCOD == 0)
            {
                CODForTheDevice = 0;
            }
            if (currentCOD == 0 && beforeCOD == 1)
            {
                CODForTheDevice = 0;
            }
            if (currentCOD == 0 && beforeCOD > 1)
            {
                CODForTheDevice = 0;
            }
            if (currentCOD > 1 && beforeCOD == 0)
            {
                CODForTheDevice = currentCOD;
            }
            if (currentCOD > 1 && beforeCOD == 1)
            {
                CODForTheDevice = 1;
            }
            if (currentCOD > 1 && beforeCOD > 1)
            {
                CODForTheDevice = currentCOD;
            }

            return CODForTheDevice;
        }

        /// <summary>
        /// Succeeds only when the result is non-empty and element 0 is true.
        /// </summary>
        private bool Connect()
        {
            object[] hasConnected = deviceBrick.ProtocolsManager.Connect();
            if (hasConnected != null && hasConnected.Length > 0)
            {
                if ((bool)hasConnected[0])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get the Least significant Byte order
        /// </summary>
        /// <param name="code"> the 2 byte code </param>
        /// <returns> the byte value </returns>
        private static byte GetLeastSignificantByte(UInt16 code)
        {
            // For example, 0x1234 gives 0x34.
            return (byte)(code & 0xFF);
        }

        /// <summary>
        /// Gets the Most significant Byte
        /// </summary>
        /// <param name="code"> 2 byte code </param>
        /// <returns> the byte value </returns>
        private static byte GetMostSignificantByte(UInt16 code)
        {
            // For example, 0x1234 gives 0x12.
            return (byte)((code >> 8) & 0xff);
        }
        
        /// <summary>
        /// The array needs at least two bytes, with index 0 most significant. The result is in
        /// 0..65535.
        /// </summary>
        public int ConvertToInt(byte[] inTwoBytePassword)
        {
            byte mostSignificantByte = inTwoBytePassword[0];
            int leastSignificantByte = inTwoBytePassword[1];
            return (mostSignificantByte << 8) + leastSignificantByte;
        }
    }
}
