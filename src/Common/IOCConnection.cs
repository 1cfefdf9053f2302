/*
 * Wraps an IOC protocol session on a protocols manager port and records the outcome of the
 * operations run through it. Connect and Disconnect keep the local address the protocol assigned,
 * with 0 meaning not connected. CheckError turns a protocol result array into a success flag. On
 * failure, AppendError adds a line to OperationResult, a two-slot {success, message} array shared
 * by each check until Reset replaces it.
 */
using System;
using System.Collections.Generic;

using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;

namespace ATV32DriveV1DeviceServices.Common
{
    public class IOCConnection
    {
        private const string IOC_ID = "IOC";

        protected readonly IDeviceBrick deviceToUpload;
        protected readonly IProtocolsManagerPort protocolsManager;
        protected byte localAddress;
        protected object[] operationResult;
        
        private bool errorOccured;

        // For checking the matching between drive and file
        public const byte CFGTRF_OK = 0;
        public const byte CFGTRF_NOTOK = 1;
        public const byte CFGTRF_CHECKCOMPAT_WARNING_FACTORYSETTING = 2;
        public const byte CFGTRF_CHECKCOMPAT_INCOMPATIBLE_SIZEOFDATA = 3;
        public const byte CFGTRF_CHECKCOMPAT_INCOMPATIBLE_DATA = 4;
        public const byte CFGTRF_ABORTED = 5;

        public IOCConnection(IDeviceBrick deviceToUpload, IProtocolsManagerPort protocolsManager)
        {
            this.protocolsManager = protocolsManager;
            this.deviceToUpload = deviceToUpload;

            operationResult = new object[2];
            operationResult[0] = true;

            DestinationAddress = 1;
        }

        public byte LocalAddress
        {
            get { return localAddress; }
        }
        public object[] OperationResult
        {
            get { return operationResult; }
        }
        public bool ErrorOccured
        {
            get { return errorOccured; }
        }

        public byte DestinationAddress
        {
            get;
            set;
        }

        public bool Connect()
        {
            localAddress = 0;

            object[] connectResult = null;

            // The protocol Connect is called only when IOC is the active protocol. Otherwise
            // connectResult stays null and CheckError fails with "Connection failed (unknwon
            // error)".
            if (protocolsManager.GetActiveProtocol() == IOC_ID)
            {
                connectResult = protocolsManager.Connect();
            }

            bool returnValue = CheckError(connectResult, "Connection failed");

            if (returnValue)
            {
                // Slot 1 must hold the assigned address as a byte, since the unboxing cast throws
                // for any other type.
                localAddress = (byte)connectResult[1];
            }

            return returnValue;
        }

        public void Disconnect()
        {
            System.Diagnostics.Trace.WriteLine("Disconnecting...");

            // Address 0 means no session, so nothing is sent after a failed Connect or an earlier
            // Disconnect. The address is cleared even when the disconnect fails; that failure is
            // only recorded by CheckError.
            if (localAddress != 0x00)
            {
                object[] result = protocolsManager.Disconnect((byte)0);

                CheckError(result, "Disconnection failed");

                localAddress = 0;
            }

            System.Diagnostics.Trace.WriteLine("Disconnected.");
        }

        /// <summary>
        /// To call only recusively.
        /// </summary>
        public static string PrintArray(System.Collections.IEnumerable arrayToPrint)
        {
            // Formats nested collections as bracketed, semicolon-separated text, recursing into
            // elements that are themselves enumerable. Strings are tested first, so they print
            // whole and are not split into characters. Example: {1, "a", {2, null}} gives
            // [1;a;[2;null]], and a null argument gives an empty string.
            string retour = "";

            if (arrayToPrint != null)
            {
                retour += "[";

                foreach (object item in arrayToPrint)
                {
                    // The separator test looks at the text built so far. If the first element
                    // prints as an empty string, no semicolon follows it.
                    if (retour.Length > 1)
                    {
                        retour += ";";
                    }

                    if (item is string)
                    {
                        retour += (string)item;
                    }
                    else if (typeof(System.Collections.IEnumerable).IsInstanceOfType(item))
                    {
                        retour += PrintArray((System.Collections.IEnumerable)item);
                    }
                    else
                    {
                        retour += (item == null) ? "null" : item.ToString();
                    }
                }

                retour += "]";
            }

            return retour;
        }

        public bool CheckError(object[] result, string errorPrefix)
        {
            return CheckError(result, errorPrefix, -1);
        }

        public bool CheckError(object[] result, string errorPrefix, int expectedResultSize)
        {
            object errorMessage = "unknwon error";
            bool returnValue = true;

            // A null result fails and an empty array succeeds. In slot 0, a byte succeeds only
            // when it is 0, a bool gives the outcome directly, and any other type counts as
            // success. On success with expectedResultSize not -1, an object[] in slot 1 that is
            // shorter than that size fails. Example: {(byte)0, new object[]{x}} with size 2 fails
            // as "prefix (bad result size)".
            if (result != null)
            {
                if (result.Length > 0)
                {
                    if (result[0] is byte)
                    {
                        if ((byte)result[0] != 0)
                        {
                            returnValue = false;
                        }
                    }
                    else if (result[0] is bool)
                    {
                        returnValue = (bool)result[0];
                    }

                    if (returnValue)
                    {
                        if (result.Length > 1)
                        {
                            if (result[1] is object[])
                            {
                                System.Collections.ICollection returnedResult = result[1] as System.Collections.ICollection;

                                if ((expectedResultSize != -1) && ((returnedResult == null) || (returnedResult.Count < expectedResultSize)))
                                {
                                    returnValue = false;
                                    errorMessage = "bad result size";
                                }
                            }
                        }
                    }
                    else
                    {
                        // On failure, the message is slot 1 when present; otherwise it is the
                        // default text.
                        if (result.Length > 1 && result[1] != null)
                        {
                            errorMessage = result[1];
                        }
                    }
                }
            }
            else
            {
                returnValue = false;
            }

            if (!returnValue)
            {
                AppendError(errorPrefix + " (" + errorMessage + ")");
            }

            return returnValue;
        }

        public void AppendError(string messageToAppend)
        {
            // Any appended error marks the whole operation failed, and the messages accumulate one
            // per line in slot 1.
            errorOccured = true;
            operationResult[0] = false;

            if (operationResult[1] == null)
            {
                operationResult[1] = messageToAppend;
            }
            else
            {
                operationResult[1] = (string)operationResult[1] + Environment.NewLine + messageToAppend;
            }
        }

        public void Reset()
        {
            // Replaces the array rather than clearing it, so an array taken earlier from
            // OperationResult keeps the old outcome.
            operationResult = new object[2];
            operationResult[0] = true;
            errorOccured = false;
        }
    }
}
