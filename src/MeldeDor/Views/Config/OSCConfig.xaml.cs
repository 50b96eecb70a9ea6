/*
 * Binds the OSC input and output settings and the pad window options to their editing controls.
 * setOSC fills each control from the current input, output and pad manager values, then subscribes
 * to the controls' events. From then on, every edit a control reports is written straight back to
 * the shared model object, with no apply step. The fields are null until setOSC runs, so no
 * handler is attached before then.
 */
using System.Windows;
using System.Windows.Controls;
using LE2.View.Config;
using MeldeDor.Models;

namespace MeldeDor.Views.Config
{
    /// <summary>
    /// Interaction logic for OSCConfig.xaml
    /// </summary>
    public partial class OSCConfig : UserControl
    {
        private OSCInput m_input;
        private OSCManager m_output;
        private NetworkAdapterManager m_networkManager;
        private PadManager m_padManager;

        public OSCConfig()
        {
            InitializeComponent();
        }

        public void setOSC(OSCInput input, OSCManager output, NetworkAdapterManager networkManager, PadManager padManager)
        {
            m_input = input;
            m_output = output;
            m_networkManager = networkManager;
            m_padManager = padManager;

            // Only the input control is allowed the any-adapter choice. The output control keeps
            // its default, so an output target must name a real adapter.
            oscInControl.AllowTheAnyAdapter = true;
            oscInControl.PreferredIP = input.CurNetworkAdapter.ip;
            oscInControl.Port = input.Port;
            oscInControl.Adapter = input.CurNetworkAdapter;

            oscOutControl.PreferredIP = output.CurNetworkAdapter.ip;
            oscOutControl.Port = output.Port;
            oscOutControl.Adapter = output.CurNetworkAdapter;

            // The handlers are attached only after the controls are filled and initialised with
            // the adapter manager. Any change a control raises during this set-up is therefore not
            // copied back into the input or output.
            oscInControl.init(m_networkManager);
            oscOutControl.init(m_networkManager);
            oscInControl.PortChange += oscInControl_PortChange;
            oscInControl.AdapterChange += oscInControl_AdapterChange;

            oscOutControl.PortChange += oscOutControl_PortChange;
            oscOutControl.AdapterChange += oscOutControl_AdapterChange;

            showTaskbarBox.Click += ShowTaskbarBox_Click;
            showTitleBarBox.Click += ShowTitleBarBox_Click;
            showTopMostBox.Click += ShowTopMostBox_Click;

            showTaskbarBox.IsChecked = m_padManager.ShowTaskbar;
            showTitleBarBox.IsChecked = m_padManager.ShowTitlebar;
            showTopMostBox.IsChecked = m_padManager.TopMost;

            passwordBox.Text = m_padManager.Password;
            // The handler is subscribed after the stored password is placed in the box, so loading
            // it does not write it back. Each keystroke after that updates the pad manager at
            // once.
            passwordBox.TextChanged += PasswordBox_TextChanged;
        }

        private void PasswordBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_padManager.Password = passwordBox.Text;
        }

        private void ShowTopMostBox_Click(object sender, RoutedEventArgs e)
        {
            // Click fires on user clicks rather than on the IsChecked assignments in setOSC. Value
            // throws if the box is ever left in the indeterminate (null) state.
            m_padManager.TopMost = showTopMostBox.IsChecked.Value;
        }

        private void ShowTitleBarBox_Click(object sender, RoutedEventArgs e)
        {
            m_padManager.ShowTitlebar = showTitleBarBox.IsChecked.Value;
        }

        private void ShowTaskbarBox_Click(object sender, RoutedEventArgs e)
        {
            m_padManager.ShowTaskbar = showTaskbarBox.IsChecked.Value;
        }

        /// <summary>
        /// Adapter and port edits change the live output or input objects directly.
        /// </summary>
        private void oscOutControl_AdapterChange(NetworkAdapter adapter)
        {
            m_output.CurNetworkAdapter = adapter;
        }

        private void oscOutControl_PortChange(int port)
        {
            m_output.Port = port;
        }

        private void oscInControl_AdapterChange(NetworkAdapter adapter)
        {
            m_input.CurNetworkAdapter = adapter;
        }

        private void oscInControl_PortChange(int port)
        {
            m_input.Port = port;
        }
    }
}
