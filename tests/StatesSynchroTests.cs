using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class StatesSynchroTests
    {
        private const string STATES = "MDL#Environment|CFG#DeviceStates|PRM#";
        private const string COMMANDS = "MDL#Environment|CFG#ATVCommandState|PRM#";

        private static Drive Cycle(params string[] driveLines)
        {
            Drive drive = new Drive(driveLines);
            // Each cycle must return exactly { true }; the timeout case below returns { false }.
            Assert.Equal(new object[] { true }, drive.Run("", "StatesSynchro"));
            return drive;
        }

        [Fact]
        public void OneCycleBringsTheDriveStateIntoTheModel()
        {
            // Status 0x0004 with velocity 1500 reads as running forward, and a running motor
            // disables Factory Settings.
            Drive drive = Cycle("status=0x0004", "velocity=1500", "HMIS=RUN", "ETA=4", "CNFS=CNF2", "IL1R=5");

            Assert.Equal("True", drive.Model(STATES + "MotorRunning|ATB#value"));
            Assert.Equal("True", drive.Model(STATES + "RunningForward|ATB#value"));
            Assert.Equal("1500", drive.Model(STATES + "Velocity|ATB#value"));
            Assert.Equal("True", drive.Model(COMMANDS + "State_RunCommandEnabled|ATB#command.state"));
            Assert.Equal("True", drive.Model("MDL#Environment|CFG#AdditionnalStates|PRM#SynchroServiceStarted|ATB#value"));
            Assert.Equal("RUN", drive.Ram("HMIS"));
            Assert.Equal("CNF2", drive.Ram("CNFS"));
            Assert.Equal("5", drive.Ram("IL1R"));
            Assert.Contains("Factory Settings", drive.Host.Functions.DisabledFunctions);
        }

        [Fact]
        public void StatusWordDecoding()
        {
            // With status 0 the motor is stopped, CurrentFault reads NOF and Factory Settings
            // stays enabled.
            Drive stopped = Cycle("status=0");
            Assert.Equal("False", stopped.Model(STATES + "MotorRunning|ATB#value"));
            Assert.Equal("NOF", stopped.Model("MDL#Environment|CFG#FaultDetection|PRM#CurrentFault|ATB#value"));
            Assert.DoesNotContain("Factory Settings", stopped.Host.Functions.DisabledFunctions);

            // Adding 0x0010 to 0x0004 turns RunningForward false.
            Drive reverse = Cycle("status=0x0014");
            Assert.Equal("False", reverse.Model(STATES + "RunningForward|ATB#value"));

            // 0x0020 marks a fault, and DP0 supplies its code, OCF.
            Drive fault = Cycle("status=0x0020", "DP0=OCF");
            Assert.Equal("True", fault.Model(STATES + "InFault|ATB#value"));
            Assert.Equal("1", fault.Model(STATES + "FaultDetails|ATB#value"));
            Assert.Equal("OCF", fault.Model("MDL#Environment|CFG#FaultDetection|PRM#CurrentFault|ATB#value"));

            Drive forcedLocal = Cycle("status=0x0200");
            Assert.Equal("True", forcedLocal.Model(STATES + "LocalModeForced|ATB#value"));
            Assert.Equal("True", forcedLocal.Model(COMMANDS + "State_LocalForcingActive|ATB#command.state"));

            // 0x0008 with TUN=YES counts as neither running forward nor current injection.
            Drive autotuning = Cycle("status=0x0008", "TUN=YES");
            Assert.Equal("False", autotuning.Model(STATES + "RunningForward|ATB#value"));
            Assert.Equal("False", autotuning.Model(STATES + "CurrentInjection|ATB#value"));
        }

        [Fact]
        public void SafeTorqueOffForbidsRunningAndDisablesAutotune()
        {
            // HMIS=STO forbids running and disables autotune.
            Drive drive = Cycle("HMIS=STO");

            Assert.Equal("False", drive.Model(COMMANDS + "State_RunAllowed|ATB#command.state"));
            Assert.Contains("ATV32Autotune", drive.Host.Functions.DisabledFunctions);
        }

        [Fact]
        public void AConfigurationThatNoLongerFitsIsShownOnce_ATimedOutDriveIsNotRead()
        {
            Drive unfit = new Drive(new[] { "status=0x0004" }, new[] { "NCV=9" });
            unfit.Run("", "StatesSynchro");
            // Error1006 must appear exactly once in the cycle's output.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(unfit.Output, "Error1006"));

            Drive timeout = new Drive(new[] { "status=0x0004", "timeout=yes" });
            // A timed-out drive gives { false } and leaves MotorRunning False in the model.
            Assert.Equal(new object[] { false }, timeout.Run("", "StatesSynchro"));
            Assert.Equal("False", timeout.Model(STATES + "MotorRunning|ATB#value"));
        }
    }
}
