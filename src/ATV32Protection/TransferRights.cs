namespace ATV32Protection
{
    /// <summary>
    /// The drive's download rights level (DLR).
    /// </summary>
    public class TransferRights
    {
        public int DLR { get; set; }
    }
}
