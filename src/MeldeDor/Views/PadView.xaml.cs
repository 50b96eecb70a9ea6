/*
 * Builds a fixed 8 by 5 grid of button views over a background image for one Pad model, and
 * forwards their presses through ButtonPressed. While the view is visible, a 40 ms dispatcher
 * timer refreshes every button using milliseconds from a stopwatch that restarts each time the
 * view is shown. A password overlay disables the grid. The pad locks when shown if no re-ask
 * interval is set, or from the timer once that interval has passed since the last unlock. Design
 * mode suspends locking, and a right-button press then opens a copy and paste menu that moves a
 * button's settings through the clipboard as XML.
 */
using MeldeDor.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MeldeDor.Views
{
    public partial class PadView : UserControl
    {
        public delegate void ButtonPressedHandler(PadButtonView button);
        public delegate void TextChangedHandler(PadView pad);

        /// <summary>
        /// This custom clipboard format name means that only data placed by copy is offered to
        /// paste.
        /// </summary>
        const string PAD_BUTTON_XML = "pad_button_xml";

        private bool m_isInDesignMode;

        private Pad m_pad;
        private List<PadButtonView> m_buttons = new List<PadButtonView>();
        private DispatcherTimer m_refreshTimer;
        private Stopwatch m_refreshStopWatch = new Stopwatch();
        /// <summary>
        /// This starts at the minimum date, so when a re-ask interval is set, the first timer tick
        /// after showing locks the pad.
        /// </summary>
        private DateTime m_lastUnlockTime = DateTime.MinValue;

        public event ButtonPressedHandler ButtonPressed;

        public PadView(Pad pad)
        {
            InitializeComponent();

            m_pad = pad;

            int columns = Pad.NB_COLS;
            int rows = Pad.NB_ROWS;

            uniformGrid.Columns = columns;
            uniformGrid.Rows = rows;

            // Rows are filled top-down starting from the last model row, so the bottom-left cell
            // holds pad.Buttons[0] and the top-left cell holds pad.Buttons[32]. m_buttons follows
            // screen order, and pad.Buttons needs at least 40 entries.
            for (int r = rows-1; r >= 0; r--)
            {
                for (int c = 0; c < columns; c++)
                {
                    int index = r * columns + c;

                    var buttonView = new PadButtonView(pad.Buttons[index]);
                    buttonView.Pressed += button_Pressed;
                    uniformGrid.Children.Add(buttonView);
                    m_buttons.Add(buttonView);
                }
            }

            ImagePath = m_pad.ImagePath;

            // The timer is created stopped. Visibility changes start and stop it, so a hidden pad
            // does no refresh work. An interval of 40 ms gives 25 refreshes a second.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(40);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            this.IsVisibleChanged += PadView_IsVisibleChanged;
        }

        /// <summary>
        /// Saves the button model under a root element and puts the XML text on the clipboard in
        /// the custom format.
        /// </summary>
        private void copy(PadButtonView view)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            
            System.Xml.XmlNode nodeRoot = XmlHelpers.createChild(doc, "root");
            
            view.Button.save(nodeRoot);

            Clipboard.SetData(PAD_BUTTON_XML, doc.OuterXml);
        }

        /// <summary>
        /// Loads the XML into the target button's existing model, rebinds the view so its visuals
        /// match, then raises ButtonPressed so subscribers react to the changed button.
        /// </summary>
        private void paste(PadButtonView button)
        {
            if (false == Clipboard.ContainsData(PAD_BUTTON_XML))
                return;

            string xmlData = Clipboard.GetData(PAD_BUTTON_XML) as string;
            if (xmlData == null)
                return;

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xmlData);

            var root = XmlHelpers.getMandatoryChild(doc, "root");

            var buttonModel = button.Button;
            buttonModel.load(root, false);

            button.setButton(buttonModel);

            if (ButtonPressed != null)
                ButtonPressed(button);
        }

        public string ImagePath
        {
            get
            {
                return m_pad.ImagePath;
            }
            set
            {
                if (value == ImagePath &&  image.Source != null) // file dialog crash in VS 14 when setting the same image.
                    return;

                try
                {
                    if (value != "")
                    {
                        BitmapImage myBitmapImage = new BitmapImage();
                        myBitmapImage.BeginInit();
                        myBitmapImage.UriSource = new Uri(value);
                        myBitmapImage.CreateOptions = BitmapCreateOptions.DelayCreation;
                        myBitmapImage.EndInit();
                        myBitmapImage.Freeze();
                        image.Source = myBitmapImage;
                    }
                    else
                    {
                        image.Source = null;
                    }

                    // The path is stored only after the bitmap was set up, so a path that fails to
                    // load is never kept in the model.
                    m_pad.ImagePath = value;
                }
                catch
                {
                    image.Source = null;
                }
            }
        }

        public Pad Pad
        {
            get
            {
                return m_pad;
            }
        }

        public List<PadButtonView> Buttons
        {
            get
            {
                return m_buttons;
            }
        }

        private void button_Pressed(PadButtonView button)
        {
            bool isInterrupted = false;

            // In design mode, a right-button press opens a Copy and Paste menu instead of being
            // forwarded. Paste is enabled only when the clipboard holds the custom format.
            if (IsInDesignMode && Mouse.RightButton == MouseButtonState.Pressed)
            {
                var contextMenu = new ContextMenu();

                MenuItem menuItem = new MenuItem() { Header = "Copy" };
                menuItem.Click += (s, eventArgs) => { copy(button); };
                contextMenu.Items.Add(menuItem);

                menuItem = new MenuItem() { Header = "Paste" };
                menuItem.Click += (s, eventArgs) => { paste(button); };
                menuItem.IsEnabled = Clipboard.ContainsData(PAD_BUTTON_XML);
                contextMenu.Items.Add(menuItem);

                contextMenu.PlacementTarget = button;
                contextMenu.IsOpen = true;

                isInterrupted = true;                
            }

            if (isInterrupted == false && ButtonPressed != null)
                ButtonPressed(button);
        }

        private void PadView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if( this.IsVisible)
            {
                updateIsLockedWhenJustBeenVisible();

                // Restarting the stopwatch restarts every button's pulse phase from zero.
                m_refreshStopWatch.Restart();
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshStopWatch.Stop();
                m_refreshTimer.Stop();
            }
        }

        private void updateIsLockedWhenJustBeenVisible()
        {
            // The pad locks at once only when a password is set and there is no re-ask interval.
            // When there is an interval, the tick handler decides instead, and design mode never
            // locks.
            IsLocked = Password != string.Empty && !IsInDesignMode && AskPasswordAgainAfter == TimeSpan.Zero;
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Re-locks an unlocked pad once the time since the last correct entry exceeds
            // AskPasswordAgainAfter. For example, with a 5-minute interval, 301 seconds after
            // unlocking the next tick locks it.
            if( Password != string.Empty && !IsInDesignMode && AskPasswordAgainAfter != TimeSpan.Zero &&  IsLocked == false )
            {
                if(DateTime.Now - m_lastUnlockTime > AskPasswordAgainAfter)
                {
                    IsLocked = true;
                }
            }

            // Every button gets the same timestamp, so their pulses stay in phase.
            long ms = m_refreshStopWatch.ElapsedMilliseconds;
            foreach (var button in m_buttons)
            {
                button.refresh(ms);
            }
        }

        public event TextChangedHandler TextChanged;

        public string Text
        {
            get
            {
                return m_pad.Text;
            }
            set
            {
                m_pad.Text = value;
                if (TextChanged != null)
                    TextChanged(this);
            }
        }

        public string OSCOutAddr
        {
            get
            {
                return m_pad.OSCOutAddr;
            }
            set
            {
                m_pad.OSCOutAddr = value;
            }
        }

        public string OSCInAddr
        {
            get
            {
                return m_pad.OSCInAddr;
            }
            set
            {
                m_pad.OSCInAddr = value;
            }
        }

        public bool IsInDesignMode
        {
            get
            {
                return m_isInDesignMode;
            }
            set
            {
                m_isInDesignMode = value;
                // Design mode passes down to each button, and entering it unlocks the pad. Leaving
                // it re-checks the lock only while visible, because showing the view re-checks it
                // anyway.
                foreach (var button in m_buttons)
                {
                    button.IsInDesignMode = value;
                }

                if (m_isInDesignMode)
                    IsLocked = false;
                else if( this.IsVisible )
                    updateIsLockedWhenJustBeenVisible();
            }
        }

        public string Password
        {
            get
            {
                return m_pad.Password;
            }
            set
            {
                m_pad.Password = value;
            }
        }

        public TimeSpan AskPasswordAgainAfter
        {
            get
            {
                return m_pad.AskPasswordAgainAfter;
            }
            set
            {
                m_pad.AskPasswordAgainAfter = value;
            }
        }

        

        private void unlockPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The box is compared on every keystroke. A match unlocks the pad and restarts the
            // re-ask interval from now.
            if (Password == unlockPasswordBox.Password)
            {
                IsLocked = false;

                m_lastUnlockTime = DateTime.Now;
            }
        }

        /// <summary>
        /// The lock state is kept in the overlay's visibility rather than a field. Locking also
        /// disables the grid, so no button can be pressed underneath.
        /// </summary>
        private bool IsLocked
        {
            get
            {
                return padLockedBox.Visibility == Visibility.Visible;
            }
            set
            {
                padLockedBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                uniformGrid.IsEnabled = !value;

                if( value )
                {
                    // Clears the previous entry so the box starts empty each time the pad locks.
                    unlockPasswordBox.Password = "";
                    // Give focus when rendering is finished. Otherwise it doesn't work
                    this.Dispatcher.BeginInvoke( (Action)( () => { unlockPasswordBox.Focus(); } ) );
                }
            }
        }
    }
}
