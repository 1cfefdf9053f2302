using DD.FM.Architecture;
using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class GetFunctionsIdToHideOrShowTests
    {
        [Fact]
        public void SelfConnectHidesSixFunctionsAndShowsTwo_OtherPhasesNone()
        {
            Drive drive = new Drive();

            // For SelfConnect the first element lists the functions to hide and the second those
            // to show. For Connect both are empty.
            object[] selfConnect = drive.Run("", "GetFunctionsIdToHideOrShow", FdtDtmContextPhase.SelfConnect);
            object[] connect = drive.Run("", "GetFunctionsIdToHideOrShow", FdtDtmContextPhase.Connect);

            Assert.Equal(new[] { "Factory Settings", "Configuration", "ExecuteATV32FactorySettingsService", "CustomizeATV32FactorySettingsService",
                "RestoreATV32ConfigurationService", "SaveATV32ConfigurationService" }, (string[])selfConnect[0]);
            Assert.Equal(new[] { "SetFactorySettings", "SetMacroConfigurations" }, (string[])selfConnect[1]);
            Assert.Empty((string[])connect[0]);
            Assert.Empty((string[])connect[1]);
        }
    }
}
