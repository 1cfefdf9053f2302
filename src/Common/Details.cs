namespace ATV32DriveV1DeviceServices.Common.Details
{
    /// <summary>
    /// Details every file carries.
    /// </summary>
    public static class Generic
    {
        public static readonly string[] AllExpectedDetails = { "FileId", "Protocol" };
    }

    /// <summary>
    /// Details a drive file carries.
    /// </summary>
    public static class Drive
    {
        public static readonly string[] AllExpectedDetails = { "FileId", "Protocol", "Device" };
    }
}
