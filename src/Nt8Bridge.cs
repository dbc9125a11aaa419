/*
 * Defines the wire format shared by the bridge's writer and reader, the record and enum types that
 * travel through it, and the per-side envelope the router uses to classify depth removals. Every
 * message is a 12-byte header (magic, version, type, payload length) in BinaryWriter's
 * little-endian layout. The header is followed by either an instrument payload or a fixed 57-byte
 * raw event. ObservedDepthEnvelope remembers, for bid and ask separately, the best price and the
 * deepest position seen at it.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using Brush = System.Windows.Media.Brush;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    internal static class Nt8BridgeProtocol
    {
        internal const string PipeName = "NTDepthMap.RawEventBridge.v1";
        internal const int Magic = 0x4E544438;
        internal const ushort Version = 1;
        internal const ushort MessageInstrument = 1;
        internal const ushort MessageRawEvent = 2;
        /// <summary>
        /// Two Int64 fields (16), four single bytes (4), nine Int32 fields (36) and the final
        /// TradeSide byte (1) make 57. This count must change together with WriteRawEvent and
        /// ReadRawEvent.
        /// </summary>
        internal const int RawEventPayloadBytes = 57;

        internal static void WriteInstrument(BinaryWriter writer, string instrument,
            double tickSize)
        {
            if (writer == null)
                return;
            // The payload is built in memory first because the header needs its length, which
            // depends on the UTF-8 size of the name.
            using (MemoryStream payload = new MemoryStream())
            {
                using (BinaryWriter body = new BinaryWriter(payload, Encoding.UTF8, true))
                {
                    // BinaryWriter writes the string with a 7-bit encoded length prefix. A null
                    // name is sent as empty, and a non-positive tick size as 0.25.
                    body.Write(instrument ?? string.Empty);
                    body.Write(tickSize > 0.0 ? tickSize : 0.25);
                }
                byte[] bytes = payload.ToArray();
                WriteHeader(writer, MessageInstrument, bytes.Length);
                writer.Write(bytes);
            }
        }

        internal static void WriteRawEvent(BinaryWriter writer, RawEventRecord record)
        {
            if (writer == null)
                return;
            // The field order here is the wire order and must match ReadRawEvent exactly.
            WriteHeader(writer, MessageRawEvent, RawEventPayloadBytes);
            writer.Write(record.UnixMs);
            writer.Write(record.Sequence);
            writer.Write(record.Kind);
            writer.Write(record.Side);
            writer.Write(record.Operation);
            writer.Write(record.RemovalSemantics);
            writer.Write(record.PriceTicks);
            writer.Write(record.Size);
            writer.Write(record.Position);
            writer.Write(record.BidTicks);
            writer.Write(record.AskTicks);
            writer.Write(record.LastTicks);
            writer.Write(record.BidSize);
            writer.Write(record.AskSize);
            writer.Write(record.TradeVolume);
            writer.Write(record.TradeSide);
        }

        /// <summary>
        /// Always consumes the 12 header bytes and sets type, even when it returns false. False
        /// means a magic or version mismatch or a negative length.
        /// </summary>
        internal static bool ReadHeader(BinaryReader reader, out ushort type,
            out int payloadBytes)
        {
            type = 0;
            payloadBytes = 0;
            if (reader == null)
                return false;
            int magic = reader.ReadInt32();
            ushort version = reader.ReadUInt16();
            type = reader.ReadUInt16();
            payloadBytes = reader.ReadInt32();
            if (magic != Magic || version != Version || payloadBytes < 0)
                return false;
            return true;
        }

        internal static bool ReadInstrument(BinaryReader reader, int payloadBytes,
            out string instrument, out double tickSize)
        {
            instrument = string.Empty;
            tickSize = 0.25;
            if (reader == null || payloadBytes <= 0)
                return false;
            // The whole declared payload is read up front, so any bytes beyond the name and tick
            // size are consumed too. A payload shorter than the name and double makes the inner
            // reads throw.
            byte[] payload = reader.ReadBytes(payloadBytes);
            using (MemoryStream stream = new MemoryStream(payload))
            using (BinaryReader body = new BinaryReader(stream, Encoding.UTF8))
            {
                instrument = body.ReadString();
                tickSize = body.ReadDouble();
                if (tickSize <= 0.0)
                    tickSize = 0.25;
                return true;
            }
        }

        internal static RawEventRecord ReadRawEvent(BinaryReader reader, int payloadBytes)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            RawEventRecord record = new RawEventRecord();
            record.UnixMs = reader.ReadInt64();
            record.Sequence = reader.ReadInt64();
            record.Kind = reader.ReadByte();
            record.Side = reader.ReadByte();
            record.Operation = reader.ReadByte();
            record.RemovalSemantics = reader.ReadByte();
            record.PriceTicks = reader.ReadInt32();
            record.Size = reader.ReadInt32();
            record.Position = reader.ReadInt32();
            record.BidTicks = reader.ReadInt32();
            record.AskTicks = reader.ReadInt32();
            record.LastTicks = reader.ReadInt32();
            record.BidSize = reader.ReadInt32();
            record.AskSize = reader.ReadInt32();
            record.TradeVolume = reader.ReadInt32();
            record.TradeSide = reader.ReadByte();
            // A payload declared longer than 57 bytes has its trailing bytes consumed, so the next
            // header is read from the right offset.
            int extra = payloadBytes - RawEventPayloadBytes;
            if (extra > 0)
                reader.ReadBytes(extra);
            return record;
        }

        internal static void Skip(BinaryReader reader, int payloadBytes)
        {
            if (reader == null || payloadBytes <= 0)
                return;
            reader.ReadBytes(payloadBytes);
        }

        private static void WriteHeader(BinaryWriter writer, ushort type,
            int payloadBytes)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(type);
            writer.Write(payloadBytes);
        }
    }

    /// <summary>
    /// Values of RawEventRecord.Kind; the kind tells which fields of the record the router filled.
    /// </summary>
    internal static class RawEventKind
    {
        internal const byte Depth = 1;
        internal const byte Bbo = 2;
        internal const byte Trade = 3;
    }

    /// <summary>
    /// One flat layout serves all three kinds. Fields a kind does not use stay zero; prices are in
    /// ticks and times in Unix milliseconds.
    /// </summary>
    internal struct RawEventRecord
    {
        internal long UnixMs;
        internal long Sequence;
        internal byte Kind;
        internal byte Side;
        internal byte Operation;
        internal byte RemovalSemantics;
        internal int PriceTicks;
        internal int Size;
        internal int Position;
        internal int BidTicks;
        internal int AskTicks;
        internal int LastTicks;
        internal int BidSize;
        internal int AskSize;
        internal int TradeVolume;
        internal byte TradeSide;
    }

    /// <summary>
    /// None is used for non-removals and resets, ExplicitZero when the removed level sat inside the
    /// observed envelope, and UnknownOutOfRange otherwise.
    /// </summary>
    internal enum DepthRemovalSemantics : byte
    {
        None = 0,
        ExplicitZero = 1,
        UnknownOutOfRange = 2
    }

    /// <summary>
    /// Sent as a single byte in RawEventRecord.Operation.
    /// </summary>
    internal enum NtDepthOperation : byte
    {
        Insert = 0,
        Update = 1,
        Remove = 2,
        Reset = 3
    }

    internal enum NtDepthSide : byte
    {
        Bid = 0,
        Ask = 1
    }

    internal struct BookLevel
    {
        internal NtDepthSide Side;
        internal int PriceTicks;
        internal int Size;
    }

    internal struct OpenSegmentSnapshot
    {
        internal bool Attached;
        internal string Instrument;
        internal double TickSize;
        internal long Sequence;
        internal long RenderVersion;
        internal long FirstUnixMs;
        internal long LastUnixMs;
        internal int BidLevels;
        internal int AskLevels;
        internal int LastBidTicks;
        internal int LastBidSize;
        internal int LastAskTicks;
        internal int LastAskSize;
        internal int LastTradeTicks;
        internal int LastTradeVolume;
    }

    /// <summary>
    /// Has no lock of its own; the router calls every member under its lock. After Reset each side
    /// is invalid until its first positive depth level or top-of-book price.
    /// </summary>
    internal sealed class ObservedDepthEnvelope
    {
        private struct SideEnvelope
        {
            internal bool Valid;
            internal bool HasBest;
            internal int BestPriceTicks;
            internal int MaxPosition;
        }

        private readonly SideEnvelope[] sides = new SideEnvelope[2];

        internal void Reset()
        {
            sides[0] = default(SideEnvelope);
            sides[1] = default(SideEnvelope);
        }

        /// <summary>
        /// A level at position 0 with a new price restarts the side with that best price and
        /// MaxPosition 0; any other positive level can only raise MaxPosition. Example: best at
        /// 100, then levels at positions 3 and 7, leave MaxPosition at 7.
        /// </summary>
        internal void OnPositiveDepth(byte side, int priceTicks, int position)
        {
            int index = Index(side);
            SideEnvelope value = sides[index];
            if (!value.Valid)
                value.Valid = true;
            if (position == 0 && (!value.HasBest || value.BestPriceTicks != priceTicks))
            {
                value.HasBest = true;
                value.BestPriceTicks = priceTicks;
                value.MaxPosition = 0;
            }
            if (position > value.MaxPosition)
                value.MaxPosition = position;
            sides[index] = value;
        }

        /// <summary>
        /// Non-positive prices are ignored. A changed best price restarts MaxPosition at 0, while
        /// an unchanged price leaves the side as it was.
        /// </summary>
        internal void OnTopOfBook(byte side, int priceTicks)
        {
            if (priceTicks <= 0)
                return;
            int index = Index(side);
            SideEnvelope value = sides[index];
            if (!value.Valid)
                value.Valid = true;
            if (!value.HasBest || value.BestPriceTicks != priceTicks)
            {
                value.HasBest = true;
                value.BestPriceTicks = priceTicks;
                value.MaxPosition = 0;
                sides[index] = value;
            }
        }

        /// <summary>
        /// Returns ExplicitZero only when the side has a best price and the removal lies on its own
        /// side of it. A position deeper than 2 must have been seen, and the position must be at
        /// least two short of the deepest. Example: with MaxPosition 9, positions 0 to 7 qualify; 8
        /// or a negative position gives UnknownOutOfRange.
        /// </summary>
        internal DepthRemovalSemantics ClassifyRemove(byte side, int priceTicks,
            int position)
        {
            SideEnvelope value = sides[Index(side)];
            if (!value.Valid || !value.HasBest || priceTicks <= 0)
                return DepthRemovalSemantics.UnknownOutOfRange;
            // A bid removal priced above the best bid lies outside the tracked book.
            if (side == (byte)NtDepthSide.Bid && priceTicks > value.BestPriceTicks)
                return DepthRemovalSemantics.UnknownOutOfRange;
            // Any non-bid side is treated as ask, so a removal priced below the best ask is out of
            // range.
            if (side != (byte)NtDepthSide.Bid && priceTicks < value.BestPriceTicks)
                return DepthRemovalSemantics.UnknownOutOfRange;
            if (value.MaxPosition <= 2)
                return DepthRemovalSemantics.UnknownOutOfRange;
            if (position < 0 || position >= value.MaxPosition - 1)
                return DepthRemovalSemantics.UnknownOutOfRange;
            return DepthRemovalSemantics.ExplicitZero;
        }

        /// <summary>
        /// Any value other than the bid value maps to the ask slot.
        /// </summary>
        private static int Index(byte side)
        {
            return side == (byte)NtDepthSide.Bid ? 0 : 1;
        }
    }
}
