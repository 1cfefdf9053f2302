using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class BasicUploadTests
    {
        private const string FIRMWARE = "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version=";
        /// <summary>
        /// Each drive file ends in 77, where the model holds 01, so an uploaded file shows in the
        /// model.
        /// </summary>
        private static readonly string[] DriveState = { "file 0.0.10.0=0A0077", "file 0.0.16.0=100077", "file 0.0.18.0=120077", "ADD=9", "TCC=3C", "STOS=ACTIVE" };

        [Fact]
        public void LoadsGroupsAndFilesFromTheDrive()
        {
            Drive drive = new Drive(DriveState);

            object[] result = drive.Run("", "UploadBasicDevice");

            Assert.True((bool)result[0]);
            var model = drive.Host.Parameters.GetModel("DeviceParameters");
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x77 }, model.GetFileContent("0.0.10.0", "V1"));
            Assert.Equal(new byte[] { 0x10, 0x00, 0x77 }, model.GetFileContent("0.0.16.0", "V1"));
            Assert.Equal(new byte[] { 0x12, 0x00, 0x77 }, model.GetFileContent("0.0.18.0", "V1"));
            Assert.Equal("9", drive.Ram("ADD"));
            Assert.Equal("3C", drive.Ram("TCC"));
            Assert.Equal("ACTIVE", drive.Ram("STOS"));
        }

        [Fact]
        public void FirmwareOffTheListSkipsTheCommunicationFile_DownloadOnlyRefuses()
        {
            Drive offList = new Drive(DriveState, new[] { FIRMWARE + "V2.5IEXX" });
            Assert.True((bool)offList.Run("", "UploadBasicDevice")[0]);
            Assert.Equal(new byte[] { 0x10, 0x00, 0x01 }, offList.Host.Parameters.GetModel("DeviceParameters").GetFileContent("0.0.16.0", "V1"));

            Drive downloadOnly = new Drive(DriveState, new[] {
                "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value=true",
                "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedMode|ATB#value=DOWNLOAD_ONLY" });
            // DOWNLOAD_ONLY refuses the upload with an error and leaves ADD at the model's 1.
            Assert.False((bool)downloadOnly.Run("", "UploadBasicDevice")[0]);
            Assert.Contains("[error ERROR]", downloadOnly.Output);
            Assert.Equal("1", downloadOnly.Ram("ADD"));
        }
    }
}
