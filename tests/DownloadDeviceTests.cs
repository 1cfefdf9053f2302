using System;
using System.IO;
using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class DownloadDeviceTests
    {
        /// <summary>
        /// Synchronized=NO makes the store check the configuration against the drive. Together with
        /// NCV=9 that check fails unless the drive asks the user.
        /// </summary>
        private const string SYNCHRONIZED = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value=NO";

        private static Drive Store(string[] driveLines, string[] configurationLines, string answers, out object[] result)
        {
            Drive drive = new Drive(driveLines, configurationLines);
            result = drive.Run(answers, "DownloadDevice");
            return drive;
        }

        [Fact]
        public void StoresFilesLogicProgramAndPreDownloadParameters()
        {
            object[] result;
            Drive drive = Store(new[] { "DLR=3", "file 0.0.25.0=00" },
                new[] { "logic.program=0102", "CHM=YES", "CNF1=LI1", "file V1 0.0.10.0=0A0009", "file V1 0.1.10.0=0A0109", "file V1 0.2.10.0=0A0209" },
                "yes", out result);

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(new byte[] { 0x01, 0x02 }, drive.Host.SimulatedDrive.Files["0.0.25.0"]);
            Assert.Equal(new byte[] { 0x0A, 0x02, 0x09 }, drive.Host.SimulatedDrive.Files["0.2.10.0"]);
            Assert.Equal(new byte[] { 0x0A, 0x01, 0x01 }, drive.Host.SimulatedDrive.Files["0.1.10.0"]);
            Assert.Equal(1, drive.Register("CHM"));
            // After a store the status bar is reset: the label is empty and progress is 0.
            Assert.Equal("", drive.Model("MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text"));
            Assert.Equal("0", drive.Model("MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value"));
        }

        [Fact]
        public void RefusalsWriteNothing()
        {
            object[] result;
            string[] changed = { "CHM=YES", "file V1 0.0.10.0=0A0009" };

            Drive unfit = Store(null, new[] { SYNCHRONIZED, "NCV=9", changed[0], changed[1] }, "yes", out result);
            Assert.Contains("ErrorMessageDisplayPanel: Error1006", unfit.Output);
            Assert.False((bool)result[0]);

            Drive safety = Store(new[] { "SFTY=1", "STOS=ACTIVE" }, changed, "yes", out result);
            Assert.Contains("cannot be stored into the drive", safety.Output);
            Assert.False((bool)result[0]);

            Drive safeMaximumSpeed = Store(new[] { "SFTY=1", "SMSS=ACTIVE" }, changed, "yes", out result);
            Assert.Contains("cannot be stored into the drive", safeMaximumSpeed.Output);
            Assert.False((bool)result[0]);

            Drive answeredNo = Store(null, changed, "no", out result);
            Assert.False((bool)result[0]);

            Drive dlr2 = Store(new[] { "DLR=2" }, changed, "yes", out result);
            Assert.Contains("transfer rights do not allow", dlr2.Output);
            Assert.False((bool)result[0]);

            Drive logicRefuses = Store(null, new[] { "logic.download=refuse", changed[0], changed[1] }, "yes", out result);
            Assert.Contains("ErrorMessageDisplayPanel: Error1009", logicRefuses.Output);
            // A refusal from the logic side shows Error1009 before any confirmation box is
            // printed.
            Assert.DoesNotContain("[message box]", logicRefuses.Output);

            foreach (Drive drive in new[] { unfit, safety, safeMaximumSpeed, answeredNo, dlr2, logicRefuses })
            {
                Assert.Equal(0, drive.Register("CHM"));
                Assert.Equal(new byte[] { 0x0A, 0x00, 0x01 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            }
        }

        [Fact]
        public void ADriveThatAsksLetsTheUserDecideTheStore()
        {
            object[] result;
            string[] unsynchronized = { SYNCHRONIZED, "NCV=9", "file V1 0.0.10.0=0A0009" };

            // The first answer goes to the drive's question and the second to the store
            // confirmation. "ok" stores; "cancel" refuses with CONF_ASKUSER.
            Drive accepted = Store(new[] { "mismatch=2" }, unsynchronized, "ok\nyes", out result);
            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, accepted.Host.SimulatedDrive.Files["0.0.10.0"]);

            Drive cancelled = Store(new[] { "mismatch=2" }, unsynchronized, "cancel\nyes", out result);
            Assert.False((bool)result[0]);
            Assert.Contains("ErrorMessageDisplayPanel: CONF_ASKUSER", cancelled.Output);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x01 }, cancelled.Host.SimulatedDrive.Files["0.0.10.0"]);
        }

        [Fact]
        public void SynchronizedConfigurationThatFitsTheDriveIsStored()
        {
            object[] result;
            Drive drive = Store(null, new[] { SYNCHRONIZED, "file V1 0.0.10.0=0A0009" }, "yes", out result);

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
        }

        /// <summary>
        /// In every row COD ends as the configuration's password, never the drive's 1234: 0 gives
        /// 0, 1 gives 1, and 4321 gives 4321.
        /// </summary>
        [Theory]
        [InlineData(1, 1234, 0, 0)]
        [InlineData(0, 1234, 1, 1)]
        [InlineData(1, 1234, 4321, 4321)]
        public void LowTransferRightsUnlockStoreAndRelockWithThePasswordComputed(int dlr, int drivePassword, int configurationPassword, int passwordAfter)
        {
            object[] result;
            Drive drive = Store(new[] { "DLR=" + dlr, "COD=" + drivePassword }, new[] { "COD=" + configurationPassword, "file V1 0.0.10.0=0A0009" }, "yes", out result);

            Assert.True((bool)result[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x09 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(passwordAfter, drive.Register("COD"));
        }

        [Fact]
        public void UnreadableTransferRightsAreShownAndNothingIsStored()
        {
            object[] result;
            // With DLR unreadable, Error1003 is shown, nothing is stored and no connection is left
            // open.
            Drive drive = Store(new[] { "noregister DLR" }, new[] { "file V1 0.0.10.0=0A0009" }, "yes", out result);

            Assert.False((bool)result[0]);
            Assert.Contains("ErrorMessageDisplayPanel: Error1003", drive.Output);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x01 }, drive.Host.SimulatedDrive.Files["0.0.10.0"]);
            Assert.Equal(0, drive.Host.Protocols.Connections);
        }

        [Fact]
        public void AnUnreadablePasswordFailsTheUnlockEvenWhenASubDeviceUnlocks()
        {
            object[] result;
            string[] unreadable = { "DLR=1", "noregister COD" };
            string[] changed = { "file V1 0.0.10.0=0A0009" };

            Drive alone = Store(unreadable, changed, "yes", out result);
            Assert.False((bool)result[0]);
            Assert.Contains("ErrorMessageDisplayPanel: Error1002", alone.Output);

            Drive withSubDevice = new Drive(unreadable, changed);
            // A sub-device that unlocks does not make up for the unreadable COD; the store still
            // fails.
            withSubDevice.Host.Drive.SubDevices["sub"] = new Drive().Host.Drive;
            Assert.False((bool)withSubDevice.Run("yes", "DownloadDevice")[0]);
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x01 }, withSubDevice.Host.SimulatedDrive.Files["0.0.10.0"]);
        }

        [Fact]
        public void CompatibilityReadsGiveTheConfigurationsAndTheDrivesValues()
        {
            // The configuration's NCV 9 and the drive's NCV 7 land at index 0 of their arrays, and
            // index 5 matches between the two.
            Drive drive = new Drive(new[] { "NCV=7" }, new[] { "NCV=9" });
            var check = new Common.CheckForTransfertCompability(drive.Host.Drive, 1, "DownloadDevice");

            ushort[] configuration = check.GetDeviceCompatibilityDatas();
            ushort[] device = check.GetDriveCompatibilityDatas();

            Assert.Equal(9, configuration[0]);
            Assert.Equal(7, device[0]);
            Assert.Equal(configuration[5], device[5]);
        }

        [Fact]
        public void TheSafetyQuestionShowsTheModelsTextAndGivesTheUsersAnswer()
        {
            var check = new Common.CheckForTransfertCompability(new Drive().Host.Drive, 1, "DownloadDevice");
            // Console output is restored in finally so that later runs print to the real console
            // again.
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            // Two answers are queued: "ok" makes the first call true, "cancel" makes the second
            // false.
            Console.SetIn(new StringReader("ok\ncancel\n"));
            try
            {
                Assert.True(check.ShowQuestionBox("DownloadDevice"));
                Assert.False(check.ShowQuestionBox("DownloadDevice"));
            }
            finally
            {
                Console.SetOut(output);
            }
            Assert.Contains("[safety popup] The drive only partly fits this configuration.", printed.ToString());
        }
    }
}
