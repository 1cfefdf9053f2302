namespace ATV32DriveV1DeviceServices.Upload
{
    /// <summary>
    /// The configuration a file belongs to, numbered as the drive's CNFS. NONE is a file of the drive
    /// as a whole, which never matches the active configuration.
    /// </summary>
    public enum CONFID
    {
        CONF0 = 0,
        CONF1 = 1,
        CONF2 = 2,
        NONE = 0xFF
    }
}
