/*
 * One pad control, which is a momentary or toggle button, a slider or a hue control, together with
 * its saved settings and runtime press state. Input code sets IsPressed, then evaluate must be
 * called repeatedly. Each call turns the raw press into IsActive, applying toggle, group-latch and
 * timeout rules, and a timeout ends only during an evaluate call. Value maps the result into the
 * range UnpressedValue to PressedValue. save writes optional attributes only when they differ from
 * their defaults, and load restores those defaults when the attributes are missing.
 */
using System;
using System.Xml;

namespace MeldeDor.Models
{
    public class PadButton
    {
        public enum EType
        {
            button = 0, slider = 1, hue = 2
        }

        public double PressedValue
        {
            get;
            set;
        } = 1;

        /// <summary>
        /// Default group, also kept by load when a grouped button has no "group" attribute.
        /// </summary>
        int m_group = 1;

        /// <summary>
        /// Position in 0..1 used by non-button types; Value clamps it into that range.
        /// </summary>
        public double PressedPosition
        {
            get;
            set;
        } = 1;

        System.Windows.Media.Color m_color = System.Windows.Media.Colors.Black;
        /// <summary>
        /// Measures how long a timed activation has lasted; used only when TimeoutSeconds is above
        /// zero.
        /// </summary>
        System.Diagnostics.Stopwatch m_pressedStart = new System.Diagnostics.Stopwatch();
        EType m_type;
        System.Windows.Input.Key m_shortcutKey;
        bool m_isGrouped;
        bool m_isToggle;
        int m_timeoutSeconds;
        string m_imagePath = "";
        /// <summary>
        /// IsPressed as of the previous evaluateButton call, used to detect a new press (rising
        /// edge).
        /// </summary>
        bool m_wasPressed;
        /// <summary>
        /// Result of the last evaluate call; exposed as IsActive.
        /// </summary>
        bool m_lastComputedPressed;
        HSL m_colorHSL;
        string m_id;
        string m_text = "";
        bool m_isPressed;
        bool m_isHidden;

        public void saveToParent(XmlNode parent)
        {
            XmlNode buttonNode = XmlHelpers.createChild(parent, "button");
            save(buttonNode);
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "id", ID);
            XmlHelpers.setAttribute(node, "type", Type.ToString());
            XmlHelpers.setAttribute(node, "text", Text);
            XmlHelpers.setAttribute(node, "unpressedValue", UnpressedValue);
            XmlHelpers.setAttribute(node, "pressedValue", PressedValue);
            // The active state is persisted only for buttons without a timeout; for timed buttons,
            // false is written.
            XmlHelpers.setAttribute(node, "lastComputedPressed", m_lastComputedPressed && TimeoutSeconds == 0);
            XmlHelpers.setAttribute(node, "pressedPosition", PressedPosition);
            if (Address != null)
            {
                XmlHelpers.setAttribute(node, "address", Address);
            }
            if (ImagePath != "")
            {
                XmlHelpers.setAttribute(node, "imagePath", ImagePath);
            }
            if (IsHidden)
            {
                XmlHelpers.setAttribute(node, "isHidden", IsHidden);
            }
            if (IsToggle)
            {
                XmlHelpers.setAttribute(node, "isToggle", IsToggle);
            }
            if (ShortcutKey != System.Windows.Input.Key.None)
            {
                XmlHelpers.setAttribute(node, "shortcutKey", ShortcutKey.ToString());
            }
            if (IsGrouped)
            {
                XmlHelpers.setAttribute(node, "isGrouped", IsGrouped);
                XmlHelpers.setAttribute(node, "group", Group);
            }
            if (TimeoutSeconds > 0)
            {
                XmlHelpers.setAttribute(node, "timeoutSeconds", TimeoutSeconds);
            }
        }

        public void load(XmlNode node, bool loadId = true)
        {
            if (loadId)
            {
                m_id = XmlHelpers.getMandatoryAttributeAsString(node, "id");
            }
            EType buttonType;
            // If parsing fails, TryParse leaves default(EType), which is button. The Type setter
            // raises TypeChanged only when the value actually changes.
            Enum.TryParse(XmlHelpers.getOptionalAttributeAsString(node, "type", EType.button.ToString()), out buttonType);
            Type = buttonType;
            Text = XmlHelpers.getMandatoryAttributeAsString(node, "text");
            // Read before TimeoutSeconds, which is set last, so its setter can start the timer for
            // a restored active state.
            m_lastComputedPressed = XmlHelpers.getOptionalAttributeAsBool(node, "lastComputedPressed", false);
            Address = XmlHelpers.getOptionalAttributeAsString(node, "address", null);
            UnpressedValue = XmlHelpers.getOptionalAttributeAsDouble(node, "unpressedValue", 0);
            PressedValue = XmlHelpers.getOptionalAttributeAsDouble(node, "pressedValue", 1);
            PressedPosition = XmlHelpers.getOptionalAttributeAsDouble(node, "pressedPosition", 1);
            ImagePath = XmlHelpers.getOptionalAttributeAsString(node, "imagePath", "");
            IsHidden = XmlHelpers.getOptionalAttributeAsBool(node, "isHidden", false);
            IsToggle = XmlHelpers.getOptionalAttributeAsBool(node, "isToggle", false);
            IsGrouped = XmlHelpers.getOptionalAttributeAsBool(node, "isGrouped", false);
            string shortcutKey = XmlHelpers.getOptionalAttributeAsString(node, "shortcutKey", "");
            if (shortcutKey != "")
            {
                // A name that does not parse leaves m_shortcutKey at the enum's default value,
                // Key.None.
                Enum.TryParse(shortcutKey, out m_shortcutKey);
            }
            if (IsGrouped)
            {
                // The group is read only for grouped buttons; otherwise Group keeps its current
                // value.
                Group = XmlHelpers.getOptionalAttributeAsInt(node, "group", Group);
            }
            TimeoutSeconds = XmlHelpers.getOptionalAttributeAsInt(node, "timeoutSeconds", 0);
        }

        public PadButton(string id)
        {
            m_id = id;
        }

        public string ID
        {
            get
            {
                return m_id;
            }
        }

        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
            }
        }

        public event EventHandler TypeChanged;

        public EType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                if (m_type == value)
                {
                    return;
                }
                m_type = value;
                TypeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public System.Windows.Input.Key ShortcutKey
        {
            get
            {
                return m_shortcutKey;
            }
            set
            {
                m_shortcutKey = value;
            }
        }

        public string ImagePath
        {
            get
            {
                return m_imagePath;
            }
            set
            {
                m_imagePath = value;
            }
        }

        public string Address
        {
            get;
            set;
        }

        public double UnpressedValue
        {
            get;
            set;
        }

        public bool IsHidden
        {
            get
            {
                return m_isHidden;
            }
            set
            {
                m_isHidden = value;
            }
        }

        public bool IsGrouped
        {
            get
            {
                return m_isGrouped;
            }
            set
            {
                m_isGrouped = value;
            }
        }

        public int Group
        {
            get
            {
                return m_group;
            }

            set
            {
                m_group = value;
            }
        }

        public bool IsToggle
        {
            get
            {
                return m_isToggle;
            }
            set
            {
                m_isToggle = value;
            }
        }

        public bool IsPressed
        {
            get
            {
                return m_isPressed;
            }
            set
            {
                m_isPressed = value;
            }
        }

        public int TimeoutSeconds
        {
            get
            {
                return m_timeoutSeconds;
            }
            // Zero stops and clears the timer. A positive value starts the timer only if the
            // button is currently active. Start does not reset the stopwatch, so elapsed time
            // accumulated earlier is kept.
            set
            {
                m_timeoutSeconds = value;
                if (m_timeoutSeconds == 0)
                {
                    m_pressedStart.Reset();
                    return;
                }
                if (m_lastComputedPressed)
                {
                    m_pressedStart.Start();
                }
            }
        }

        public double ElapsedSeconds
        {
            get
            {
                // Whole milliseconds as seconds; 2500 ms gives 2.5.
                return m_pressedStart.ElapsedMilliseconds / 1000.0;
            }
        }

        /// <summary>
        /// Clears the press, the active state and the timer, but leaves m_wasPressed, so the next
        /// evaluate still sees the previous raw press.
        /// </summary>
        public void forceNotPressed()
        {
            m_isPressed = false;
            m_lastComputedPressed = false;
            m_pressedStart.Reset();
        }

        public bool IsActive
        {
            get
            {
                return m_lastComputedPressed;
            }
        }

        /// <summary>
        /// Buttons switch between the two values by IsActive, while other types ignore IsActive and
        /// interpolate by position. With UnpressedValue 0 and PressedValue 255, position 0.5 gives
        /// 127.5, and position 1.4 is clamped to 1, giving 255.
        /// </summary>
        public double Value
        {
            get
            {
                if (Type == EType.button)
                {
                    if (IsActive)
                    {
                        return PressedValue;
                    }
                    return UnpressedValue;
                }
                else
                {
                    return scale(PressedPosition, 0, 1, UnpressedValue, PressedValue);
                }
            }
        }

        /// <summary>
        /// Clamps value into [min, max] and maps it linearly onto [toMin, toMax]. The target may
        /// run backwards: 0.25 from 0..1 onto 10..0 gives 7.5.
        /// </summary>
        public static double scale(double value, double min, double max, double toMin, double toMax)
        {
            var restrainedValue = restrainValue(value, min, max);
            return ((restrainedValue - min) / (max - min)) * (toMax - toMin) + toMin;
        }

        public static double restrainValue(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        public void evaluate()
        {
            if (Type == EType.button)
            {
                evaluateButton();
                return;
            }
            evaluateSlider();
        }

        /// <summary>
        /// An ungrouped slider or hue control is never active. A grouped one becomes active on any
        /// press and stays active until forceNotPressed. m_wasPressed is cleared so edge detection
        /// starts fresh if the type changes to button.
        /// </summary>
        void evaluateSlider()
        {
            bool nextLastComputedPressed = false;
            if (m_isGrouped)
            {
                nextLastComputedPressed = m_isPressed || m_lastComputedPressed;
            }

            m_lastComputedPressed = nextLastComputedPressed;
            m_wasPressed = false;
        }
		
        /// <summary>
        /// A momentary button follows IsPressed. A toggle flips only on a rising edge, so holding
        /// the press does not flip it again. Grouped buttons that are not toggles latch on like
        /// grouped sliders. Toggle takes precedence over grouping.
        /// </summary>
        void evaluateButton()
        {
            bool nextLastComputedPressed = m_isPressed;
            if (m_isToggle)
            {
                nextLastComputedPressed = m_lastComputedPressed;
                if (m_isPressed && !m_wasPressed)
                {
                    nextLastComputedPressed = !m_lastComputedPressed;
                }
            }
            else if (m_isGrouped)
            {
                nextLastComputedPressed = m_isPressed || m_lastComputedPressed;
            }
			
            // With TimeoutSeconds 5, a press starts the timer, and the button stays active after
            // release while the timer runs. The first evaluate after more than 5 seconds
            // deactivates it. A new press while the timer runs resets it and yields false, so the
            // second press cancels the activation instead of extending it.
            if (TimeoutSeconds > 0)
            {
                // we are using the timeout
                // if we are running and get a new pressed, reset
                if (m_isPressed && !m_wasPressed && m_pressedStart.IsRunning)
                {
                    m_pressedStart.Reset();
                    nextLastComputedPressed = false;
                }
                // if we are not running and get a new pressed, start
                if (nextLastComputedPressed && !m_lastComputedPressed)
                {
                    m_pressedStart.Reset();
                    m_pressedStart.Start();
                }
                // if we are running, keep lastComputedPressed true
                if (m_pressedStart.IsRunning)
                {
                    nextLastComputedPressed = true;
                }

                // if we reached the timeout, stop
                if (nextLastComputedPressed && ElapsedSeconds > TimeoutSeconds)
                {
                    nextLastComputedPressed = false;
                    m_pressedStart.Reset();
                }
            }
            m_lastComputedPressed = nextLastComputedPressed;
            // Stored for the next call's rising-edge tests.
            m_wasPressed = m_isPressed;
        }

        public HSL ColorHSL
        {
            get
            {
                return m_colorHSL;
            }
            set
            {
                // Color is derived here from the HSL value through RGB, so the two stay in step
                // whenever ColorHSL is set.
                m_colorHSL = value;
                RGB rgb = new RGB();
                ColorConverter.HSL2RGB(value, rgb);
                m_color = System.Windows.Media.Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue);
            }
        }

        public System.Windows.Media.Color Color
        {
            get
            {
                return m_color;
            }
            private set
            {
                m_color = value;
            }
        }
    }
}
