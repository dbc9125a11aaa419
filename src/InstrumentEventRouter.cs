/*
 * Attaches to one NinjaTrader instrument at a time and turns its market depth and market data
 * callbacks into fixed-shape RawEventRecord values, which an owned Nt8BridgePublisher sends over a
 * pipe. Start resolves the requested symbol, trying a normalized contract name if the exact one is
 * unknown. It then resets all per-session state under the lock, starts the publisher and
 * subscribes on the instrument's dispatcher; Stop reverses these steps. Each callback stamps its
 * record under the lock with a non-decreasing Unix-millisecond time and the next sequence number,
 * updates the shared depth envelope, and publishes after releasing the lock.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    internal sealed class InstrumentEventRouter : IDisposable
    {
        /// <summary>
        /// Backward jumps larger than this (30 s) reset the clock baseline and are accepted;
        /// smaller ones are clamped forward to the previous value.
        /// </summary>
        private const long ClockRegressionResetThresholdMs = 30000L;
        /// <summary>
        /// Guards every mutable field below and the depthEnvelope, which has no locking of its own.
        /// </summary>
        private readonly object sync = new object();
        private readonly Nt8BridgePublisher bridgePublisher =
            new Nt8BridgePublisher();
        private readonly ObservedDepthEnvelope depthEnvelope =
            new ObservedDepthEnvelope();
        private Instrument instrument;
        private bool attached;
        private bool disposed;
        /// <summary>
        /// Fallback until Start reads the instrument's real tick size; PriceTicks divides by it.
        /// </summary>
        private double tickSize = 0.25;
        /// <summary>
        /// Latest top-of-book prices in ticks and their sizes from market data. Zero means not yet
        /// seen, and OnData then leaves a trade's aggressor side unknown.
        /// </summary>
        private int bidTicks, askTicks, bidSize, askSize, lastTicks;
        /// <summary>
        /// Advanced once per record, so a Last update that yields both a Bbo and a Trade record
        /// uses two numbers.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Clock state used by ResolveEventUnixMsLocked: the last value handed out, the last raw
        /// source value, and the number of clamps since the last reset.
        /// </summary>
        private long lastResolvedUnixMs;
        private long lastSourceUnixMs;
        private long clockClampCount;
        private string instrumentName = string.Empty;

        internal bool IsAttached
        {
            get { lock (sync) return attached && !disposed; }
        }

        internal string InstrumentName
        {
            get { lock (sync) return instrumentName; }
        }

        internal double CurrentTickSize
        {
            get { lock (sync) return tickSize; }
        }

        /// <summary>
        /// Returns true once the subscription has been queued on the dispatcher, not after it has
        /// run. Returns false if the router is disposed, the symbol cannot be resolved or the
        /// instrument has no dispatcher.
        /// </summary>
        internal bool Start(string requested)
        {
            // Detaches any previous instrument and stops the publisher first, so only one
            // subscription exists and old quotes never carry into the new session.
            Stop();
            if (disposed)
                return false;
            // A blank request falls back to a fixed default symbol.
            requested = string.IsNullOrWhiteSpace(requested)
                ? "MNQ" : requested.Trim();
            Instrument resolved = Resolve(requested);
            Nt8BridgeDiscoveryLog.WriteLine(
                "Router.Start requested=\"" + requested +
                "\" resolved=" + (resolved == null ? "<null>" : resolved.FullName) +
                " dispatcher=" + (resolved != null &&
                    resolved.Dispatcher != null).ToString(CultureInfo.InvariantCulture));
            if (resolved == null || resolved.Dispatcher == null)
                return false;

            // Read before taking the lock because it goes through the instrument's master data.
            double tick = TickSize(resolved);
            lock (sync)
            {
                instrument = resolved;
                tickSize = tick;
                // Falls back to the requested text when the instrument reports no full name.
                instrumentName = string.IsNullOrWhiteSpace(resolved.FullName) ? requested : resolved.FullName;
                attached = true;
                bidTicks = askTicks = bidSize = askSize = lastTicks = 0;
                sequence = 0;
                lastResolvedUnixMs = 0;
                lastSourceUnixMs = 0;
                clockClampCount = 0;
                depthEnvelope.Reset();
            }
            // Started after the state reset, so the first pipe header carries the new name and
            // tick size, read through the locking properties after the lock is released.
            bridgePublisher.Start(InstrumentName, CurrentTickSize);

            try
            {
                // Handlers are attached on the instrument's own dispatcher. The disposed check
                // inside covers a Dispose that lands before the queued delegate runs.
                resolved.Dispatcher.InvokeAsync(delegate
                {
                    if (disposed)
                        return;
                    resolved.MarketDepth.Update += OnDepth;
                    resolved.MarketData.Update += OnData;
                });
                return true;
            }
            catch
            {
                // If queuing the subscription throws, the half-started session is torn down so
                // IsAttached reports false.
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Returns at once when nothing is attached. Fields are cleared under the lock first, so
        /// callbacks that arrive later see attached as false and drop their events. Then the
        /// publisher stops and the handlers are removed asynchronously on the old instrument's
        /// dispatcher.
        /// </summary>
        internal void Stop()
        {
            Instrument previous = null;
            lock (sync)
            {
                if (!attached && instrument == null)
                    return;
                previous = instrument;
                instrument = null;
                attached = false;
                bidTicks = askTicks = bidSize = askSize = lastTicks = 0;
                sequence = 0;
                lastResolvedUnixMs = 0;
                lastSourceUnixMs = 0;
                clockClampCount = 0;
                depthEnvelope.Reset();
            }
            bridgePublisher.Stop();

            // Without a dispatcher the handlers cannot be removed, so only the local state is
            // cleared.
            if (previous == null || previous.Dispatcher == null)
                return;
            // Failures while queuing the unsubscription are swallowed so that Stop, and with it
            // Start and Dispose, does not throw here.
            try
            {
                previous.Dispatcher.InvokeAsync(delegate
                {
                    previous.MarketDepth.Update -= OnDepth;
                    previous.MarketData.Update -= OnData;
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts one bid or ask depth change into a Depth record and ignores other depth types.
        /// Fields that need no shared state are filled before the lock; the timestamp, sequence and
        /// removal classification are assigned inside it.
        /// </summary>
        private void OnDepth(object sender, MarketDepthEventArgs e)
        {
            if (e == null || disposed)
                return;
            if (e.MarketDataType != MarketDataType.Ask &&
                e.MarketDataType != MarketDataType.Bid)
                return;

            RawEventRecord raw = new RawEventRecord
            {
                Kind = RawEventKind.Depth,
                Side = e.MarketDataType == MarketDataType.Bid ? (byte)NtDepthSide.Bid : (byte)NtDepthSide.Ask,
                Operation = (byte)OperationCode(e.Operation, e.IsReset),
                PriceTicks = PriceTicks(e.Price),
                Size = (int)Math.Max(0, e.Volume),
                Position = e.Position
            };
            lock (sync)
            {
                // A callback that races with Stop or a restart drops its event instead of taking
                // the new session's clock or sequence.
                if (!attached)
                    return;
                raw.UnixMs = ResolveEventUnixMsLocked(e.Time);
                raw.Sequence = ++sequence;
                // The removal is classified against the envelope as it stood before this event,
                // and only then is the envelope updated. A reset clears both sides, and a
                // non-removal with positive size extends its side.
                raw.RemovalSemantics = (byte)ClassifyDepthRemoval(raw);
                if (raw.Operation == (byte)NtDepthOperation.Reset)
                    depthEnvelope.Reset();
                else if (raw.RemovalSemantics == (byte)DepthRemovalSemantics.None &&
                    raw.Size > 0)
                    depthEnvelope.OnPositiveDepth(
                        raw.Side,
                        raw.PriceTicks,
                        raw.Position);
            }
            // Published after the lock is released, so the lock covers only the state updates.
            bridgePublisher.Publish(raw);
        }

        /// <summary>
        /// Bid and Ask updates refresh the stored quote, move the envelope's best price and emit a
        /// Bbo record carrying only that side. Last updates emit a Bbo record with the last price,
        /// followed by a Trade record. Other market data types are ignored without using a sequence
        /// number.
        /// </summary>
        private void OnData(object sender, MarketDataEventArgs e)
        {
            if (e == null || disposed)
                return;
            // Price and size are converted before the lock; a negative volume becomes 0.
            int priceTicks = PriceTicks(e.Price);
            int volume = (int)Math.Max(0, e.Volume);
            bool publishBbo = false;
            bool publishTrade = false;
            RawEventRecord bboRecord = new RawEventRecord();
            RawEventRecord tradeRecord = new RawEventRecord();
            lock (sync)
            {
                if (!attached)
                    return;
                // Runs for every type, including ones that are then ignored, so those still move
                // the clock baseline.
                long eventUnixMs = ResolveEventUnixMsLocked(e.Time);
                if (e.MarketDataType == MarketDataType.Bid)
                {
                    bidTicks = priceTicks;
                    bidSize = volume;
                    depthEnvelope.OnTopOfBook(
                        (byte)NtDepthSide.Bid,
                        priceTicks);
                    publishBbo = true;
                    bboRecord = new RawEventRecord
                    {
                        UnixMs = eventUnixMs,
                        Kind = RawEventKind.Bbo,
                        Sequence = ++sequence,
                        BidTicks = bidTicks,
                        BidSize = bidSize
                    };
                }
                else if (e.MarketDataType == MarketDataType.Ask)
                {
                    askTicks = priceTicks;
                    askSize = volume;
                    depthEnvelope.OnTopOfBook(
                        (byte)NtDepthSide.Ask,
                        priceTicks);
                    publishBbo = true;
                    bboRecord = new RawEventRecord
                    {
                        UnixMs = eventUnixMs,
                        Kind = RawEventKind.Bbo,
                        Sequence = ++sequence,
                        AskTicks = askTicks,
                        AskSize = askSize
                    };
                }
                else if (e.MarketDataType == MarketDataType.Last)
                {
                    lastTicks = priceTicks;
                    // A trade at or above the known ask gets side 1, and one at or below the known
                    // bid gets side 2; the ask test wins if both hold, and 0 means unknown.
                    // Example: bid 84200, ask 84201, trade at 84201 gives 1.
                    bool hitAsk = askTicks != 0 && priceTicks >= askTicks;
                    bool hitBid = bidTicks != 0 && priceTicks <= bidTicks;
                    publishBbo = true;
                    publishTrade = true;
                    bboRecord = new RawEventRecord
                    {
                        UnixMs = eventUnixMs,
                        Kind = RawEventKind.Bbo,
                        Sequence = ++sequence,
                        LastTicks = lastTicks
                    };
                    // Takes the sequence number after its Bbo record and snapshots the current
                    // bid, ask and last ticks.
                    tradeRecord = new RawEventRecord
                    {
                        UnixMs = eventUnixMs,
                        Kind = RawEventKind.Trade,
                        Sequence = ++sequence,
                        PriceTicks = priceTicks,
                        TradeVolume = volume,
                        TradeSide = (byte)(hitAsk ? 1 : hitBid ? 2 : 0),
                        BidTicks = bidTicks,
                        AskTicks = askTicks,
                        LastTicks = lastTicks
                    };
                }
                else
                {
                    return;
                }
            }
            // Both records go out after the lock, in sequence order.
            if (publishBbo)
                bridgePublisher.Publish(bboRecord);
            if (publishTrade)
                bridgePublisher.Publish(tradeRecord);
        }

        /// <summary>
        /// Rounds price divided by tick size to the nearest integer, with halves away from zero.
        /// For example, 21050.50 at 0.25 gives 84202. Returns 0 when the tick size is not positive.
        /// </summary>
        private int PriceTicks(double price)
        {
            double tick = CurrentTickSize;
            return tick > 0.0 ? (int)Math.Round(price / tick, MidpointRounding.AwayFromZero) : 0;
        }

        /// <summary>
        /// DateTime.MinValue is treated as a missing time and replaced by the current UTC time. An
        /// unspecified kind is taken as local before conversion.
        /// </summary>
        private static DateTime Utc(DateTime t)
        {
            if (t == DateTime.MinValue)
                return DateTime.UtcNow;
            if (t.Kind == DateTimeKind.Utc)
                return t;
            if (t.Kind == DateTimeKind.Unspecified)
                t = DateTime.SpecifyKind(t, DateTimeKind.Local);
            return t.ToUniversalTime();
        }

        private static long UnixMs(DateTime t)
        {
            return new DateTimeOffset(Utc(t)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Must be called under sync. The playback connection's clock is preferred over the event's
        /// own time when one exists, and results are kept non-decreasing. Example: after 1,000,000,
        /// a source value of 999,990 resolves to 1,000,000 (one clamp), while 960,000 is more than
        /// 30000 ms back, so it resets the baseline and resolves to 960,000.
        /// </summary>
        private long ResolveEventUnixMsLocked(DateTime eventTime)
        {
            DateTime playbackNow = PlaybackNow();
            bool playback = playbackNow != DateTime.MinValue;
            if (!playback)
                playbackNow = eventTime;

            long value = UnixMs(playbackNow);
            // A lastResolvedUnixMs of zero means there is no baseline yet, so the first event
            // after a reset is never compared.
            if (lastResolvedUnixMs > 0 && value > 0 &&
                lastResolvedUnixMs - value > ClockRegressionResetThresholdMs)
            {
                Nt8BridgeDiscoveryLog.WriteLine(
                    "Bridge clock baseline reset playback=" +
                    playback.ToString().ToLowerInvariant() +
                    " regressionMs=" +
                    (lastResolvedUnixMs - value).ToString(CultureInfo.InvariantCulture) +
                    " sourceUtc=" + FormatUtc(value) +
                    " priorResolvedUtc=" + FormatUtc(lastResolvedUnixMs) +
                    " priorSourceUtc=" + FormatUtc(lastSourceUnixMs));
                lastResolvedUnixMs = 0;
                lastSourceUnixMs = 0;
                clockClampCount = 0;
            }

            long resolved = value;
            if (resolved < lastResolvedUnixMs)
            {
                resolved = lastResolvedUnixMs;
                clockClampCount++;
                // Logs only the first clamp after a reset and every 10000th one after that.
                if (clockClampCount == 1 ||
                    (clockClampCount % 10000L) == 0)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(
                        "Bridge clock clamped count=" +
                        clockClampCount.ToString(CultureInfo.InvariantCulture) +
                        " playback=" + playback.ToString().ToLowerInvariant() +
                        " sourceUtc=" + FormatUtc(value) +
                        " resolvedUtc=" + FormatUtc(resolved) +
                        " priorSourceUtc=" + FormatUtc(lastSourceUnixMs));
                }
            }
            // The raw value is kept separately so the logs can show the source time next to the
            // resolved one.
            lastSourceUnixMs = value;
            lastResolvedUnixMs = resolved;
            return resolved;
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no playback connection or reading it throws,
        /// which the caller treats as live time.
        /// </summary>
        private static DateTime PlaybackNow()
        {
            try
            {
                if (Connection.PlaybackConnection != null)
                    return Connection.PlaybackConnection.Now;
            }
            catch
            {
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Formats a Unix-ms value as an ISO 8601 round-trip UTC string for logs. Non-positive
        /// values print n/a, and values out of DateTimeOffset range print invalid.
        /// </summary>
        private static string FormatUtc(long unixMs)
        {
            if (unixMs <= 0)
                return "n/a";
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(unixMs)
                    .UtcDateTime
                    .ToString("O", CultureInfo.InvariantCulture);
            }
            catch
            {
                return "invalid";
            }
        }

        /// <summary>
        /// The reset flag wins over the operation, and anything other than Add or Remove maps to
        /// Update.
        /// </summary>
        private static NtDepthOperation OperationCode(Operation op, bool reset)
        {
            if (reset)
                return NtDepthOperation.Reset;
            if (op == Operation.Add)
                return NtDepthOperation.Insert;
            if (op == Operation.Remove)
                return NtDepthOperation.Remove;
            return NtDepthOperation.Update;
        }

        /// <summary>
        /// Resets and inserts or updates with a positive size are not removals. A Remove, or an
        /// insert or update with zero size, goes to the envelope, which decides whether the level
        /// lies inside the observed book.
        /// </summary>
        private DepthRemovalSemantics ClassifyDepthRemoval(RawEventRecord raw)
        {
            if (raw.Operation == (byte)NtDepthOperation.Reset)
                return DepthRemovalSemantics.None;
            if (raw.Operation != (byte)NtDepthOperation.Remove && raw.Size > 0)
                return DepthRemovalSemantics.None;
            return depthEnvelope.ClassifyRemove(
                raw.Side,
                raw.PriceTicks,
                raw.Position);
        }

        /// <summary>
        /// Any error reading the master instrument is swallowed, as is a non-positive tick size,
        /// and 0.25 is used instead.
        /// </summary>
        private static double TickSize(Instrument instrument)
        {
            try
            {
                if (instrument != null && instrument.MasterInstrument != null &&
                    instrument.MasterInstrument.TickSize > 0.0)
                    return instrument.MasterInstrument.TickSize;
            }
            catch
            {
            }

            return 0.25;
        }

        /// <summary>
        /// Tries the text as given, then a normalized contract name. The second lookup is skipped
        /// when normalizing changes nothing but letter case.
        /// </summary>
        private static Instrument Resolve(string text)
        {
            Instrument exact = GetInstrument(text);
            if (exact != null)
            {
                Nt8BridgeDiscoveryLog.WriteLine(
                    "Resolve exact success: " + text + " -> " + exact.FullName);
                return exact;
            }
            string normalized = Normalize(text);
            if (string.Equals(normalized, text, StringComparison.OrdinalIgnoreCase))
            {
                Nt8BridgeDiscoveryLog.WriteLine(
                    "Resolve failed exact and no normalization: " + text);
                return null;
            }
            Instrument result = GetInstrument(normalized);
            Nt8BridgeDiscoveryLog.WriteLine(
                "Resolve normalized: " + text + " -> " + normalized +
                " result=" + (result == null ? "<null>" : result.FullName));
            return result;
        }

        /// <summary>
        /// Blank text and any lookup exception both give null.
        /// </summary>
        private static Instrument GetInstrument(string text)
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null :
                    Instrument.GetInstrument(text.Trim(), false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Upper-cases the text, then rewrites three contract spellings into symbol, space,
        /// two-digit month, hyphen, two-digit year: "ABC 3/2026" gives "ABC 03-26", "ABC MAR 26"
        /// gives "ABC 03-26" and "ABCZ25" gives "ABC 12-25". A pattern with an invalid month or
        /// year falls through to the next one. Text that fits none is returned trimmed and
        /// upper-cased.
        /// </summary>
        private static string Normalize(string text)
        {
            text = (text ?? string.Empty).Trim().ToUpperInvariant();
            System.Text.RegularExpressions.Match numeric =
                System.Text.RegularExpressions.Regex.Match(text, @"^([A-Z0-9]+)\s+(\d{1,2})[-/](\d{2,4})$");
            if (numeric.Success)
            {
                int number, year = Year(numeric.Groups[3].Value);
                if (int.TryParse(numeric.Groups[2].Value, out number) && number >= 1 && number <= 12 && year > 0)
                    return numeric.Groups[1].Value + " " + number.ToString("00", CultureInfo.InvariantCulture) + "-" + (year % 100).ToString("00", CultureInfo.InvariantCulture);
            }
            System.Text.RegularExpressions.Match named =
                System.Text.RegularExpressions.Regex.Match(text, @"^([A-Z0-9]+)\s*(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|SEPT|OCT|NOV|DEC)\s*(\d{2,4})$");
            if (named.Success)
            {
                int month = MonthName(named.Groups[2].Value), year = Year(named.Groups[3].Value);
                if (month > 0 && year > 0)
                    return named.Groups[1].Value + " " + month.ToString("00", CultureInfo.InvariantCulture) + "-" + (year % 100).ToString("00", CultureInfo.InvariantCulture);
            }
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(
                    text, @"^([A-Z0-9]+)\s*([FGHJKMNQUVXZ])\s*(\d{2,4})$");
            if (!match.Success)
                return text;
            int monthCode = Month(match.Groups[2].Value), yearCode = Year(match.Groups[3].Value);
            if (monthCode == 0 || yearCode == 0)
                return text;
            return match.Groups[1].Value + " " + monthCode.ToString("00", CultureInfo.InvariantCulture) +
                "-" + (yearCode % 100).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Years under 100 become 2000 plus the value, so 25 gives 2025. Unparseable text gives 0,
        /// which callers treat as no match.
        /// </summary>
        private static int Year(string text)
        {
            int value;
            if (!int.TryParse(text, out value))
                return 0;
            return value < 100 ? value + 2000 : value;
        }

        /// <summary>
        /// SEP and SEPT both map to 9; unknown names give 0.
        /// </summary>
        private static int MonthName(string text)
        {
            switch (text)
            {
                case "JAN": return 1; case "FEB": return 2; case "MAR": return 3; case "APR": return 4; case "MAY": return 5; case "JUN": return 6;
                case "JUL": return 7; case "AUG": return 8; case "SEP": case "SEPT": return 9; case "OCT": return 10; case "NOV": return 11; case "DEC": return 12; default: return 0;
            }
        }

        /// <summary>
        /// Maps the futures month-code letters F through Z to months 1 to 12; any other text gives
        /// 0.
        /// </summary>
        private static int Month(string text)
        {
            switch (text)
            {
                case "F": return 1; case "G": return 2; case "H": return 3; case "J": return 4; case "K": return 5; case "M": return 6;
                case "N": return 7; case "Q": return 8; case "U": return 9; case "V": return 10; case "X": return 11; case "Z": return 12; default: return 0;
            }
        }

        /// <summary>
        /// Sets disposed before Stop so that a later Start refuses to attach and a pending
        /// subscribe delegate returns early. The publisher is disposed last, after Stop has stopped
        /// it.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            Stop();
            bridgePublisher.Dispose();
        }
    }
}
