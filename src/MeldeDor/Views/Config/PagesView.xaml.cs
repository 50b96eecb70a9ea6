/*
 * Edits a pad's name, OSCOutAddr, OSCInAddr, password, password re-ask interval and image path,
 * writing each control change straight onto the PadView. setPad stores the pad before filling the
 * controls. This order matters because the constructor attaches handlers that fire on those
 * assignments and write the loaded values back to the pad. Selecting and focusing the name box is
 * queued only when the pad is in design mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldeDor.Models;

namespace MeldeDor.Views.Config
{
    /// <summary>
    /// Interaction logic for PagesView.xaml
    /// </summary>
    public partial class PagesView : UserControl
    {
        private PadView m_pad = null;

        public PagesView()
        {
            InitializeComponent();
            nameBox.TextChanged += nameBox_TextChanged;
            oscAddr.TextChanged += oscAddr_TextChanged;
            oscInAddr.TextChanged += oscInAddr_TextChanged;
            imageBtn.Click += ImageBtn_Click;
            clearImage.Click += ClearImage_Click;
            passwordBox.TextChanged += PasswordBox_TextChanged;
            askAgainPasswordBox.ValueChanged += AskAgainPasswordBox_ValueChanged;
        }

        private void PasswordBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_pad.Password = passwordBox.Text;
        }

        private void AskAgainPasswordBox_ValueChanged(LE2.View.NumericEntryControl control)
        {
            // The control holds minutes, so a value of 1.5 becomes a TimeSpan of 90 seconds.
            m_pad.AskPasswordAgainAfter = TimeSpan.FromMinutes((double)askAgainPasswordBox.Value);
        }

        private void ClearImage_Click(object sender, RoutedEventArgs e)
        {
            m_pad.ImagePath = "";
            afterImageChange();
        }

        private void ImageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses ButtonView's shared dialog; cancelling returns an empty string and leaves the
            // pad's image unchanged.
            var img = ButtonView.browseForImage();
            if( img == "")
            {
                return;
            }
            m_pad.ImagePath = img;
            afterImageChange();
        }

        private void afterImageChange()
        {
            // Unlike ButtonView's version, this one also shows the path when it is set, since the
            // handlers here never write imagePath themselves.
            if (m_pad.ImagePath.Trim().Length == 0)
            {
                imagePath.Text = "Click to select an image";
            }
            else
            {
                imagePath.Text = m_pad.ImagePath;
            }
        }

        private void oscInAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_pad.OSCInAddr = oscInAddr.Text;
        }

        private void oscAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_pad.OSCOutAddr = oscAddr.Text;
        }

        private void nameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_pad.Text = nameBox.Text;
        }

        public void setPad(PadView pad)
        {
            m_pad = pad;
            nameBox.Text = pad.Text;
            oscAddr.Text = pad.OSCOutAddr;
            oscInAddr.Text = pad.OSCInAddr;
            passwordBox.Text = pad.Password;
            // Converted back to decimal minutes for the control, so 90 seconds shows as 1.5.
            askAgainPasswordBox.Value = (decimal)pad.AskPasswordAgainAfter.TotalMinutes;
            afterImageChange();

            if (m_pad.IsInDesignMode)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    nameBox.SelectAll();
                    nameBox.Focus();
                }));
            }
        }
    }
}
