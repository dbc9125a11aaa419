// Stand-in for the host trading platform's NinjaTrader.Data, which can't be had here: only the
// members that the add-on and its host side call. See README.md.
#region Using declarations
using System;
using NinjaTrader.Cbi;
#endregion

namespace NinjaTrader.Data
{
    public enum MarketDataType
    {
        Ask,
        Bid,
        Last
    }

    public sealed class MarketDepthEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; set; }
        public Operation Operation { get; set; }
        public bool IsReset { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public int Position { get; set; }
        public DateTime Time { get; set; }
    }

    public sealed class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// One of an instrument's update streams: the add-on subscribes to Update, and the host side
    /// raises it as the platform's data connection would.
    /// </summary>
    public sealed class MarketFeed<T> where T : EventArgs
    {
        private readonly Instrument instrument;

        internal MarketFeed(Instrument instrument)
        {
            this.instrument = instrument;
        }

        public event EventHandler<T> Update;

        public void Raise(T e)
        {
            EventHandler<T> handler = Update;
            if (handler != null)
                handler(instrument, e);
        }
    }
}
