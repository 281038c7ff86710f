using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Forms;

namespace FenveRen
{
    public partial class FormLogin : Window
    {
        private bool m_useGuestAccount = false;

        public FormLogin()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;

            myParagraph.MouseDown += myParagraph_MouseDown;
            myParagraph.MouseEnter += myParagraph_MouseEnter;
            this.KeyDown += new System.Windows.Input.KeyEventHandler(FormLogin_KeyDown);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Toggling Topmost on and then off brings the maximized window to the front without
            // leaving it pinned above other windows.
            this.Topmost = true;
            this.Topmost = false;
        }


        private void myParagraph_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Forces the arrow cursor over the paragraph, which sits inside a RichTextBox.
            myParagraph.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void myParagraph_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void promptDocument_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the MouseDown does not bubble on to myParagraph, whose handler
            // would close the closed window again. The flag is set before Close so
            // UseGuestAccount already holds it once the window has closed.
            e.Handled = true;
            m_useGuestAccount = true;
            this.Close();
        }

        private void FormLogin_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //QUIT FENVEREN - Ctrl + Q
            if (e.Key == System.Windows.Input.Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Global.ShutDown(true, false);
            }


            //SHOW DEBUG WINDOW - Ctrl + Tilde
            if (e.Key == System.Windows.Input.Key.Oem3 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Global.DebugForm.Show();
            }


            //Close the window if it is not the escape key and we are holding
            //down Control (so FenveRen has not quit) or just pressed the tilde (to view the 
            //debug window).
            if (   (e.Key != System.Windows.Input.Key.LeftCtrl && 
                    e.Key != System.Windows.Input.Key.RightCtrl && 
                    e.Key != System.Windows.Input.Key.Oem3))
            {
                // Any key except Ctrl or tilde closes the prompt. Holding Ctrl alone keeps it open
                // so the Ctrl+Q and Ctrl+tilde chords can be finished.
                this.Close();
            }
        }


        private void Window_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void TextButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public bool UseGuestAccount
        {
            get
            {
                return m_useGuestAccount;
            }
            set
            {
                m_useGuestAccount = value;
            }
        }

        private void Viewbox_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marks the MouseDown handled so it does not bubble on to the parent elements.
            e.Handled = true;

            DialogPrompt prompt = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")),
                "Are you sure you want to quit FenveRen?");

            prompt.ShowDialog();   
            System.Windows.Forms.Application.DoEvents();
            // Only a yes answer shuts down. Any other answer leaves the sign-in prompt open.
            if (prompt.AnswerToPromptIsYes)
            {
                Global.Log("USERCMD: User clicked the ShutDown icon in the multi-user login screen.", false);
                Global.ShutDown(true, true);    
            }
        }
    }
}
