// Stand-in for the host trading platform's NinjaTrader.Cbi, which can't be had here: only the
// members that the add-on and its host side (the example, the tests) call. See README.md.
#region Using declarations
using System;
using System.Collections.Generic;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.Cbi
{
    public enum Operation
    {
        Add,
        Update,
        Remove
    }

    public sealed class MasterInstrument
    {
        public double TickSize { get; set; }
    }

    /// <summary>
    /// Runs each action at once on the caller's thread, where the platform queues it on the
    /// instrument's own thread.
    /// </summary>
    public sealed class InstrumentDispatcher
    {
        public void InvokeAsync(Action action)
        {
            action();
        }
    }

    public sealed class Instrument
    {
        private static readonly Dictionary<string, Instrument> Known =
            new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        private Instrument(string fullName, double tickSize)
        {
            FullName = fullName;
            MasterInstrument = new MasterInstrument { TickSize = tickSize };
            Dispatcher = new InstrumentDispatcher();
            MarketDepth = new MarketFeed<MarketDepthEventArgs>(this);
            MarketData = new MarketFeed<MarketDataEventArgs>(this);
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public InstrumentDispatcher Dispatcher { get; private set; }
        public MarketFeed<MarketDepthEventArgs> MarketDepth { get; private set; }
        public MarketFeed<MarketDataEventArgs> MarketData { get; private set; }

        /// <summary>
        /// The host side makes an instrument known under its full name; a later one of the same
        /// name takes its place. There is no built-in list.
        /// </summary>
        public static Instrument Define(string fullName, double tickSize)
        {
            Instrument instrument = new Instrument(fullName, tickSize);
            lock (Known)
                Known[fullName] = instrument;
            return instrument;
        }

        /// <summary>
        /// Returns the instrument known under this full name, ignoring case, else null. There is
        /// no instrument database to create one from, so create changes nothing.
        /// </summary>
        public static Instrument GetInstrument(string name, bool create)
        {
            Instrument instrument;
            lock (Known)
                return name != null && Known.TryGetValue(name, out instrument) ? instrument : null;
        }
    }

    public sealed class Connection
    {
        /// <summary>
        /// Null unless the host side is in playback, where Now is the playback clock.
        /// </summary>
        public static Connection PlaybackConnection { get; set; }

        public DateTime Now { get; set; }
    }
}
