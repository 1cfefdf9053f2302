using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class AfterConnectedModeTests
    {
        [Fact]
        public void LeavingWhileTheMotorRunsForcesGatingOffAndClearsTheFlags()
        {
            Drive drive = new Drive(null, new[] { "MDL#Environment|CFG#DeviceStates|PRM#MotorRunning|ATB#value=true",
                "MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state=true" });
            // Connect opens one connection; the final assert shows the service closes it, bringing
            // Connections back to zero.
            drive.Host.Protocols.Connect();

            // The service returns an empty array and asks nothing, so no answers are fed.
            Assert.Empty(drive.Run("", "AfterConnectedMode"));

            Assert.Equal("STOP", drive.Ram("FBST"));
            Assert.Equal("True", drive.Model("MDL#DeviceParameters|CFG#DriveStatus|PRM#GattingOff|ATB#Value"));
            Assert.Equal("False", drive.Model("MDL#Environment|CFG#DeviceStates|PRM#MotorRunning|ATB#value"));
            Assert.Equal("False", drive.Model("MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state"));
            Assert.Equal("0", drive.Model("MDL#Environment|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value"));
            Assert.Equal("False", drive.Model("MDL#DeviceParameters|CFG#RAM|PRM#ACC|ATB#ReadOnly"));
            Assert.Equal("True", drive.Model("MDL#DeviceParameters|CFG#RAM|PRM#HMIS|ATB#ReadOnly"));
            Assert.Equal(0, drive.Host.Protocols.Connections);
        }

        [Fact]
        public void LeavingWhileStoppedKeepsFbst()
        {
            // A default drive is stopped with FBST IDLE, so leaving must neither overwrite FBST
            // nor set gating off.
            Drive drive = new Drive();

            drive.Run("", "AfterConnectedMode");

            Assert.Equal("IDLE", drive.Ram("FBST"));
            Assert.Equal("False", drive.Model("MDL#DeviceParameters|CFG#DriveStatus|PRM#GattingOff|ATB#Value"));
        }
    }
}
