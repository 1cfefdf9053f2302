using ATV32DriveV1DeviceServices.Download;
using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class DownloadFileServiceTests
    {
        private static readonly string[] Changed = { "file V1 0.0.10.0=0A0009", "file V2 0.0.18.0=120009", "file V1 0.0.16.0=100009" };

        [Fact]
        public void StoresTheChosenFilesTheModelHolds()
        {
            Drive drive = new Drive(null, Changed);

            object[] result = drive.Run("", "IOCDownloadFile", new byte[] { 9, 9, 0x0A, 0, 0, 0, 0x12, 0, 0, 0, 0x63, 0 });

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(new byte[] { 0x12, 0x00, 0x01 }, drive.Host.SimulatedDrive.Files["0.0.18.0"]);
            Assert.Equal(new byte[] { 0x10, 0x00, 0x01 }, drive.Host.SimulatedDrive.Files["0.0.16.0"]);
            Assert.False(drive.Host.SimulatedDrive.Files.ContainsKey("0.0.99.0"));
        }

        [Fact]
        public void DownloadFilesReachesTheServiceThroughTheDriveBrick()
        {
            Drive drive = new Drive(null, Changed);

            // The static entry goes through the kernel rather than Run, so no answers are fed and
            // no output is kept.
            DownloadFileService.DownloadFiles(new byte[] { 0, 0, 0x10, 0 }, drive.Host.Kernel);

            Assert.Equal(new byte[] { 0x10, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.16.0"]);
        }
    }
}
