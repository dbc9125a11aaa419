/*
 * End-to-end tests of InstrumentEventRouter and Nt8BridgePublisher. Each test defines stub
 * instruments, starts a BridgeSession on a requested name, raises depth and market-data events as
 * a data connection would, and reads the published records from the pipe. They pin down name
 * resolution, conversion of prices to ticks, per-start sequence numbers, timestamp rules,
 * trade-side and removal classification, unsubscribing on Stop, dropping events while no client is
 * connected, and resending the instrument frame on restart. Instruments live in a static table, so
 * defining one again replaces it for later tests.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;
using static NTDepthMapBridge.Tests.BridgeSession;
#endregion

namespace NTDepthMapBridge.Tests
{
    public class RouterTests
    {
        [Fact]
        public void StartStreamsDepthQuotesAndTradesInTicks()
        {
            Instrument mnq = Instrument.Define("MNQ 12-25", 0.25);
            // The compact name MNQZ25 is expected to resolve to the defined instrument MNQ 12-25.
            using (BridgeSession session = new BridgeSession("MNQZ25"))
            {
                Assert.Equal("MNQ 12-25", session.InstrumentName);
                Assert.Equal(0.25, session.TickSize);
                // Prices become ticks by dividing by the 0.25 tick size: 100.25 gives 401 and
                // 100.5 gives 402.
                Depth(mnq, MarketDataType.Bid, Operation.Add, 100.25, 5, 0);
                Data(mnq, MarketDataType.Bid, 100.25, 3);
                Data(mnq, MarketDataType.Ask, 100.5, 4);
                Data(mnq, MarketDataType.Last, 100.5, 2);

                // A Last event yields two records, a quote record carrying LastTicks and then a
                // Trade record, so four raises produce five records.
                RawEventRecord depth = session.Next(), bid = session.Next(), ask = session.Next(),
                    last = session.Next(), trade = session.Next();
                Assert.Equal(new object[] { RawEventKind.Depth, (byte)0, (byte)NtDepthOperation.Insert, 401, 5 },
                    new object[] { depth.Kind, depth.Side, depth.Operation, depth.PriceTicks, depth.Size });
                Assert.Equal(new object[] { RawEventKind.Bbo, 401, 3 }, new object[] { bid.Kind, bid.BidTicks, bid.BidSize });
                Assert.Equal(new object[] { RawEventKind.Bbo, 402, 4 }, new object[] { ask.Kind, ask.AskTicks, ask.AskSize });
                Assert.Equal(402, last.LastTicks);
                // The trade at 100.5 equals the ask, and the expected side is 1.
                Assert.Equal(new object[] { RawEventKind.Trade, 402, 2, (byte)1 },
                    new object[] { trade.Kind, trade.PriceTicks, trade.TradeVolume, trade.TradeSide });
                RawEventRecord[] all = { depth, bid, ask, last, trade };
                for (int i = 0; i < all.Length; i++)
                {
                    // Sequence numbers start at 1 and rise by one per record, and UnixMs never
                    // decreases.
                    Assert.Equal(i + 1, all[i].Sequence);
                    Assert.True(i == 0 || all[i].UnixMs >= all[i - 1].UnixMs);
                }
            }
        }

        [Fact]
        public void StartOnUnknownNameLeavesRouterDetached()
        {
            // No BridgeSession here, because Start is expected to fail and the session's
            // constructor asserts success.
            using (InstrumentEventRouter router = new InstrumentEventRouter())
            {
                Assert.False(router.Start("NOPE 01-30"));
                Assert.False(router.IsAttached);
            }
        }

        [Fact]
        public void StopUnsubscribesFromTheOldInstrument()
        {
            Instrument mnq = Instrument.Define("MNQ 12-25", 0.25);
            Instrument mes = Instrument.Define("MES 12-25", 0.25);
            using (BridgeSession session = new BridgeSession("MNQ 12-25"))
            {
                session.Router.Stop();
                Assert.False(session.Router.IsAttached);
                Assert.True(session.Router.Start("MES 12-25"));
                // After the restart, the client connects again and reads the MES instrument frame.
                session.Connect();
                // The MNQ quote must not appear. The first record is the MES bid, 50 / 0.25 = 200
                // ticks, numbered 1 because the sequence starts over with the new start.
                Data(mnq, MarketDataType.Bid, 100, 1);
                Data(mes, MarketDataType.Bid, 50, 1);
                RawEventRecord next = session.Next();
                Assert.Equal(200, next.BidTicks);
                Assert.Equal(1, next.Sequence);
            }
        }

        [Theory]
        [InlineData("MNQ 3/25", "MNQ 03-25")]
        [InlineData("MNQDEC2025", "MNQ 12-25")]
        [InlineData("MNQ Z 2025", "MNQ 12-25")]
        [InlineData("  ", "MNQ")]
        public void StartNormalizesTheRequestedName(string requested, string resolved)
        {
            // Slash dates, a spelled month with a full year, and a month letter with a spaced year
            // are all expected to resolve to these defined names. A blank request is expected to
            // resolve to plain MNQ.
            Instrument.Define("MNQ 03-25", 0.25);
            Instrument.Define("MNQ 12-25", 0.25);
            Instrument.Define("MNQ", 0.25);
            using (BridgeSession session = new BridgeSession(requested))
                Assert.Equal(resolved, session.InstrumentName);
        }

        [Fact]
        public void RemovalsAreClassifiedAgainstTheObservedBook()
        {
            Instrument es = Instrument.Define("ES 03-26", 0.25);
            using (BridgeSession session = new BridgeSession("ES 03-26"))
            {
                // Five bid levels and three ask levels give eight records, each classified None.
                for (int position = 0; position < 5; position++)
                    Depth(es, MarketDataType.Bid, Operation.Add, 100 - position * 0.25, 10, position);
                for (int position = 0; position < 3; position++)
                    Depth(es, MarketDataType.Ask, Operation.Add, 100.25 + position * 0.25, 10, position);
                // A Remove and then a zero-volume Update on levels the book showed give
                // ExplicitZero. The three removals that follow are expected to give
                // UnknownOutOfRange.
                Depth(es, MarketDataType.Bid, Operation.Remove, 99.75, 0, 1);
                Depth(es, MarketDataType.Bid, Operation.Update, 99.5, 0, 2);
                Depth(es, MarketDataType.Bid, Operation.Remove, 99.25, 0, 3);
                Depth(es, MarketDataType.Bid, Operation.Remove, 100.25, 0, 0);
                Depth(es, MarketDataType.Ask, Operation.Remove, 100.25, 0, 0);
                // The reset record gives None. After it, the same removal that first gave
                // ExplicitZero gives UnknownOutOfRange, so the reset changes what removals are
                // judged against.
                Depth(es, MarketDataType.Bid, Operation.Update, 0, 0, 0, true);
                Depth(es, MarketDataType.Bid, Operation.Remove, 99.75, 0, 1);

                List<DepthRemovalSemantics> seen = new List<DepthRemovalSemantics>();
                for (int i = 0; i < 15; i++)
                    seen.Add((DepthRemovalSemantics)session.Next().RemovalSemantics);
                DepthRemovalSemantics none = DepthRemovalSemantics.None,
                    zero = DepthRemovalSemantics.ExplicitZero, unknown = DepthRemovalSemantics.UnknownOutOfRange;
                Assert.Equal(new[]
                {
                    none, none, none, none, none, none, none, none,
                    zero, zero, unknown, unknown, unknown, none, unknown
                }, seen.ToArray());
            }
        }

        [Fact]
        public void TimestampsNeverGoBackAndFollowPlayback()
        {
            Instrument mnq = Instrument.Define("MNQ 12-25", 0.25);
            DateTime time = new DateTime(2026, 3, 2, 14, 30, 0, DateTimeKind.Utc);
            using (BridgeSession session = new BridgeSession("MNQ 12-25"))
            {
                // A one-second step back is expected to be held at the earlier time, while a
                // sixty-second step back passes through unchanged.
                Data(mnq, MarketDataType.Bid, 100, 1, time);
                Data(mnq, MarketDataType.Bid, 100, 1, time.AddSeconds(-1));
                Data(mnq, MarketDataType.Bid, 100, 1, time.AddSeconds(-60));
                // With a playback connection set, the record takes the playback clock, one hour
                // later, rather than the event's own time. The finally block clears this static so
                // later tests run without it.
                Connection.PlaybackConnection = new Connection { Now = time.AddHours(1) };
                try
                {
                    Data(mnq, MarketDataType.Bid, 100, 1, time);
                }
                finally
                {
                    Connection.PlaybackConnection = null;
                }
                Assert.Equal(new[] { time, time, time.AddSeconds(-60), time.AddHours(1) }, new[]
                {
                    UnixTime(session.Next()), UnixTime(session.Next()), UnixTime(session.Next()), UnixTime(session.Next())
                });
            }
        }

        private static DateTime UnixTime(RawEventRecord record)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(record.UnixMs).UtcDateTime;
        }

        [Fact]
        public void TradeSideComesFromTheLastQuotes()
        {
            Instrument mnq = Instrument.Define("MNQ 12-25", 0.25);
            using (BridgeSession session = new BridgeSession("MNQ 12-25"))
            {
                // Expected sides: 0 for the first trade, raised before any quote; 1 for 100.75,
                // above the 100.5 ask; 2 for 100, at the bid; 0 for 100.25, between the two.
                Data(mnq, MarketDataType.Last, 100, 1);
                Data(mnq, MarketDataType.Bid, 100, 1);
                Data(mnq, MarketDataType.Ask, 100.5, 1);
                Data(mnq, MarketDataType.Last, 100.75, 1);
                Data(mnq, MarketDataType.Last, 100, 1);
                Data(mnq, MarketDataType.Last, 100.25, 1);

                List<byte> sides = new List<byte>();
                // Ten records: two quotes plus two records for each of four trades. Only Trade
                // records are kept.
                for (int i = 0; i < 10; i++)
                {
                    RawEventRecord record = session.Next();
                    if (record.Kind == RawEventKind.Trade)
                        sides.Add(record.TradeSide);
                }
                Assert.Equal(new byte[] { 0, 1, 2, 0 }, sides);
            }
        }

        [Fact]
        public void EventsBeforeAClientConnectsAreNotQueued()
        {
            Instrument mnq = Instrument.Define("MNQ 12-25", 0.25);
            using (BridgeSession session = new BridgeSession("MNQ 12-25"))
            {
                session.Router.Stop();
                Assert.True(session.Router.Start("MNQ 12-25"));
                // Raised after the restart but before a client connects. The first record read is
                // 101 / 0.25 = 404, so the 100 quote was dropped, not queued.
                Data(mnq, MarketDataType.Bid, 100, 1);
                session.Connect();
                Data(mnq, MarketDataType.Bid, 101, 1);
                Assert.Equal(404, session.Next().BidTicks);
            }
        }

        [Fact]
        public void ARestartWhileAClientIsConnectedSendsTheNewInstrumentFrame()
        {
            // Drives the publisher directly. A second Start on the open connection must send a
            // fresh instrument frame without the client reconnecting.
            using (Nt8BridgePublisher publisher = new Nt8BridgePublisher())
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", Nt8BridgeProtocol.PipeName, PipeDirection.In))
            {
                publisher.Start("MNQ 12-25", 0.25);
                client.Connect(5000);
                BinaryReader reader = new BinaryReader(client);
                Assert.Equal(Tuple.Create("MNQ 12-25", 0.25), InstrumentFrame(reader));
                publisher.Start("MES 12-25", 0.5);
                Assert.Equal(Tuple.Create("MES 12-25", 0.5), InstrumentFrame(reader));
            }
        }
    }
}
