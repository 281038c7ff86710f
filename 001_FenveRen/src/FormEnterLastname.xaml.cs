/*
 * Runs a full-screen window for typing a last name. The on-screen keyboard types into the
 * last-name text box, and closing the window calls Global.ShutDown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormEnterLastname.xaml
    /// </summary>
    public partial class FormEnterLastname : Window
    {
        public FormEnterLastname()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;
            softwareKeyboard.TextBoxThatAcceptsKeyboardOutput = lastnameTextbox;            
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This runs after the base close handling, with both shutdown flags passed as false.
            Global.ShutDown(false,false);
        }
    }
}
