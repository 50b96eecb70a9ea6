/*
 * A page of NB_COLS by NB_ROWS buttons with a title, image, OSC input and output addresses, and an
 * optional password. It is saved to and loaded from an XML "pad" element. load replaces the button
 * list with whatever the "buttons" element contains, so after loading, the count follows the file
 * rather than the grid size. Setting Text raises TextChanged, including during load.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MeldeDor.Models
{
    public class Pad
    {
        public string Password
        {
            get;
            set;
        } = string.Empty;

        /// <summary>
        /// Zero by default; saved and loaded as a number of seconds, such as 90 for a minute and a
        /// half.
        /// </summary>
        public TimeSpan AskPasswordAgainAfter
        {
            get;
            set;
        } = TimeSpan.Zero;

        public delegate void TextChangedHandler(Pad pad);

        string m_imagePath = "";
        List<PadButton> m_buttons = new List<PadButton>();
        string m_text = "Page";
        string m_oscOutAddr = "";
        string m_oscInAddr = "";
        public const int NB_COLS = 8, NB_ROWS = 5;

        public Pad()
        {
            // Creates 8*5 = 40 buttons with IDs "0" to "39".
            for (int i = 0, iend = NB_COLS * NB_ROWS; i < iend; ++i)
            {
                PadButton button = new PadButton(i.ToString());
                m_buttons.Add(button);
            }
        }

        public void save(XmlNode parent)
        {
            XmlNode parentNode = XmlHelpers.createChild(parent, "pad");

            // A blank or whitespace-only title is written as "No Name", while the in-memory Text
            // stays unchanged.
            XmlHelpers.setAttribute(parentNode, "text", Text.Trim().Length > 0 ? Text : "No Name");
            XmlHelpers.setAttribute(parentNode, "oscInAddr", OSCInAddr);
            XmlHelpers.setAttribute(parentNode, "oscOutAddr", OSCOutAddr);
            // An empty image path is not written; on load, a missing attribute keeps the current
            // path.
            if (ImagePath != "")
            {
                XmlHelpers.setAttribute(parentNode, "imagePath", ImagePath);
            }
            XmlHelpers.setAttribute(parentNode, "password", Password);
            XmlHelpers.setAttribute(parentNode, "askPasswordAgainAfterSeconds", AskPasswordAgainAfter.TotalSeconds);

            XmlNode buttonsNode = XmlHelpers.createChild(parentNode, "buttons");
            foreach (PadButton button in m_buttons)
            {
                button.saveToParent(buttonsNode);
            }
        }

        public void load(XmlNode node)
        {
            Text = XmlHelpers.getMandatoryAttributeAsString(node, "text");
            OSCInAddr = XmlHelpers.getMandatoryAttributeAsString(node, "oscInAddr");
            OSCOutAddr = XmlHelpers.getMandatoryAttributeAsString(node, "oscOutAddr");
            // An output address beginning with "/lj/osc/", such as "/lj/osc/pad1", is replaced by
            // "/lj/osc".
            if (OSCOutAddr.StartsWith(OSCInput.OSC_ADDRESS_PREFIX))
            {
                OSCOutAddr = "/lj/osc";
            }
            ImagePath = XmlHelpers.getOptionalAttributeAsString(node, "imagePath", ImagePath);
            Password = XmlHelpers.getOptionalAttributeAsString(node, "password", string.Empty);
            AskPasswordAgainAfter = TimeSpan.FromSeconds(XmlHelpers.getOptionalAttributeAsDouble(node, "askPasswordAgainAfterSeconds", 0));

            XmlNode buttonsNode = XmlHelpers.getMandatoryChild(node, "buttons");

            List<PadButton> buttonList = new List<PadButton>();
            int index = 0;
            // Every child node becomes a button. button.load reads the mandatory "id" attribute,
            // which replaces the index-based ID given here.
            foreach (XmlNode buttonNode in buttonsNode.ChildNodes)
            {
                PadButton button = new PadButton(index.ToString());
                button.load(buttonNode);
                buttonList.Add(button);

                index++;
            }

            // Assigned only after every button loaded. If a button throws, the old buttons stay,
            // although the pad attributes above have already changed.
            m_buttons = buttonList;
        }

        public List<PadButton> Buttons
        {
            get
            {
                // Returns the live list, not a copy.
                return m_buttons;
            }
        }

        public event TextChangedHandler TextChanged;

        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
                if (TextChanged != null)
                {
                    TextChanged(this);
                }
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

        public string OSCOutAddr
        {
            get
            {
                return m_oscOutAddr;
            }
            set
            {
                m_oscOutAddr = value;
            }
        }

        public string OSCInAddr
        {
            get
            {
                return m_oscInAddr;
            }
            set
            {
                m_oscInAddr = value;
            }
        }
    }
}
