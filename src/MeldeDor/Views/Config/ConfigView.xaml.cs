/*
 * Shows the configuration panel for a pad. It passes the OSC and pad settings to its OSC sub-view.
 * Whichever pad button is pressed on the current pad becomes the button being edited.
 */
using System.Linq;
using System.Windows.Controls;

using MeldeDor.Models;

namespace MeldeDor.Views.Config
{
    /// <summary>
    /// Interaction logic for ConfigView.xaml
    /// </summary>
    public partial class ConfigView : UserControl
    {
        PadView m_pad;

        public ConfigView()
        {
            InitializeComponent();
        }

        public void init(OSCInput oscInput, OSCManager oscOutput, NetworkAdapterManager networkManager, PadManager padManager)
        {
            oscView.setOSC(oscInput, oscOutput, networkManager, padManager);
        }

        public void setDesignMode(bool designMode)
        {
            buttonView.setDesignMode(designMode);
        }

        /// <summary>
        /// Detaches from the previous pad before storing the new one, so that buttons pressed on a
        /// replaced pad stop changing the edited button; passing null only detaches.
        /// </summary>
        public void setPad(PadView pad)
        {
            if (m_pad != null)
                m_pad.ButtonPressed -= pad_ButtonPressed;

            m_pad = pad;
            if (m_pad != null)
            {
                pad.ButtonPressed += pad_ButtonPressed;

                // select the first button on our pad
                buttonView.PadButton = pad.Buttons.First();
                
                pagesView.setPad(m_pad);
            }
        }

        private void pad_ButtonPressed(PadButtonView button)
        {
            buttonView.PadButton = button;
        }
    }
}
