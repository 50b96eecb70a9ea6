/*
 * Shows one pad cell bound to a PadButton model and keeps the two in step. Mouse, touch and
 * keyboard shortcut presses all go through onPressed and onUnPressed, which set IsPressed on the
 * model, dim the glass overlay and raise Pressed. Each property setter writes to the model and
 * updates the matching visuals together, and setButton replays those setters to rebind the view.
 * The owner calls refresh repeatedly, and refresh pulls colour, slider value, timer progress and
 * shortcut state from the model.
 */
using MeldeDor.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MeldeDor.Views
{
    public partial class PadButtonView : UserControl
    {
        public delegate void PressedHandler(PadButtonView button);

        /// <summary>
        /// These brushes are frozen in the static constructor, so one instance is shared by every
        /// view and never changes.
        /// </summary>
        static readonly SolidColorBrush m_transparentBrush;
        static readonly SolidColorBrush m_sliderBrush;

        /// <summary>
        /// This brush is not frozen because refresh rewrites its Color on every call, and it is the
        /// live background of colorBorder.
        /// </summary>
        private SolidColorBrush m_borderBrush;
        private bool m_isInDesignMode;

        /// <summary>
        /// Holds the shortcut key state from the previous refresh, so that the poll only releases
        /// presses the key itself caused.
        /// </summary>
        private bool m_wasShortcutKeyDown;

        private PadButton m_button;

        static PadButtonView()
        {
            m_transparentBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            m_transparentBrush.Freeze();
            m_sliderBrush = new SolidColorBrush(Color.FromArgb(100, 200, 200, 200));
            m_sliderBrush.Freeze();
        }

        public PadButtonView(PadButton button)
        {
            InitializeComponent();

            m_borderBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));

            // The helper is not stored, because the slider's event subscriptions keep it alive as
            // long as the slider exists.
            new SliderMoveThumbAndTouch(slider);

            colorBorder.Background = m_borderBrush;

            // This runs after InitializeComponent because every setter it calls writes to named
            // controls.
            setButton(button);


            this.button.ClickMode = System.Windows.Controls.ClickMode.Press;

            this.PreviewMouseDown += button_PreviewMouseDown;
            this.PreviewMouseUp += button_PreviewMouseUp;
            this.PreviewTouchDown += button_PreviewTouchDown;
            this.PreviewTouchUp += button_PreviewTouchUp;
            this.TouchLeave += button_TouchLeave;
            this.MouseLeave += Button_MouseLeave;
            this.PreviewTouchMove += button_PreviewTouchMove;

            slider.ValueChanged += SliderPosition_ValueChanged;
        }

        private void SliderPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Maps the slider's 0 to 100 range onto the model's 0 to 1 scale, so a slider value of
            // 75 becomes 0.75.
            m_button.PressedPosition = e.NewValue / 100;
        }

        public PadButton Button
        {
            get
            {
                return m_button;
            }
        }

        /// <summary>
        /// The model is stored first because each setter below writes back into it. Setting
        /// slider.Value raises ValueChanged, which writes the same position back to the model.
        /// </summary>
        public void setButton(PadButton button)
        {
            m_button = button;
            
            Text = m_button.Text;
            ButtonType = m_button.Type;
            ImagePath = m_button.ImagePath;
            IsHidden = m_button.IsHidden;
            slider.Value = m_button.PressedPosition * 100;
        }


        public event PressedHandler Pressed;

        /// <summary>
        /// A finger sliding onto the cell presses it. The IsPressed check stops a Pressed event
        /// from being raised on every move.
        /// </summary>
        private void button_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if ( !m_button.IsPressed )
                onPressed();
        }

        private void button_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            onPressed();
        }

        private void button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            onPressed();
        }

        private void button_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            onUnPressed();
        }

        private void button_TouchLeave(object sender, TouchEventArgs e)
        {
            onUnPressed();
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            onUnPressed();
        }

        private void button_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            onUnPressed();
        }

        /// <summary>
        /// Pressed is raised on every call, so the touch-move and shortcut paths check IsPressed
        /// first to raise it only once per press.
        /// </summary>
        private void onPressed()
        {
            m_button.IsPressed = true;

        glassBorder.Opacity = 0.3;

            if (Pressed != null)
                Pressed(this);
        }

        /// <summary>
        /// No event is raised here. Because leaving the cell also counts as release, dragging off a
        /// held cell ends the press.
        /// </summary>
        private void onUnPressed()
        {
            m_button.IsPressed = false;

        glassBorder.Opacity = 1;
        }

        public string ID
        {
            get
            {
                return m_button.ID;
            }
        }

        public string Address
        {
            get
            {
                return m_button.Address;
            }
            set
            {
                m_button.Address = value;
            }
        }

        public double UnpressedValue
        {
            get
            {
                return m_button.UnpressedValue;
            }
            set
            {
                m_button.UnpressedValue = value;
            }
        }


        public double PressedValue
        {
            get
            {
                return m_button.PressedValue;
            }
            set
            {
                m_button.PressedValue = value;
            }
        }


        public bool IsGrouped
        {
            get
            {
                return m_button.IsGrouped;
            }
            set
            {
                m_button.IsGrouped = value;
            }
        }

        public int Group
        {
            get
            {
                return m_button.Group;
            }
            set
            {
                m_button.Group = value;
            }
        }

        public bool IsToggle
        {
            get
            {
                return m_button.IsToggle;
            }
            set
            {
                m_button.IsToggle = value;
            }
        }

        public Key ShortcutKey
        {
            get
            {
                return m_button.ShortcutKey;
            }
            set
            {
                m_button.ShortcutKey = value;
            }
        }

        public int TimeoutSeconds
        {
            get
            {
                return m_button.TimeoutSeconds;
            }
            set
            {
                m_button.TimeoutSeconds = value;
            }
        }

        public double ElapsedSeconds
        {
            get
            {
                return m_button.ElapsedSeconds;
            }
        }

        public string Text
        {
            get
            {
                return m_button.Text;
            }
            set
            {
                text.Text = value;
                m_button.Text = value;
                // The caption strip collapses when the text is empty or only whitespace, so it
                // does not cover the image.
                textBorder.Visibility = value.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public PadButton.EType ButtonType
        {
            get
            {
                return m_button.Type;
            }
            set
            {
                m_button.Type = value;

                bool isButton = m_button.Type == PadButton.EType.button;
                bool isSlider = m_button.Type == PadButton.EType.slider;
                bool isHue = m_button.Type == PadButton.EType.hue;

                // Slider and hue share the slider container, but only hue shows the hue image,
                // only slider shows the number, and only a plain button gets the glass overlay.
                sliderContainer.Visibility = boolToVisibility(isSlider || isHue);
                hueImage.Visibility = boolToVisibility(isHue);
                sliderTextValue.Visibility = boolToVisibility(isSlider);
                glassBorder.Visibility = boolToVisibility(isButton);

                if (isSlider)
                {
                    slider.Foreground = m_sliderBrush;
                }
                else if ( isHue )
                {
                    // A transparent track lets the hue image show through. For a plain button the
                    // foreground is left unchanged.
                    slider.Foreground = m_transparentBrush;
                }
            }
        }

        private Visibility boolToVisibility(bool isVisible)
        {
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public string ImagePath
        {
            get
            {
                return m_button.ImagePath;
            }
            set
            {
                try
                {
                    // A relative or malformed path makes the Uri constructor throw. The catch then
                    // clears the image and the path is not stored in the model.
                    if (value != "")
                    {
                        BitmapImage myBitmapImage = new BitmapImage();
                        myBitmapImage.BeginInit();
                        myBitmapImage.UriSource = new Uri(value);
                        myBitmapImage.CreateOptions = BitmapCreateOptions.DelayCreation;
                        // The image is decoded at 400 pixels wide with its aspect ratio kept,
                        // which bounds memory for large source files.
                        myBitmapImage.DecodePixelWidth = 400;
                        myBitmapImage.EndInit();
                        myBitmapImage.Freeze();
                        image.Source = myBitmapImage;
                    }
                    else
                    {
                        image.Source = null;
                    }

                    m_button.ImagePath = value;
                }
                catch
                {
                    image.Source = null;
                }

            }
        }

        public bool IsHidden
        {
            get
            {
                return m_button.IsHidden;
            }
            set
            {
                m_button.IsHidden = value;

                // In design mode, hidden cells stay at 20% opacity so they can still be selected.
                // At run time they use Hidden rather than Collapsed, so the cell keeps its layout
                // space.
                if (m_isInDesignMode)
                {
                    this.Opacity = IsHidden ? 0.2 : 1;
                    this.Visibility = Visibility.Visible;
                }
                else
                {
                    this.Opacity = 1;
                    this.Visibility = IsHidden ? Visibility.Hidden : Visibility.Visible;
                }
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
                // Assigning IsHidden to itself reapplies the visibility rules for the new mode.
                IsHidden = IsHidden;

                if (!m_isInDesignMode)
                    IsSelectedDesignMode = false;
            }
        }

        public bool IsSelectedDesignMode
        {
            get
            {
                return designSelectedBorder.Visibility == Visibility.Visible;
            }
            set
            {
                // The selection border can only show in design mode, so setting this to true
                // outside design mode still leaves it collapsed.
                designSelectedBorder.Visibility = value && IsInDesignMode ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void refresh(long timeMs)
        {
            // The model colour is copied into the brush only when it differs. This also restores
            // the colour after the pulse below overwrote it on the previous call.
            if (m_button.Color != m_borderBrush.Color)
            {
                m_borderBrush.Color = m_button.Color;
            }

            // Active buttons without an HSL colour get a fixed colour whose alpha pulses instead
            // of the model colour.
            if( m_button.IsActive && m_button.ColorHSL == null)
            {
                // The pulse repeats 2.5 times a second. At 100 ms the sine is 1, which gives alpha
                // 255. At 300 ms the sine is -1, so anim is clamped to 0.3 and alpha becomes 76.
                double anim = (Math.Sin(2.5*timeMs/1000.0*2*Math.PI)+1)/2;
                anim = Math.Max(0.3, anim);
                m_borderBrush.Color = Color.FromArgb((byte)(anim*255), 0, 159, 223);
            }

            if (m_button.Type == PadButton.EType.slider)
            {
                sliderTextValue.Text = String.Format("{0:0.0}", m_button.Value);
            }

            // The bar shows only for an active plain button with a positive timeout. For example,
            // 3 of 10 seconds elapsed gives 30.
            if (m_button.Type == PadButton.EType.button && m_button.IsActive == true && m_button.TimeoutSeconds > 0)
            {
                timerProgress.Value = m_button.ElapsedSeconds/m_button.TimeoutSeconds * 100;
                timerProgress.Visibility = Visibility.Visible;
            }
            else
            {
                timerProgress.Visibility = Visibility.Collapsed;
            }

            if (!IsInDesignMode) // Disable keyboard shortcut needs in design mode (F2 will launch design slider windows for instance)
            {
                // The key is polled on each refresh rather than handled as an event, and it counts
                // only while the main window is active.
                bool isShortcutKeyPressed = m_button.ShortcutKey != Key.None && Keyboard.IsKeyDown(m_button.ShortcutKey) && Application.Current.MainWindow.IsActive;
                if( isShortcutKeyPressed)
                {
                    // The key only presses when the button is not already pressed, so holding the
                    // key raises Pressed once.
                    if (m_button.IsPressed == false)
                    {
                        onPressed();
                    }
                }
                else if( m_wasShortcutKeyDown && m_button.IsPressed)
                {
                    // The key only releases when it was down on the previous call, so a press made
                    // by mouse or touch is not ended by this poll.
                    onUnPressed();
                }

                m_wasShortcutKeyDown = isShortcutKeyPressed;
            }
        }

        /// <summary>
        /// Makes the vertical slider follow the pointer directly: a click jumps the thumb to the
        /// point, a held left button entering the thumb starts a drag, and a touch sets the value
        /// from the finger's height.
        /// </summary>
        public class SliderMoveThumbAndTouch
        {
            private Slider m_slider;

            public SliderMoveThumbAndTouch(Slider slider)
            {
                m_slider = slider;
                // The template is applied first so that PART_Track exists to be found below.
                slider.ApplyTemplate();
                slider.IsMoveToPointEnabled = true;

                // add the event handler also on the thumb itself.
                (slider.Template.FindName("PART_Track", slider) as System.Windows.Controls.Primitives.Track).Thumb.MouseEnter += Thumb_MouseEnter;
                slider.TouchDown += Slider_TouchDown;
                slider.TouchMove += Slider_TouchMove;
            }

            private void Slider_TouchMove(object sender, TouchEventArgs e)
            {
                updateSliderValueWithTouch(e);
            }

            private void Slider_TouchDown(object sender, TouchEventArgs e)
            {
                updateSliderValueWithTouch(e);
            }

            private void updateSliderValueWithTouch(TouchEventArgs e)
            {
                // The top of the slider maps to Maximum. With a 0 to 100 range and a height of
                // 200, a touch at y 50 gives 100 - 50/200*100 = 75. Marking the event handled
                // stops it from routing further.
                m_slider.Value = m_slider.Maximum - e.GetTouchPoint(m_slider).Position.Y / m_slider.RenderSize.Height * (m_slider.Maximum - m_slider.Minimum);
                e.Handled = true;
            }

            private void Thumb_MouseEnter(object sender, MouseEventArgs e)
            {
                // Raises a synthetic left-button-down on the thumb so the thumb starts its own
                // drag. The capture check skips this when a drag is already under way.
                if (e.LeftButton == MouseButtonState.Pressed && e.MouseDevice.Captured == null) // left button is down while entering => drag.
                {
                    var eArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
                    eArgs.RoutedEvent = MouseLeftButtonDownEvent;
                    (sender as System.Windows.Controls.Primitives.Thumb).RaiseEvent(eArgs);
                }
            }
        }
    }
}
