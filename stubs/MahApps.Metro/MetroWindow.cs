/*
 * Stand-in for MahApps.Metro, which the package registry here does not serve: a plain WPF window
 * with the MetroWindow properties the program sets. ShowTitleBar maps to the window style.
 * IgnoreTaskbarOnMaximize, while false, limits the window to the work area so that a maximized
 * window keeps the taskbar in view; while true, nothing limits it. A maximized window is
 * maximized anew when either of the two changes, so the new style and limit take effect at once.
 * The button flags are only kept.
 */
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        private bool m_ignoreTaskbarOnMaximize;

        public MetroWindow()
        {
            applyTaskbarLimit();
        }

        public bool ShowTitleBar
        {
            get { return WindowStyle != WindowStyle.None; }
            set
            {
                if (value == ShowTitleBar)
                    return;
                WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None;
                remaximize();
            }
        }

        public bool ShowMinButton { get; set; }

        public bool ShowMaxRestoreButton { get; set; }

        public bool ShowCloseButton { get; set; }

        public bool IgnoreTaskbarOnMaximize
        {
            get { return m_ignoreTaskbarOnMaximize; }
            set
            {
                if (value == m_ignoreTaskbarOnMaximize)
                    return;
                m_ignoreTaskbarOnMaximize = value;
                applyTaskbarLimit();
                remaximize();
            }
        }

        private void applyTaskbarLimit()
        {
            MaxWidth = m_ignoreTaskbarOnMaximize ? double.PositiveInfinity : SystemParameters.WorkArea.Width;
            MaxHeight = m_ignoreTaskbarOnMaximize ? double.PositiveInfinity : SystemParameters.WorkArea.Height;
        }

        private void remaximize()
        {
            if (WindowState != WindowState.Maximized)
                return;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
    }
}
