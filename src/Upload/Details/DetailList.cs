using System.Collections.Generic;

namespace ATV32DriveV1DeviceServices.Upload.Details
{
    /// <summary>
    /// The names of the details a file is expected to carry.
    /// </summary>
    public class DetailList
    {
        public DetailList(string[] expectedDetails)
        {
            Names = new List<string>(expectedDetails);
        }

        public IList<string> Names { get; private set; }
    }
}
