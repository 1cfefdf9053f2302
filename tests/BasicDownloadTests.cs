using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class BasicDownloadTests
    {
        private const string MODE = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#";
        private const string FIRMWARE = "MDL#Topology|CFG#Drive_Temp|PRM#Drive_Identification|ATB#Drive_Firmware Version=";
        /// <summary>
        /// Every file here ends in 09, where the drive holds 01, so a stored file can be told apart
        /// from an untouched one.
        /// </summary>
        private static readonly string[] Changed = { "ADD=7", "CNFS=CNF1", "file V1 0.0.10.0=0A0009", "file V1 0.0.16.0=100009", "file V1 0.0.18.0=120009" };

        /// <summary>
        /// Adds the given lines on top of Changed, then runs the basic store with no answers fed.
        /// </summary>
        private static Drive Store(params string[] configurationLines)
        {
            Drive drive = new Drive(null, Changed);
            drive.Host.ApplyConfigurationFile(configurationLines);
            drive.Run("", "DownloadBasicDevice");
            return drive;
        }

        [Fact]
        public void StoresFilesSettingsGroupAndActiveConfiguration()
        {
            Drive drive = new Drive(null, Changed);

            object[] result = drive.Run("", "DownloadBasicDevice");

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(new byte[] { 0x10, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.16.0"]);
            Assert.Equal(new byte[] { 0x12, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.18.0"]);
            Assert.Equal(7, drive.Register("ADD"));
            Assert.Equal(1, drive.Register("SCS"));
            Assert.Equal(0, drive.Register("ETHM"));
        }

        [Fact]
        public void ADriveThatWillNotReopenAfterTheFilesFailsTheStore()
        {
            // With opens=1 the drive will not reopen after the files, so the store fails and ADD
            // keeps the drive's 1.
            Drive drive = new Drive(new[] { "opens=1" }, Changed);

            Assert.False((bool)drive.Run("", "DownloadBasicDevice")[0]);
            Assert.Equal(1, drive.Register("ADD"));
        }

        [Fact]
        public void FirmwareAndOptionBoardChooseFilesAndGroups()
        {
            Drive offList = Store(FIRMWARE + "V1.2IEXX", "ETHM=5",
                "MDL#Topology|CFG#System_Current|CFG#Drive_Current|CFG#ATV32OB_Current|PRM#ATV32OB_Identification|ATB#ATV32OB_Name=Modbus TCP - EtherNet IP");

            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, offList.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(new byte[] { 0x10, 0x00, 0x01 }, offList.Host.SimulatedDrive.Files["0.0.16.0"]);
            Assert.Equal(5, offList.Register("ETHM"));
        }

        [Fact]
        public void CompatibilityModesGateTheStore()
        {
            // With DowngradedCom true, DOWNLOAD_ONLY and both inconsistent modes each refuse with
            // their own message and write neither ADD nor files. DRIVE_SUP stores, so ADD becomes
            // 7.
            Drive downloadOnly = Store(MODE + "DowngradedCom|ATB#value=true", MODE + "DowngradedMode|ATB#value=DOWNLOAD_ONLY");
            Assert.Contains("[error Blocking]", downloadOnly.Output);

            Drive driveInconsistent = Store(MODE + "DowngradedCom|ATB#value=true", MODE + "CompatibilityMode|ATB#value=DRIVE_INCONSISTENT");
            Assert.Contains("ErrorMessageDisplayPanel: Error1013", driveInconsistent.Output);

            Drive deviceInconsistent = Store(MODE + "DowngradedCom|ATB#value=true", MODE + "CompatibilityMode|ATB#value=DEVICE_INCONSISTENT");
            Assert.Contains("CompatConfirmationId: Firmware compatibility", deviceInconsistent.Output);

            Drive driveSuperior = Store(MODE + "DowngradedCom|ATB#value=true", MODE + "CompatibilityMode|ATB#value=DRIVE_SUP");
            Assert.Equal(7, driveSuperior.Register("ADD"));

            foreach (Drive refused in new[] { downloadOnly, driveInconsistent, deviceInconsistent })
            {
                Assert.Equal(1, refused.Register("ADD"));
                Assert.Equal(new byte[] { 0x0A, 0x00, 0x01 }, refused.Host.SimulatedDrive.Files["0.0.10.0"]);
            }
        }

        [Fact]
        public void SafetyAndTransferRightsAsInTheFullStore()
        {
            // An active SLSS or SMSS with SFTY=1, and DLR=2, each refuse the store and leave ADD
            // at 1. DLR=0 stores and ends with COD 0 although the drive held 1234.
            Drive safety = new Drive(new[] { "SFTY=1", "SLSS=ACTIVE" }, Changed);
            Assert.False((bool)safety.Run("", "DownloadBasicDevice")[0]);
            Assert.Contains("cannot be stored into the drive", safety.Output);
            Assert.Equal(1, safety.Register("ADD"));

            Drive safeMaximumSpeed = new Drive(new[] { "SFTY=1", "SMSS=ACTIVE" }, Changed);
            Assert.False((bool)safeMaximumSpeed.Run("", "DownloadBasicDevice")[0]);
            Assert.Equal(1, safeMaximumSpeed.Register("ADD"));

            Drive dlr2 = new Drive(new[] { "DLR=2" }, Changed);
            Assert.False((bool)dlr2.Run("", "DownloadBasicDevice")[0]);
            Assert.Equal(1, dlr2.Register("ADD"));

            Drive dlr0 = new Drive(new[] { "DLR=0", "COD=1234" }, Changed);
            Assert.True((bool)dlr0.Run("", "DownloadBasicDevice")[0]);
            Assert.Equal(7, dlr0.Register("ADD"));
            Assert.Equal(0, dlr0.Register("COD"));
        }
    }
}
