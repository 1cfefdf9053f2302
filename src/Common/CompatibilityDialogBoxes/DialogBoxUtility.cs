namespace ATV32DriveV1DeviceServices.Common.CompatibilityDialogBoxes
{
    public static class DialogBoxUtility
    {
        /// <summary>
        /// The buttons of a compatibility dialog box.
        /// </summary>
        public enum DialogBoxStyle
        {
            OK
        }
    }
}
