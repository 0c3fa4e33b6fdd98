/*
 * Static helpers shared by every test: starting a host, sending packets as hex host commands,
 * taking snapshots of alarms and database records, polling for asynchronous conditions, and
 * building packets. Packets are built in layers. Full and Change encode a cycle header and
 * variable data in the order of Vars, and Packet wraps that payload with type, size and CRC32.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CbiHost;
using United.DM.Contract;
using United.DM.Framework;
using United.DM.Services;
using United.DM.Model;
using United.DM.SDM.CbiPlatform.Util;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace United.DM.SDM.CbiPlatform.Tests
{
    /// <summary>
    /// Composes the plug-in as the example host does, and builds packets in the interlocking's format.
    /// </summary>
    public static class Fixture
    {
        /// <summary>
        /// V1 and V1Computed are at or below 0x23020604, so Packet gives them a two-byte size
        /// field; V2 is above it and gets four bytes.
        /// </summary>
        public const uint V1 = 0x23020600, V1Computed = 0x23020603, V2 = 0x23030100;
        /// <summary>
        /// This order fixes each variable's index in packets, for example SRA 0, HMIA 5, L1 14, L2
        /// 15.
        /// </summary>
        public static readonly string[] Vars = "SRA SRB SRA_VOI DISAGREE AGREE_UB HMIA HMIB X1_SIG_VI X2_SW_VI X3_TRK_VI Y1_SIG_DO Y2_SW_DO COM1_IN COM1_OUT L1 L2".Split(' ');

        public static Host Start()
        {
            return new Host();
        }

        public static void Send(this Host host, string command, byte[] packet, string text = "")
        {
            // Hex pairs are joined with no separator, so bytes 0x51 0x0A become "510A"; with no
            // text the command ends in a space.
            host.Run(new[] { string.Format("{0} {1} {2}", command, string.Concat(packet.Select(b => b.ToString("X2"))), text) });
        }

        public static List<Alarm> Alarms(this Host host)
        {
            var platform = (AlarmPlatform)host.Get<IAlarmPlatform>();
            // Copies the list while holding its lock, so that assertions work on a snapshot.
            lock (platform.Alarms)
            {
                return platform.Alarms.ToList();
            }
        }

        public static IList<object> Records(this Host host, TableName table)
        {
            return host.Get<IDataAccessManager>().GetDataAccess().ReadRecordsFromDatabase("sdm", table, null, OperationType.Primary);
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 3000)
        {
            // Checks every 20 ms until the condition holds or the limit has passed, which is at
            // most 150 sleeps at the default of 3000 ms. The final call reports the latest state,
            // so a condition that becomes true at the end still passes.
            for (var waited = 0; !condition() && waited < milliseconds; waited += 20)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>Full data (0x51) of all variables, the named ones 1.</summary>
        public static byte[] Full(uint cycle, string[] on, bool end = true, uint swVersion = V2)
        {
            // One bit per variable: 16 variables need 2 bytes. L1 at index 14 sets bit 6 of
            // bits[1], which is 0x40.
            var bits = new byte[(Vars.Length + 7) / 8];
            foreach (var name in on)
            {
                var index = Array.IndexOf(Vars, name);
                bits[index / 8] |= (byte)(1 << (index % 8));
            }
            // Payload is a four-byte cycle, then the end marker 0x55 (or 0 for a frame that is not
            // the last), then the first index 0 and the last index 15 in two bytes each, then the
            // bitmap.
            return Packet(0x51, BigEndian(cycle, 4).Concat(new byte[] { (byte)(end ? 0x55 : 0) }).Concat(BigEndian(0, 2))
                .Concat(BigEndian((uint)Vars.Length - 1, 2)).Concat(bits), swVersion);
        }

        /// <summary>Change data (0x52) setting each named variable to its value.</summary>
        public static byte[] Change(uint cycle, params (string name, int value)[] entries)
        {
            return ChangeOf(V2, cycle, entries);
        }

        public static byte[] ChangeOf(uint swVersion, uint cycle, params (string name, int value)[] entries)
        {
            // Each entry takes two bytes holding index << 1 | value. For example, ("L1", 1) gives
            // 14 << 1 | 1 = 29, written as 00 1D. The marker is always 0x55.
            return Packet(0x52, BigEndian(cycle, 4).Concat(new byte[] { 0x55 }).Concat(BigEndian((uint)entries.Length, 2))
                .Concat(entries.SelectMany(e => BigEndian((uint)(Array.IndexOf(Vars, e.name) << 1 | e.value), 2))), swVersion);
        }

        /// <summary>A message: type, size (payload and CRC), payload, and the CRC32 of all that, little-endian.</summary>
        public static byte[] Packet(byte type, IEnumerable<byte> payload, uint swVersion = V2)
        {
            var body = payload.ToList();
            var bytes = new List<byte> { type };
            // The size covers the payload plus the four CRC bytes.
            bytes.AddRange(BigEndian((uint)body.Count + 4, swVersion > 0x23020604 ? 4 : 2));
            bytes.AddRange(body);
            // The CRC covers type, size and payload. BitConverter writes it in host byte order.
            bytes.AddRange(BitConverter.GetBytes(new Crc32Calculator().GenCrc32(0, bytes.ToArray(), 0, (uint)bytes.Count)));
            return bytes.ToArray();
        }

        public static IEnumerable<byte> BigEndian(uint value, int size)
        {
            // Writes the most significant byte first and keeps only the low size bytes, so
            // BigEndian(2, 2) gives 00 02.
            return Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i))));
        }
    }
}
