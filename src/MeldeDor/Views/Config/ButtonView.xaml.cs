/*
 * Edits one pad button's settings through a panel of input controls. Assigning PadButton loads
 * every field from the button, with the numeric and address handlers detached while it loads, then
 * selects the button in design mode and queues focus on its text box. After that, each control's
 * handler writes its value straight onto the current button, so handlers expect a button to be
 * assigned. The last entered group and the file dialog are static, so every instance shares them,
 * and PagesView also calls browseForImage.
 */
using MeldeDor.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldeDor.Views.Config
{
    /// <summary>
    /// Interaction logic for ButtonView.xaml
    /// </summary>
    public partial class ButtonView : UserControl
    {
        /// <summary>
        /// Shared by all instances and starting at 1. Only edits of the group box update it, and it
        /// presets the group when grouping is switched on.
        /// </summary>
        private static int m_lastEnteredGroup = 1;
        private PadButtonView m_button = null;
        /// <summary>
        /// One dialog instance is reused for every browse, so it keeps its last chosen file name
        /// between calls.
        /// </summary>
        private static System.Windows.Forms.OpenFileDialog m_openFileDlg = new System.Windows.Forms.OpenFileDialog();

        public ButtonView()
        {
            InitializeComponent();
            buttonTypeBox.ItemsSource = new Models.PadButton.EType[] { Models.PadButton.EType.button, Models.PadButton.EType.slider, Models.PadButton.EType.hue };
            textBox.TextChanged += textBox_TextChanged;
            imageBtn.Click += imageBtn_Click;
            groupedBox.Click += GroupedBox_Click;
            addressCheckBox.Click += AddressCheckBox_Click;
            buttonTypeBox.SelectionChanged += ButtonTypeBox_SelectionChanged;
            shortcutKeyBox.PreviewKeyDown += ShortcutKeyBox_PreviewKeyDown;
            toggleBox.Click += ToggleBox_Click;
            timerActiveBox.Click += TimerActiveBox_Click;
            hiddenBox.Click += hiddenBox_Click;
            clearImage.Click += clearImage_Click;
            clearText.Click += clearText_Click;
            clearKey.Click += clearKey_Click;
        }

        private void ButtonTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            m_button.ButtonType = (Models.PadButton.EType)buttonTypeBox.SelectedItem;
            afterButtonTypeChanged();
        }
        private void OffValueBox_ValueChanged(LE2.View.NumericEntryControl control)
        {
            m_button.UnpressedValue = (double)offValueBox.Value;
        }
        private void PressedValueBox_ValueChanged(LE2.View.NumericEntryControl control)
        {
            m_button.PressedValue = (double)pressedValueBox.Value;
        }
        private void AddressBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_button.Address = addressBox.Text;
        }
        private void AddressCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking stores a null address, which the loader reads as no address. The text
            // stays in addressBox, so checking the box again restores it.
            addressBox.IsEnabled = addressCheckBox.IsChecked.Value;
            if (addressBox.IsEnabled)
            {
                m_button.Address = addressBox.Text;
            }
            else
            {
                // clear it
                m_button.Address = null;
            }
        }
        private void ShortcutKeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled keeps the key out of the box's text. Because every key is
            // captured this way, Tab is recorded rather than moving focus. The box shows the Key
            // enum name.
            e.Handled = true;
            shortcutKeyBox.Text = e.Key.ToString();
            m_button.ShortcutKey = e.Key;
        }

        public void setDesignMode(bool designMode)
        {
            // Only true has an effect; false leaves the selection flag as it is.
            if (designMode)
            {
                if (m_button != null)
                {
                    m_button.IsSelectedDesignMode = true;
                }
            }
        }

        public PadButtonView PadButton
        {
            set
            {
                // The previous button loses its design-mode selection, and the timer and group
                // handlers are detached so they stay off while the new values load.
                if (m_button != null)
                {
                    timerBox.ValueChanged -= TimerBox_ValueChanged;
                    groupBox.ValueChanged -= GroupBox_ValueChanged;
                    m_button.IsSelectedDesignMode = false;
                }
                m_button = value;
                if (m_button != null)
                {
                    // remove events while we're rendering all this info.
                    offValueBox.ValueChanged -= OffValueBox_ValueChanged;
                    pressedValueBox.ValueChanged -= PressedValueBox_ValueChanged;
                    addressBox.TextChanged -= AddressBox_TextChanged;
                    {
                        idBox.Text = m_button.ID;
                        textBox.Text = m_button.Text;
                        buttonTypeBox.SelectedItem = m_button.ButtonType;
                        imagePath.Text = m_button.ImagePath;
                        // With their ValueChanged handlers detached, these assignments do not
                        // write back to the button. textBox and buttonTypeBox keep their handlers,
                        // so loading writes the button's own text and type back to it.
                        offValueBox.Value = (decimal)m_button.UnpressedValue;
                        pressedValueBox.Value = (decimal)m_button.PressedValue;
                        // The check box and the enabled state both follow whether Address is
                        // non-null; a null address shows as empty text.
                        addressCheckBox.IsChecked = (addressBox.IsEnabled = m_button.Address != null);
                        addressBox.Text = m_button.Address != null ? m_button.Address : "";
                        shortcutKeyBox.Text = m_button.ShortcutKey.ToString();
                        hiddenBox.IsChecked = m_button.IsHidden;
                        groupedBox.IsChecked = m_button.IsGrouped;
                        groupBox.Visibility = m_button.IsGrouped ? Visibility.Visible : Visibility.Collapsed;
                        // Assigned while GroupBox_ValueChanged is detached, so loading a button
                        // does not overwrite the shared last entered group.
                        groupBox.Value = m_button.Group;
                        toggleBox.IsChecked = m_button.IsToggle;
                        // A positive TimeoutSeconds means the timer is on; 0 unchecks the box and
                        // hides the seconds field.
                        timerActiveBox.IsChecked = (m_button.TimeoutSeconds > 0);
                        timerBox.Value = m_button.TimeoutSeconds;
                        timerBox.Visibility = m_button.TimeoutSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
                        m_button.IsSelectedDesignMode = true;
                    }
                    // now restore events
                    offValueBox.ValueChanged += OffValueBox_ValueChanged;
                    pressedValueBox.ValueChanged += PressedValueBox_ValueChanged;
                    addressBox.TextChanged += AddressBox_TextChanged;

                    // These run after the handlers are restored and refresh the image placeholder
                    // and the enabled state for the loaded type.
                    afterImageChange();
                    afterButtonTypeChanged();
                }

                timerBox.ValueChanged += TimerBox_ValueChanged;
                groupBox.ValueChanged += GroupBox_ValueChanged;

                // Queued on the dispatcher instead of run inline, so the text is selected and
                // focused after the current UI work finishes and the user can type over the label
                // at once.
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    textBox.SelectAll();
                    textBox.Focus();
                }));
            }
            get { return m_button; }
        }
        private void afterButtonTypeChanged()
        {
            // Timer, shortcut and toggle apply only to the button type. For slider and hue these
            // controls are disabled, but their stored values stay on the button.
            bool buttonTypeEnabled = m_button.ButtonType == Models.PadButton.EType.button;

            timerBox.IsEnabled = timerActiveBox.IsEnabled = buttonTypeEnabled;
            shortcutKeyBox.IsEnabled = buttonTypeEnabled;
            toggleBox.IsEnabled = buttonTypeEnabled;
        }
        private void afterImageChange()
        {
            // Shows a placeholder only when the path is blank; a non-blank path is left for the
            // caller to display.
            if (m_button.ImagePath.Trim().Length == 0)
            {
                imagePath.Text = "Click to select an image";
            }
        }
        private void clearText_Click(object sender, RoutedEventArgs e)
        {
            m_button.Text = "";
            textBox.Text = "";
        }
        private void clearImage_Click(object sender, RoutedEventArgs e)
        {
            m_button.ImagePath = "";
            imagePath.Text = "";
            afterImageChange();
        }
        private void clearKey_Click(object sender, RoutedEventArgs e)
        {
            m_button.ShortcutKey = Key.None;
            shortcutKeyBox.Text = m_button.ShortcutKey.ToString();
        }
        private void ToggleBox_Click(object sender, RoutedEventArgs e)
        {
            m_button.IsToggle = toggleBox.IsChecked.Value;
        }
        private void TimerBox_ValueChanged(LE2.View.NumericEntryControl control)
        {
            m_button.TimeoutSeconds = (int)timerBox.Value;
        }
        private void TimerActiveBox_Click(object sender, RoutedEventArgs e)
        {
            if (timerActiveBox.IsChecked.Value)
            {
                // Switching the timer on starts from 3 seconds. Switching it off stores 0, which
                // the loader treats as no timer.
                m_button.TimeoutSeconds = 3;
                timerBox.Value = m_button.TimeoutSeconds;
                timerBox.Visibility = Visibility.Visible;
            }
            else
            {
                m_button.TimeoutSeconds = 0;
                timerBox.Visibility = Visibility.Collapsed;
            }
        }
        private void GroupBox_ValueChanged(LE2.View.NumericEntryControl control)
        {
            m_button.Group = (int)groupBox.Value;
            m_lastEnteredGroup = m_button.Group;
        }
        private void GroupedBox_Click(object sender, RoutedEventArgs e)
        {
            m_button.IsGrouped = groupedBox.IsChecked.Value;
            groupBox.Visibility = m_button.IsGrouped ? Visibility.Visible : Visibility.Collapsed;
            if (m_button.IsGrouped)
            {
                // Presets the group to the last number entered, or 1 if none has been entered yet.
                groupBox.Value = m_lastEnteredGroup;
            }
        }
        private void hiddenBox_Click(object sender, RoutedEventArgs e)
        {
            m_button.IsHidden = hiddenBox.IsChecked.Value;
        }
        /// <summary>
        /// Sets the filter and options again on each call. Returns the chosen path, or an empty
        /// string when the dialog is not confirmed with OK.
        /// </summary>
        public static string browseForImage()
        {
            m_openFileDlg.AddExtension = true;
            m_openFileDlg.Filter = "Image (*.bmp, *.jpg, *.png)|*.bmp;*.jpg;*.jpeg;*.png";
            m_openFileDlg.Title = "Select An Image";
            m_openFileDlg.SupportMultiDottedExtensions = true;
            if (m_openFileDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return "";
            }
            return m_openFileDlg.FileName;
        }

        private void imageBtn_Click(object sender, RoutedEventArgs e)
        {
            var img = browseForImage();
            if (img == "")
            {
                return;
            }
            // The dialog's FileName is the same path browseForImage just returned.
            m_button.ImagePath = m_openFileDlg.FileName;
            imagePath.Text = m_openFileDlg.FileName;
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_button.Text = textBox.Text;
        }
    }
}
