using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class UploadDeviceTests
    {
        private const string MODE = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#";
        private const string CHANNEL1 = "MDL#ExtraDataPM|CFG#FastScope|CFG#FastChannels|PRM#Channel1|ATB#ParameterPath";

        [Fact]
        public void LoadsFilesValuesLogicProgramAndScopeFromTheDrive()
        {
            Drive drive = new Drive();
            // FRH's address is looked up, so FV3L and the scope links point at FRH, or at ACC for
            // FC2L, whatever the address table holds.
            string frh = drive.Host.AddressOf("FRH").ToString();
            drive.Host.ApplyDriveFile(new[] { "file 0.0.10.0=0A0077", "file 0.0.25.0=0A0B", "BNS=2", "ACC=55", "FV3L=" + frh,
                "HMIS=RUN", "FC1L=" + frh, "FC2L=" + drive.Host.AddressOf("ACC"), "FCTL=" + frh });

            object[] result = drive.Run("", "UploadDevice");

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x77 }, drive.Host.Parameters.GetModel("DeviceParameters").GetFileContent("0.0.10.0", "V1"));
            Assert.Equal("55", drive.Ram("ACC"));
            Assert.Equal("RUN", drive.Ram("HMIS"));
            Assert.Equal(frh, drive.Ram("FV3L"));
            Assert.Equal(new byte[] { 0x0A, 0x0B }, drive.Host.Logic.Program);
            // Channel 1 and the trigger take FRH's path from FC1L and FCTL. Channel 2 stays empty
            // even though FC2L points at ACC.
            Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#FRH", drive.Model(CHANNEL1));
            Assert.Equal("", drive.Model("MDL#ExtraDataPM|CFG#FastScope|CFG#FastChannels|PRM#Channel2|ATB#ParameterPath"));
            Assert.Equal("MDL#DeviceParameters|CFG#RAM|PRM#FRH",
                drive.Model("MDL#ExtraDataPM|CFG#FastStandardTriggers|CFG#FastStandardTrigger1|PRM#Condition1|ATB#ParameterPath"));
            Assert.Contains("[scope] reloaded", drive.Output);

            // With BNS=0 and the logic file gone, a second upload clears the program to null.
            drive.Host.ApplyDriveFile(new[] { "BNS=0", "nofile 0.0.25.0" });
            Assert.True((bool)drive.Run("", "UploadDevice")[0]);
            Assert.Null(drive.Host.Logic.Program);
        }

        [Fact]
        public void ActiveConfigurationFileIsCopiedAndItsOwnCopySkipped()
        {
            Drive drive = new Drive(new[] { "CNFS=CNF1", "CNF1=LI1", "file 0.0.10.0=0A0077", "file 0.1.10.0=0A0177", "file 0.2.10.0=0A0277", "file 0.3.10.0=0A0377" });

            drive.Run("", "UploadDevice");

            var model = drive.Host.Parameters.GetModel("DeviceParameters");
            Assert.Equal(new byte[] { 0x0A, 0x01, 0x77 }, model.GetFileContent("0.1.10.0", "V1"));
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x77 }, model.GetFileContent("0.2.10.0", "V1"));
            Assert.Equal(new byte[] { 0x0A, 0x03, 0x77 }, model.GetFileContent("0.3.10.0", "V1"));

            Drive oneConfiguration = new Drive(new[] { "file 0.0.10.0=0A0077", "file 0.1.10.0=0A0177", "file 0.3.10.0=0A0377" });
            oneConfiguration.Run("", "UploadDevice");
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x77 }, oneConfiguration.Host.Parameters.GetModel("DeviceParameters").GetFileContent("0.1.10.0", "V1"));
            Assert.Equal(new byte[] { 0x0A, 0x03, 0x01 }, oneConfiguration.Host.Parameters.GetModel("DeviceParameters").GetFileContent("0.3.10.0", "V1"));
        }

        [Fact]
        public void RefusedOrFailedLoadsKeepTheModel()
        {
            // The model's ACC is 30. The refused and the timed-out load both leave it there, as
            // the loop checks.
            Drive inconsistent = new Drive(new[] { "ACC=55" }, new[] { MODE + "DowngradedCom|ATB#value=true", MODE + "CompatibilityMode|ATB#value=DRIVE_INCONSISTENT" });
            Assert.False((bool)inconsistent.Run("", "UploadDevice")[0]);
            Assert.Contains("ErrorMessageDisplayPanel: Error1014", inconsistent.Output);

            Drive timeout = new Drive(new[] { "ACC=55", "timeout=yes" });
            Assert.Equal(new object[] { false }, timeout.Run("", "UploadDevice"));

            Drive missingFile = new Drive(new[] { "ACC=55", "nofile 0.0.0.2" });
            Assert.False((bool)missingFile.Run("", "UploadDevice")[0]);
            Assert.Contains("TransferInterruptionDangerScreen", missingFile.Output);
            Assert.Equal("0", missingFile.Model("MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value"));

            foreach (Drive drive in new[] { inconsistent, timeout })
            {
                Assert.Equal("30", drive.Ram("ACC"));
            }
        }

        [Fact]
        public void DeviceInconsistentResetsToFactorySettingsBeforeTheLoad()
        {
            // DEVICE_INCONSISTENT asks for confirmation and resets to factory settings first: TCC
            // goes from 3C to 2C and the logic program is cleared, and only then are the files
            // loaded.
            Drive drive = new Drive(new[] { "file 0.0.10.0=0A0077" }, new[] { "TCC=3C", MODE + "DowngradedCom|ATB#value=true",
                MODE + "CompatibilityMode|ATB#value=DEVICE_INCONSISTENT", "logic.program=0102" });

            Assert.True((bool)drive.Run("", "UploadDevice")[0]);

            Assert.Contains("CompatConfirmationId", drive.Output);
            Assert.Equal("2C", drive.Ram("TCC"));
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x77 }, drive.Host.Parameters.GetModel("DeviceParameters").GetFileContent("0.0.10.0", "V1"));
            Assert.Null(drive.Host.Logic.Program);
        }

        [Fact]
        public void ANamedProfinetBoardHasItsMonitoringGroupRead()
        {
            // PNST is read only when the option board is named Profinet, by either upload service.
            // An unnamed board leaves it at 0.
            string[] profinet = { "MDL#Topology|CFG#System_Temp|CFG#Drive_Temp|CFG#ATV32OB_Temp|PRM#ATV32OB_Identification|ATB#ATV32OB_Name=Profinet" };
            foreach (string service in new[] { "UploadDevice", "UploadBasicDevice" })
            {
                Drive named = new Drive(new[] { "PNST=7" }, profinet);
                Assert.True((bool)named.Run("", service)[0]);
                Assert.Equal("7", named.Ram("PNST"));

                Drive unnamed = new Drive(new[] { "PNST=7" });
                unnamed.Run("", service);
                Assert.Equal("0", unnamed.Ram("PNST"));
            }

            Drive fileFails = new Drive(new[] { "PNST=7", "nofile 0.0.18.0" }, profinet);
            Assert.False((bool)fileFails.Run("", "UploadBasicDevice")[0]);
        }

        [Fact]
        public void TheSerialLinksOwnConnectionIsClosed()
        {
            // Over ModbusSL each upload closes its own connection, leaving zero. Empty link
            // information still lets the upload succeed.
            foreach (string service in new[] { "UploadDevice", "UploadBasicDevice" })
            {
                Drive serial = new Drive(new[] { "link=ModbusSL" });
                Assert.True((bool)serial.Run("", service)[0]);
                Assert.Equal(0, serial.Host.Protocols.Connections);

                Drive noLinkInformation = new Drive(new[] { "link=ModbusSL", "linkinfo=" });
                Assert.True((bool)noLinkInformation.Run("", service)[0]);
            }
        }
    }
}
