namespace ATV32Protection
{
    /// <summary>
    /// The drive's download (DLR) and upload (ULR) rights levels.
    /// </summary>
    public class TransferRights
    {
        public int DLR { get; set; }

        public int ULR { get; set; }
    }
}
