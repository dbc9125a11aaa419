// Stand-in for the host trading platform's NinjaTrader.NinjaScript and NinjaTrader.Core, which
// can't be had here: only what the add-on uses. See README.md.
#region Using declarations
using System.Collections.Generic;
using System.Windows;
#endregion

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// Base of the platform's add-ons: every live one hears of each platform window that opens or
    /// closes.
    /// </summary>
    public abstract class AddOnBase
    {
        private static readonly List<AddOnBase> Live = new List<AddOnBase>();

        protected AddOnBase()
        {
            lock (Live)
                Live.Add(this);
        }

        protected virtual void OnWindowCreated(Window window)
        {
        }

        protected virtual void OnWindowDestroyed(Window window)
        {
        }

        internal static void ReportCreated(Window window)
        {
            foreach (AddOnBase addOn in LiveAddOns())
                addOn.OnWindowCreated(window);
        }

        internal static void ReportDestroyed(Window window)
        {
            foreach (AddOnBase addOn in LiveAddOns())
                addOn.OnWindowDestroyed(window);
        }

        private static AddOnBase[] LiveAddOns()
        {
            lock (Live)
                return Live.ToArray();
        }
    }
}

namespace NinjaTrader.Core
{
    /// <summary>
    /// The add-on imports this namespace and uses nothing from it.
    /// </summary>
    public static class CorePlaceholder
    {
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>
    /// The add-on imports this namespace and uses nothing from it.
    /// </summary>
    public static class FloatingPointPlaceholder
    {
    }
}
