using System;
using System.IO;
using HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATV32DriveV1DeviceServices.Tests
{
    /// <summary>
    /// The host stand-in with the plug-in's services, a drive state and the tool's configuration, the
    /// way the start builds it; Run feeds the user's answers and keeps what the dialogs printed.
    /// </summary>
    public class Drive
    {
        public readonly Host Host;
        public string Output = "";

        public Drive(string[] driveLines = null, string[] configurationLines = null)
        {
            Host = Host.Start(typeof(Common.IOCConnection).Assembly, null, null);
            Host.ApplyDriveFile(driveLines ?? new string[0]);
            Host.ApplyConfigurationFile(configurationLines ?? new string[0]);
        }

        public object[] Run(string answers, string serviceId, params object[] arguments)
        {
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            Console.SetIn(new StringReader(answers));
            try
            {
                return Host.Run(serviceId, arguments);
            }
            finally
            {
                Console.SetOut(output);
                Output += printed.ToString();
            }
        }

        public string Model(string path)
        {
            return Host.Attribute(path).AsString();
        }

        public string Ram(string parameterId)
        {
            return Model("MDL#DeviceParameters|CFG#RAM|PRM#" + parameterId + "|ATB#Value");
        }

        public ushort Register(string parameterId)
        {
            return Host.SimulatedDrive.Registers[Host.AddressOf(parameterId)];
        }
    }
}
