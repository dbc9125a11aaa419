/*
 * Checks the bridge's frame reader against hand-built byte streams, and checks the discovery log's
 * reset and its limit on timer-driven detailed scans. Frames are built in memory with
 * BinaryWriter, so no pipe or router is involved.
 */
#region Using declarations
using System.IO;
using System.Linq;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;
#endregion

namespace NTDepthMapBridge.Tests
{
    public class ProtocolAndLogTests
    {
        [Fact]
        public void ReadHeaderRejectsWrongMagicOrVersion()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Two headers back to back: the first has a wrong magic, the second has the right
            // magic with version 2. ReadHeader must return false for each.
            WriteHeader(writer, 0x12345678, Nt8BridgeProtocol.Version, Nt8BridgeProtocol.MessageRawEvent, Nt8BridgeProtocol.RawEventPayloadBytes);
            WriteHeader(writer, Nt8BridgeProtocol.Magic, 2, Nt8BridgeProtocol.MessageRawEvent, Nt8BridgeProtocol.RawEventPayloadBytes);
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            ushort type;
            int bytes;
            Assert.False(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
            Assert.False(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
        }

        private static void WriteHeader(BinaryWriter writer, int magic, ushort version, ushort type, int payloadBytes)
        {
            // Header layout as these tests write it: int magic, ushort version, ushort type, int
            // payload length. That is 12 little-endian bytes, with the length starting at byte 8.
            writer.Write(magic);
            writer.Write(version);
            writer.Write(type);
            writer.Write(payloadBytes);
        }

        [Fact]
        public void ReaderSkipsALongerPayloadsTailAndUnknownTypes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            Nt8BridgeProtocol.WriteRawEvent(writer, new RawEventRecord { Sequence = 7, PriceTicks = 401, TradeSide = 2 });
            // Five extra bytes follow the record, and the length at byte 8 is then rewritten to
            // cover them, giving a payload longer than a raw event needs.
            writer.Write(new byte[5]);
            stream.Position = 8;
            writer.Write(Nt8BridgeProtocol.RawEventPayloadBytes + 5);
            stream.Position = stream.Length;
            // An unknown type 99 with a three-byte payload, then an instrument frame. That last
            // frame reads correctly only if both earlier frames were consumed to their exact
            // stated length.
            WriteHeader(writer, Nt8BridgeProtocol.Magic, Nt8BridgeProtocol.Version, 99, 3);
            writer.Write(new byte[3]);
            Nt8BridgeProtocol.WriteInstrument(writer, "MNQ 12-25", 0.5);
            stream.Position = 0;

            BinaryReader reader = new BinaryReader(stream);
            ushort type;
            int bytes;
            Assert.True(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
            // ReadRawEvent gets the longer length and must read the known fields and pass over the
            // five-byte tail.
            RawEventRecord record = Nt8BridgeProtocol.ReadRawEvent(reader, bytes);
            Assert.Equal(new long[] { 7, 401, 2 }, new long[] { record.Sequence, record.PriceTicks, record.TradeSide });
            Assert.True(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
            Assert.Equal(99, type);
            Nt8BridgeProtocol.Skip(reader, bytes);
            Assert.True(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
            string name;
            double tick;
            Assert.True(Nt8BridgeProtocol.ReadInstrument(reader, bytes, out name, out tick));
            Assert.Equal("MNQ 12-25", name);
            Assert.Equal(0.5, tick);
        }

        [Fact]
        public void DiscoveryLogStartsFreshAndLimitsDetailedTimerScans()
        {
            // Uses the real log path, so the directory is created first, and the file may hold
            // lines from earlier runs.
            string path = Nt8BridgeDiscoveryLog.PathName;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "stale line");
            Nt8BridgeDiscoveryLog.Reset();
            Nt8BridgeDiscoveryLog.WriteLine("after reset");
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("stale line", text);
            Assert.Contains("chart-feed discovery debug session", text);
            Assert.Contains("after reset", text);

            // Four Timer scans in a row: the first three are allowed and the fourth is not.
            // Another reason is still allowed after that, and Reset allows Timer scans again.
            bool[] timer = Enumerable.Range(0, 4).Select(i => Nt8BridgeDiscoveryLog.ShouldWriteDetailedScan("Timer")).ToArray();
            Assert.Equal(new[] { true, true, true, false }, timer);
            Assert.True(Nt8BridgeDiscoveryLog.ShouldWriteDetailedScan("DropDownOpened"));
            Nt8BridgeDiscoveryLog.Reset();
            Assert.True(Nt8BridgeDiscoveryLog.ShouldWriteDetailedScan("Timer"));
        }
    }
}
