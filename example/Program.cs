// The example does the host platform's part, and no more: it makes one instrument known, creates
// the add-on as the platform does at start, opens a chart window for that instrument, raises
// market depth, quotes and trades on a timer as a data connection would, and runs the control
// center as the main window. Its New menu then holds "NT Depth Map Bridge". WPF: Windows only.
#region Using declarations
using System;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;
#endregion

namespace NTDepthMapBridge.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Instrument instrument = Instrument.Define("MNQ 12-26", 0.25);
            new NTDepthMapAddOn();
            ControlCenter controlCenter = new ControlCenter();
            new NTWindow { Caption = "Chart - MNQ 12-26", Width = 400, Height = 250 }.Show();

            Random random = new Random();
            double bid = 21000.0;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += delegate
            {
                bid += (random.Next(3) - 1) * 0.25;
                double ask = bid + 0.25;
                DateTime now = DateTime.Now;
                for (int position = 0; position < 5; position++)
                {
                    instrument.MarketDepth.Raise(new MarketDepthEventArgs { MarketDataType = MarketDataType.Bid, Operation = Operation.Update, Price = bid - position * 0.25, Volume = random.Next(1, 40), Position = position, Time = now });
                    instrument.MarketDepth.Raise(new MarketDepthEventArgs { MarketDataType = MarketDataType.Ask, Operation = Operation.Update, Price = ask + position * 0.25, Volume = random.Next(1, 40), Position = position, Time = now });
                }
                instrument.MarketData.Raise(new MarketDataEventArgs { MarketDataType = MarketDataType.Bid, Price = bid, Volume = random.Next(1, 40), Time = now });
                instrument.MarketData.Raise(new MarketDataEventArgs { MarketDataType = MarketDataType.Ask, Price = ask, Volume = random.Next(1, 40), Time = now });
                instrument.MarketData.Raise(new MarketDataEventArgs { MarketDataType = MarketDataType.Last, Price = random.Next(2) == 0 ? bid : ask, Volume = random.Next(1, 5), Time = now });
            };
            timer.Start();
            app.Run(controlCenter);
        }
    }
}
