using System;
using System.Linq;

using ATV32DriveV1DeviceServices.Upload.Details;

namespace ATV32DriveV1DeviceServices.Upload
{
    /// <summary>
    /// Identifies a drive file by four bytes, written a.b.c.d in decimal ({0,0,0x0A,0} is "0.0.10.0").
    /// Two ids with the same bytes are equal.
    /// </summary>
    public class FileId
    {
        private readonly byte[] bytes = new byte[4];
        private string protocolId;
        private DetailList expectedDetails;

        public byte[] Bytes
        {
            get { return (byte[])bytes.Clone(); }
        }

        public void FromBuffer(byte[] buffer, int offset)
        {
            Array.Copy(buffer, offset, bytes, 0, 4);
        }

        public void SetDetails(string protocolId, DetailList expectedDetails)
        {
            if (string.IsNullOrEmpty(protocolId) || expectedDetails == null)
            {
                throw new ArgumentException("File " + this + ": no protocol or no expected details.");
            }
            this.protocolId = protocolId;
            this.expectedDetails = expectedDetails;
        }

        /// <summary>
        /// Checks that the details were set before the file is described on its protocol.
        /// </summary>
        public void CreateFromDataTable()
        {
            if (expectedDetails == null || expectedDetails.Names.Count == 0)
            {
                throw new ArgumentException("File " + this + ": no details to describe it on " + protocolId + ".");
            }
        }

        public override string ToString()
        {
            return string.Join(".", bytes);
        }

        public override bool Equals(object obj)
        {
            FileId other = obj as FileId;
            return other != null && other.bytes.SequenceEqual(bytes);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(bytes, 0);
        }
    }
}
