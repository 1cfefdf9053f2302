// Stand-in for the drive (a device): registers by Modbus address, files by FileId text, a status word,
// a velocity and an identification object. It answers each communication service from that state and
// changes the state on writes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostStandIn
{
    public class SimulatedDrive
    {
        /// <summary>Slots 5 to 7 of the compatibility block (bytes 10 to 15) are the product name, not registers.</summary>
        private static readonly byte[] ProductName = { (byte)'A', (byte)'T', (byte)'V', (byte)'3', (byte)'2', 0x00 };

        public readonly SortedDictionary<ushort, ushort> Registers = new SortedDictionary<ushort, ushort>();
        public readonly SortedDictionary<string, byte[]> Files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        public uint Status;
        public ushort Velocity;
        public ushort[] Identification = { 0x0000, 0x0000, 0x1804 };
        /// <summary>Registers of the 19 compatibility slots in block order; 0 marks a product-name slot.</summary>
        public ushort[] CompatibilityAddresses = new ushort[19];
        public string OpenFor;
        /// <summary>The status the drive answers to a compatibility block that differs from its own
        /// (1 error, 2 ask the user, 4 not compatible).</summary>
        public byte MismatchAnswer = 1;
        /// <summary>How many more opens of its system the drive accepts before it answers busy; -1 for any.</summary>
        public int OpensLeft = -1;

        public object[] Execute(string serviceId, object[] args)
        {
            switch (serviceId)
            {
                case "UpdateStatusAndVelocity":
                    return Ok(new object[] { Status, Velocity });
                case "IocReadObject":
                    ushort address = (ushort)(uint)args[0];
                    if (!Registers.ContainsKey(address))
                    {
                        return Fail("no object at " + address);
                    }
                    return Ok(new[] { (byte)(Registers[address] >> 8), (byte)Registers[address] });
                case "IocWriteObject":
                    byte[] data = (byte[])args[2];
                    Registers[(ushort)(uint)args[0]] = (ushort)((data[0] << 8) | data[1]);
                    return Ok(null);
                case "ReadNonConsecutiveObjects":
                    ushort[] addresses = (ushort[])args[2];
                    ushort[] missing = addresses.Where(a => !Registers.ContainsKey(a)).ToArray();
                    if (missing.Length > 0)
                    {
                        return Fail("no object at " + missing[0]);
                    }
                    return Ok(addresses.Select(a => Registers[a]).ToArray());
                case "CheckDeviceCompatibility":
                    byte[] own = CompatibilityBlock();
                    byte[] asked = (byte[])args[3];
                    return Ok(asked.SequenceEqual(own) ? new object[] { (byte)0, asked } : new object[] { MismatchAnswer, own });
                case "GetDeviceCompatibility":
                    return Ok(new object[] { (byte)0, CompatibilityBlock() });
                case "ReadIdentificationObject":
                    return Ok(new object[] { (byte)0, IdentificationBytes() });
                case "OpenSystem":
                    if ((bool)args[2] && !((byte[])args[3]).SequenceEqual(IdentificationBytes()))
                    {
                        return Fail("not this device");
                    }
                    if (OpensLeft == 0)
                    {
                        return Fail("busy");
                    }
                    OpensLeft = OpensLeft > 0 ? OpensLeft - 1 : OpensLeft;
                    OpenFor = (bool)args[2] ? "download" : "upload";
                    return Ok(null);
                case "CloseSystem":
                    OpenFor = null;
                    return Ok(null);
                case "ReadFileList":
                    return Ok(Files.Keys.SelectMany(FileBytes).ToArray());
                case "ReadFile":
                    string name = FileName((byte[])args[2]);
                    return Files.ContainsKey(name) ? Ok(Files[name]) : Fail("no file " + name);
                case "WriteFile":
                    if (OpenFor != "download")
                    {
                        return Fail("system not open for download");
                    }
                    Files[FileName((byte[])args[2])] = (byte[])args[3];
                    return Ok(null);
                default:
                    return Fail("unknown service " + serviceId);
            }
        }

        public byte[] CompatibilityBlock()
        {
            List<byte> block = new List<byte>();
            for (int slot = 0; slot < CompatibilityAddresses.Length; slot++)
            {
                if (slot >= 5 && slot <= 7)
                {
                    block.AddRange(ProductName.Skip((slot - 5) * 2).Take(2));
                }
                else
                {
                    ushort value;
                    Registers.TryGetValue(CompatibilityAddresses[slot], out value);
                    block.Add((byte)(value >> 8));
                    block.Add((byte)value);
                }
            }
            return block.ToArray();
        }

        public byte[] IdentificationBytes()
        {
            return Identification.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
        }

        public static string FileName(byte[] id)
        {
            return string.Join(".", id.Take(4));
        }

        public static byte[] FileBytes(string name)
        {
            return name.Split('.').Select(byte.Parse).ToArray();
        }

        private static object[] Ok(object data) { return new[] { (object)true, data }; }
        private static object[] Fail(string why) { return new object[] { false, why }; }
    }
}
