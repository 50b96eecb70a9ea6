/*
 * A modal password prompt. The expected password comes in through the constructor. The window
 * closes with DialogResult true as soon as the typed text matches it, or with false on Cancel.
 */
using MeldeDor.Models;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace MeldeDor.Views
{
    public partial class EnterPasswordWindow : MetroWindow
    {
        private string m_password;

        public EnterPasswordWindow(string password)
        {
            InitializeComponent();
            m_password = password;
            cancelButton.Click += CancelButton_Click;
            unlockPasswordBox.Focus();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void unlockPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // This runs on every keystroke, so there is no confirm button, and a partial entry
            // simply leaves the window open.
            if (m_password  == unlockPasswordBox.Password)
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
