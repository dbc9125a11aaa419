/*
 * Test helper that starts an InstrumentEventRouter, opens the bridge's named pipe as a reading
 * client and decodes frames with Nt8BridgeProtocol. Tests raise depth and quote events on a stub
 * instrument and read back the records the router published. The constructor starts the router and
 * connects. Connect may be called again after the router is restarted. Next then returns one
 * raw-event record per call, in the order they were written. Every read runs under a five-second
 * limit, so a missing frame fails the test instead of hanging it.
 */
#region Using declarations
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;
#endregion

// Every router publishes on the same pipe name, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NTDepthMapBridge.Tests
{
    /// <summary>
    /// A router started on a name, with a pipe client that has read its instrument frame. The
    /// client stays connected until the router is disposed, so the publisher's worker never waits
    /// on a pipe that nobody will open.
    /// </summary>
    internal sealed class BridgeSession : IDisposable
    {
        internal readonly InstrumentEventRouter Router = new InstrumentEventRouter();
        /// <summary>
        /// Filled from the instrument frame that opens each connection, so a test can check how the
        /// requested name resolved.
        /// </summary>
        internal string InstrumentName;
        internal double TickSize;
        private NamedPipeClientStream client;
        private BinaryReader reader;

        internal BridgeSession(string requested)
        {
            Assert.True(Router.Start(requested));
            Connect();
        }

        internal void Connect()
        {
            // A reconnect drops the old client first, and the reader is replaced with it, so no
            // bytes from the old pipe are read afterwards.
            if (client != null)
                client.Dispose();
            client = new NamedPipeClientStream(".", Nt8BridgeProtocol.PipeName, PipeDirection.In);
            client.Connect(5000);
            reader = new BinaryReader(client);
            Tuple<string, double> frame = InstrumentFrame(reader);
            InstrumentName = frame.Item1;
            TickSize = frame.Item2;
        }

        internal static Tuple<string, double> InstrumentFrame(BinaryReader reader)
        {
            return Timed(() =>
            {
                ushort type;
                int bytes;
                string name;
                double tick;
                // Fails unless the first frame is an instrument frame, which every new connection
                // is expected to receive before any record.
                Assert.True(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
                Assert.Equal(Nt8BridgeProtocol.MessageInstrument, type);
                Assert.True(Nt8BridgeProtocol.ReadInstrument(reader, bytes, out name, out tick));
                return Tuple.Create(name, tick);
            });
        }

        internal RawEventRecord Next()
        {
            return Timed(() =>
            {
                ushort type;
                int bytes;
                Assert.True(Nt8BridgeProtocol.ReadHeader(reader, out type, out bytes));
                // Any frame other than a raw event fails the test, so an instrument frame sent
                // mid-stream must be read with InstrumentFrame instead.
                Assert.Equal(Nt8BridgeProtocol.MessageRawEvent, type);
                return Nt8BridgeProtocol.ReadRawEvent(reader, bytes);
            });
        }

        private static T Timed<T>(Func<T> read)
        {
            // The read runs on a pool thread so the wait can give up after five seconds. After a
            // successful Wait, Result returns the value, or rethrows an assertion that failed
            // inside the read, wrapped in an AggregateException.
            Task<T> task = Task.Run(read);
            Assert.True(task.Wait(5000), "no frame within 5 s");
            return task.Result;
        }

        internal static void Depth(Instrument instrument, MarketDataType side, Operation operation,
            double price, long volume, int position, bool reset = false)
        {
            // Raises one depth update as the platform would, leaving Time at its default. reset
            // sets IsReset.
            instrument.MarketDepth.Raise(new MarketDepthEventArgs
            {
                MarketDataType = side,
                Operation = operation,
                Price = price,
                Volume = volume,
                Position = position,
                IsReset = reset
            });
        }

        internal static void Data(Instrument instrument, MarketDataType type, double price,
            long volume, DateTime time = default(DateTime))
        {
            // Raises a quote or trade. Time stays at DateTime's default value unless a test passes
            // one.
            instrument.MarketData.Raise(new MarketDataEventArgs
            {
                MarketDataType = type,
                Price = price,
                Volume = volume,
                Time = time
            });
        }

        public void Dispose()
        {
            // The router goes first, while the client is still connected, as the class summary
            // requires.
            Router.Dispose();
            client.Dispose();
        }
    }
}
