using Xunit;

namespace ATV32DriveV1DeviceServices.Tests
{
    public class PrintParametersTests
    {
        private static string Print(string path)
        {
            return (string)new Drive().Run("", "GetParameterTableToPrint", path)[0];
        }

        [Fact]
        public void PrintsTheParameterTable()
        {
            // Carriage returns are removed so the expected text holds with either line ending.
            Assert.Equal("Code | LongLabel | ActiveConfValue | MinValue | MaxValue | Modified\nACC | Acceleration | 3.0 s | 0.0 s | 999.9 s | No\n",
                Print("MDL#DeviceParameters|GRP#ParametersListDataSources").Replace("\r", ""));
        }

        [Fact]
        public void ThePathPrefixChoosesTheColumns()
        {
            // The group path decides the columns: fault sources print Value, and the board
            // sub-group prints Status.
            Assert.StartsWith("Code | LongLabel | Value\nOCF", Print("MDL#DeviceParameters|GRP#FaultDataSources").Replace("\r", ""));
            Assert.StartsWith("Code | LongLabel | Status\nSLOT1",
                Print("MDL#DeviceParameters|GRP#FaultDataSources|GRP#FaultDataSources.TVFault.Board").Replace("\r", ""));
            // The safety group prints nothing.
            Assert.Equal("", Print("MDL#DeviceParameters|GRP#SafetyParameterGroup").Trim());
        }
    }
}
