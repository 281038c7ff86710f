using System;
using System.Windows;
using System.Windows.Controls;

namespace FenveRen.Keyboards
{
    /// <summary>
    /// An on-screen keyboard made of TextButtons, one row of keys for each string a subclass gives
    /// to InitTextButtons. A key types its letter into TextBoxThatAcceptsKeyboardOutput and then
    /// raises MyButtonMouseDownThatRepeatsWhenHeldDown2; holding the key down repeats both.
    /// </summary>
    public abstract class AbstractKeyboard : UserControl
    {
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDown2Event = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AbstractKeyboard));

        private TextBox m_textBoxThatAcceptsKeyboardOutput = null;
        private bool m_capitalizeFirstLetter = false;
        private StackPanel m_rows = new StackPanel();

        public AbstractKeyboard()
        {
            m_rows.HorizontalAlignment = HorizontalAlignment.Center;
            m_rows.VerticalAlignment = VerticalAlignment.Center;
            this.Content = m_rows;
        }

        /// <summary>
        /// One key per letter, one centred row per string; an empty string gives no row. With
        /// capitalizeFirstLetter the first letter typed into an empty text box is upper case, as
        /// in a name. With addBackspaceKey the last row ends in a key that removes the last letter.
        /// </summary>
        protected void InitTextButtons(string row1, string row2, string row3, string row4, bool capitalizeFirstLetter, bool addBackspaceKey)
        {
            m_capitalizeFirstLetter = capitalizeFirstLetter;
            m_rows.Children.Clear();

            StackPanel row = null;
            foreach (string letters in new string[] { row1, row2, row3, row4 })
            {
                if (letters == null || letters == "")
                {
                    continue;
                }
                row = new StackPanel();
                row.Orientation = Orientation.Horizontal;
                row.HorizontalAlignment = HorizontalAlignment.Center;
                foreach (char letter in letters)
                {
                    row.Children.Add(CreateKey(letter.ToString(), letter.ToString()));
                }
                m_rows.Children.Add(row);
            }

            // The backspace key carries an empty letter.
            if (addBackspaceKey && row != null)
            {
                TextButton backspaceKey = CreateKey("Back", "");
                backspaceKey.Width = backspaceKey.Width * 2;
                row.Children.Add(backspaceKey);
            }
        }

        private TextButton CreateKey(string text, string letter)
        {
            // Sized for a 768 pixel high screen and scaled like the other screens.
            TextButton key = new TextButton();
            key.MyText = text;
            key.StringData = letter;
            key.Width = 70 * Global.ScaleHeightFactor();
            key.Height = 70 * Global.ScaleHeightFactor();
            key.Margin = new Thickness(3);
            key.MyButtonMouseDownThatRepeatsWhenHeldDown += new RoutedEventHandler(key_MyButtonMouseDownThatRepeatsWhenHeldDown);
            return key;
        }

        void key_MyButtonMouseDownThatRepeatsWhenHeldDown(object sender, RoutedEventArgs e)
        {
            TextButton key = (TextButton)sender;

            // The letter goes in before the event is raised, so a listener that closes its window
            // on the key finds the text box already updated.
            if (m_textBoxThatAcceptsKeyboardOutput != null)
            {
                string text = m_textBoxThatAcceptsKeyboardOutput.Text;
                if (key.StringData == "")
                {
                    if (text.Length > 0)
                    {
                        m_textBoxThatAcceptsKeyboardOutput.Text = text.Substring(0, text.Length - 1);
                    }
                }
                else if (m_capitalizeFirstLetter && text == "")
                {
                    m_textBoxThatAcceptsKeyboardOutput.Text = key.StringData.ToUpper();
                }
                else
                {
                    m_textBoxThatAcceptsKeyboardOutput.Text = text + key.StringData;
                }
            }

            RoutedEventArgs newEventArgs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDown2Event);
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// May be null; the keys then only raise MyButtonMouseDownThatRepeatsWhenHeldDown2.
        /// </summary>
        public TextBox TextBoxThatAcceptsKeyboardOutput
        {
            get { return m_textBoxThatAcceptsKeyboardOutput; }
            set { m_textBoxThatAcceptsKeyboardOutput = value; }
        }

        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown2
        {
            add { AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDown2Event, value); }
            remove { RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDown2Event, value); }
        }
    }
}
