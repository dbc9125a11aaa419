/*
 * Queues raw event records from the router and writes them, one framed message at a time, to a
 * single client over an outbound named pipe that one background thread hosts. Each connection
 * first receives the current instrument message and then the queued events in order. If Start is
 * called again while the worker runs, a fresh instrument message follows. Events are dropped, not
 * buffered, when no client is connected or the queue is full, and the queue is emptied whenever a
 * connection ends or the publisher restarts.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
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
    internal sealed class Nt8BridgePublisher : IDisposable
    {
        /// <summary>
        /// Limit on undelivered events; Publish discards new ones once the count reaches it.
        /// </summary>
        private const int MaxQueuedEvents = 250000;
        private readonly ConcurrentQueue<RawEventRecord> queue =
            new ConcurrentQueue<RawEventRecord>();
        /// <summary>
        /// Wakes the worker when an event arrives, the instrument changes or Stop is called.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        private readonly object sync = new object();
        private Thread worker;
        private volatile bool running;
        private volatile bool connected;
        private volatile bool instrumentChanged;
        /// <summary>
        /// Kept with Interlocked alongside the ConcurrentQueue and read by Publish for the limit
        /// check.
        /// </summary>
        private int queued;
        private string instrument = string.Empty;
        private double tickSize = 0.25;

        internal void Start(string instrumentName, double tick)
        {
            lock (sync)
            {
                instrument = instrumentName ?? string.Empty;
                tickSize = tick > 0.0 ? tick : 0.25;
                // Events still queued for the previous instrument are discarded.
                ClearQueue();
                if (running)
                {
                    // If the worker is already running, it is woken so it can pick up the new
                    // instrument and send its header to a client that is already connected.
                    instrumentChanged = true;
                    signal.Set();
                    return;
                }
                running = true;
                worker = new Thread(WorkerLoop)
                {
                    IsBackground = true,
                    Name = "NTDepthMap Bridge Publisher"
                };
                worker.Start();
            }
        }

        internal void Publish(RawEventRecord record)
        {
            // Events produced while no client is connected are discarded, not kept for the next
            // client.
            if (!running || !connected)
                return;
            if (Volatile.Read(ref queued) >= MaxQueuedEvents)
                return;
            queue.Enqueue(record);
            Interlocked.Increment(ref queued);
            signal.Set();
        }

        internal void Stop()
        {
            Thread thread = null;
            lock (sync)
            {
                if (!running)
                    return;
                running = false;
                connected = false;
                thread = worker;
                worker = null;
            }
            signal.Set();
            if (thread != null)
            {
                // Waits up to 500 ms for the worker, then interrupts it. An interrupted wait
                // raises ThreadInterruptedException, which ends WorkerLoop.
                try { if (!thread.Join(500)) thread.Interrupt(); }
                catch { }
            }
            ClearQueue();
        }

        /// <summary>
        /// Each pass hosts one pipe instance that allows one client and blocks until a client
        /// connects. It then sends the instrument message and loops over pending instrument changes
        /// and queued events until the client goes away or Stop runs.
        /// </summary>
        private void WorkerLoop()
        {
            while (running)
            {
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                        Nt8BridgeProtocol.PipeName,
                        PipeDirection.Out,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        pipe.WaitForConnection();
                        // Stop may have run during the wait, in which case the loop exits without
                        // sending anything.
                        if (!running)
                            break;
                        connected = true;
                        using (BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                        {
                            string currentInstrument = string.Empty;
                            double currentTick = 0.25;
                            lock (sync)
                            {
                                currentInstrument = instrument;
                                currentTick = tickSize;
                                instrumentChanged = false;
                            }
                            Nt8BridgeProtocol.WriteInstrument(
                                writer,
                                currentInstrument,
                                currentTick);
                            writer.Flush();
                            while (running && pipe.IsConnected)
                            {
                                // Checked on every pass, before dequeuing, so a new instrument
                                // message goes out as soon as the worker sees the flag.
                                if (instrumentChanged)
                                {
                                    lock (sync)
                                    {
                                        currentInstrument = instrument;
                                        currentTick = tickSize;
                                        instrumentChanged = false;
                                    }
                                    Nt8BridgeProtocol.WriteInstrument(writer, currentInstrument, currentTick);
                                    writer.Flush();
                                }
                                RawEventRecord record;
                                if (queue.TryDequeue(out record))
                                {
                                    Interlocked.Decrement(ref queued);
                                    Nt8BridgeProtocol.WriteRawEvent(writer, record);
                                    // Each event is flushed on its own, so the client receives it
                                    // without waiting for a buffer to fill.
                                    writer.Flush();
                                }
                                else
                                {
                                    // The 50 ms timeout lets the loop recheck running and the
                                    // connection even when no signal arrives.
                                    signal.WaitOne(50);
                                }
                            }
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch
                {
                    // Any other failure, such as the client leaving during a write, ends this
                    // connection. After a 250 ms pause the loop opens a new pipe if it is still
                    // running.
                    if (running)
                        Thread.Sleep(250);
                }
                finally
                {
                    // Events queued for a client that is gone are discarded, and Publish refuses
                    // new ones until the next connection.
                    connected = false;
                    ClearQueue();
                }
            }
        }

        private void ClearQueue()
        {
            RawEventRecord record;
            while (queue.TryDequeue(out record))
            {
            }
            Interlocked.Exchange(ref queued, 0);
        }

        /// <summary>
        /// Stops the worker before disposing the event it waits on.
        /// </summary>
        public void Dispose()
        {
            Stop();
            signal.Dispose();
        }
    }
}
