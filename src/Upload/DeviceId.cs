namespace ATV32DriveV1DeviceServices.Upload
{
    /// <summary>
    /// Identifies the device a transfer is opened on: its identification object as read from it.
    /// </summary>
    public class DeviceId
    {
        public DeviceId(byte[] identification)
        {
            Identification = identification;
        }

        public byte[] Identification { get; private set; }
    }
}
