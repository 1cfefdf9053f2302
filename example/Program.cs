// The start: does the host's part and no more. It builds the host stand-in with the drive state and
// the tool's configuration given, runs one service of the plug-in by id, and prints its result and
// what changed on the drive and in the model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DD.FM.Architecture;
using HostStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: Start.exe SERVICE_ID [ARGUMENT...] [--drive FILE] [--config FILE]");
            Console.WriteLine("  an argument is phase:NAME, bytes:HEX, int:N or a text");
            return 2;
        }
        string driveFile = null, configurationFile = null;
        List<object> arguments = new List<object>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--drive") driveFile = args[++i];
            else if (args[i] == "--config") configurationFile = args[++i];
            else arguments.Add(Argument(args[i]));
        }
        Host host = Host.Start(typeof(ATV32DriveV1DeviceServices.Common.IOCConnection).Assembly, driveFile, configurationFile);
        List<string> before = host.Snapshot();
        try
        {
            Console.WriteLine("Result: " + Format(host.Run(args[0], arguments.ToArray())));
        }
        catch (Exception failure)
        {
            Console.WriteLine("Failed: " + failure.GetType().Name + ": " + failure.Message);
        }
        Console.WriteLine("Changes:");
        foreach (string change in Host.Changes(before, host.Snapshot()))
        {
            Console.WriteLine("  " + change);
        }
        return 0;
    }

    private static object Argument(string text)
    {
        if (text.StartsWith("phase:")) return Enum.Parse(typeof(FdtDtmContextPhase), text.Substring(6));
        if (text.StartsWith("int:")) return int.Parse(text.Substring(4));
        if (text.StartsWith("bytes:"))
        {
            string hex = text.Substring(6);
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
        return text;
    }

    private static string Format(object value)
    {
        if (value == null) return "null";
        if (value is string) return (string)value;
        if (value is IEnumerable) return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Format)) + "]";
        return value.ToString();
    }
}
