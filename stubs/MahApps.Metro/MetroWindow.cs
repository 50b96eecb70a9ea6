/*
 * Stand-in for MahApps.Metro, which the package registry here does not serve: a plain WPF window
 * with the MetroWindow properties the program sets. ShowTitleBar maps to the window style; the
 * other flags are only kept.
 */
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public bool ShowTitleBar
        {
            get { return WindowStyle != WindowStyle.None; }
            set { WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None; }
        }

        public bool ShowMinButton { get; set; }

        public bool ShowMaxRestoreButton { get; set; }

        public bool ShowCloseButton { get; set; }

        public bool IgnoreTaskbarOnMaximize { get; set; }
    }
}
