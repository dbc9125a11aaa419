// Stand-in for the host trading platform's windows and menus (NinjaTrader.Gui, .Gui.Tools and
// .Gui.SuperDom), which can't be had here: only what the add-on and its host side use. See
// README.md.
#region Using declarations
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.Gui.Tools
{
    /// <summary>
    /// A platform window. As the platform does, each one is reported to every live add-on when it
    /// opens and when it closes.
    /// </summary>
    public class NTWindow : Window
    {
        public string Caption
        {
            get { return Title; }
            set { Title = value; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AddOnBase.ReportCreated(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            AddOnBase.ReportDestroyed(this);
        }
    }

    public class NTMenuItem : MenuItem
    {
    }
}

namespace NinjaTrader.Gui
{
    /// <summary>
    /// The platform's main window, here no more than its menu with the New entry.
    /// </summary>
    public class ControlCenter : NinjaTrader.Gui.Tools.NTWindow
    {
        public ControlCenter()
        {
            Caption = "Control Center";
            Menu menu = new Menu();
            menu.Items.Add(new NinjaTrader.Gui.Tools.NTMenuItem { Header = "New", Name = "ControlCenterMenuItemNew" });
            Content = new StackPanel { Children = { menu } };
        }

        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }
}

namespace NinjaTrader.Gui.SuperDom
{
    /// <summary>
    /// The add-on imports this namespace and uses nothing from it.
    /// </summary>
    public static class SuperDomPlaceholder
    {
    }
}
