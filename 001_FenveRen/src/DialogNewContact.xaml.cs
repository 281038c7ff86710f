/*
 * Collects an email address for a new contact in a maximized window. Pressing OK or Return checks
 * the address with Tools.isEmail. For a valid address, the user is asked for a name until one is
 * given, the contact is added to the current user's data or looked up if it already exists, and a
 * prompt offers to write to that person. The window then closes and the contacts form scrolls to
 * the address. For an invalid address, a prompt either returns here for another try or closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for DialogNewContact.xaml
    /// </summary>
    public partial class DialogNewContact : Window
    {
        /// <summary>
        /// Has a single value, so the switch in updateDialog has only one case to take.
        /// </summary>
        private enum NewContactState
        {
            DEFAULT_STATE
        }

        /// <summary>
        /// Set from the text box on every submit, before validation, so it holds the last entered
        /// text even when that text was rejected.
        /// </summary>
        public string newContactEmail;

        private NewContactState dialogState;

        public DialogNewContact()
        {
            // Must run before updateDialog, which reads the inlines of textQuestion that the XAML
            // loader creates.
            this.InitializeComponent();

            this.WindowState = WindowState.Maximized;

            updateDialog();
        }

        /// <summary>
        /// Looks through the inlines of textQuestion for one named "Error", clears its text and
        /// gives it the DefaultTextColor resource brush. The done flag stops the scan at the first
        /// match. If no inline has that name, nothing changes.
        /// </summary>
        private void updateDialog()
        {
            bool done = false;
            Run run;
            switch (dialogState)
            {
                case (NewContactState.DEFAULT_STATE):
                    {
                        foreach (Inline il in this.textQuestion.Inlines)
                        {
                            string name = il.Name;
                            switch (name)
                            {
                                case "Error":
                                    // The inline named "Error" is cast to Run, so it must be a Run
                                    // in the markup.
                                    run = (Run)il;
                                    run.Text = "";
                                    run.Foreground = (System.Windows.Media.Brush)this.FindResource("DefaultTextColor");
                                    done = true;
                                    break;
                            }
                            if (done)
                            {
                                break;
                            }
                        }
                        break;
                    }
            }
        }

        private void processNewContactEntered()
        {
            newContactEmail = this.textBoxEmail.Text;
            if (Tools.isEmail(newContactEmail))
            {
                string contactname = "";
                // Hides this window's content while the follow-up dialogs are shown on top of it.
                mainGrid.Visibility = Visibility.Hidden;

                // Each pass builds a new name prompt, and the loop repeats while the answer is
                // empty. A blank submission therefore just shows the prompt again, and there is no
                // way past this step without typing something.
                do
                {
                    DialogSingleTextInput dsti = new DialogSingleTextInput(new System.Windows.Media.Imaging.BitmapImage(new Uri(Global.CurrentProgramPath + "Data\\Graphics\\UnknownContact.png")), "Please type this person's Full Name", "Done");
                    dsti.ShowDialog();
                    contactname = dsti.Answer;
                }
                while (contactname == "");

                bool shareIdentity = true;
                // Addresses carrying the FenveRen email suffix are added without sharing identity.
                if (Emails.URLContainsFenveRenEmailSuffix(newContactEmail))
                {
                    shareIdentity = false;
                }
                Contact NewContact;
                UserData ud = Global.CurrentUserData;
                // A true result takes the new-contact path. On false, the else branch treats the
                // address as an existing contact and looks it up by email instead.
                bool contactAdded = Contact.AddNewContact(contactname, newContactEmail, "", true, shareIdentity, out NewContact, ref ud, false, true, null);
                if (contactAdded == true)
                {
                    ud.SetNewContactAdditionToIgnore(newContactEmail);

                    // The greeting shows the typed name and falls back to the email address when
                    // the name is empty.
                    string writeToName = contactname;
                    if (writeToName == "")
                        writeToName = newContactEmail;
                    DialogPrompt dp = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")),
                        "Do you want to write an email to " + writeToName + "?");
                    dp.ShowDialog();
                    if (dp.AnswerToPromptIsYes == true)
                    {
                        mainGrid.Visibility = Visibility.Hidden;
                        FormTypeOrVoicemail sendhelper = new FormTypeOrVoicemail(NewContact, null);
                        sendhelper.ShowDialog();
                        mainGrid.Visibility = Visibility.Visible;
                        Close();
                        Global.ContactsForm.ScrollToNewContact(newContactEmail);
                        return;
                    }
                    else
                    {
                        Close();
                        Global.ContactsForm.ScrollToNewContact(newContactEmail);
                        return;
                    }
                }
                else
                {
                    // The existing contact is found by email in the current user's directory. Its
                    // name is used in the prompt, or its email when the name is empty.
                    Contact contactexisted = Contacts.getContact(newContactEmail, Global.CurrentUserData.UserDirectoryPath);
                    string contactOrUser = contactexisted.Name;
                    if (contactOrUser == "")
                        contactOrUser = contactexisted.Email;

                    DialogPrompt dp = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")),
                        "Do you want to write an email to " + contactOrUser + "?");
                    dp.ShowDialog();
                    Close();
                    if (dp.AnswerToPromptIsYes == true)
                    {
                        mainGrid.Visibility = Visibility.Hidden;
                        FormTypeOrVoicemail sendhelper = new FormTypeOrVoicemail(contactexisted, null);
                        sendhelper.ShowDialog();
                        mainGrid.Visibility = Visibility.Visible;
                        Close();
                        Global.ContactsForm.ScrollToNewContact(newContactEmail);
                        return;
                    }
                    else
                    {
                        Close();
                        Global.ContactsForm.ScrollToNewContact(newContactEmail);
                        return;
                    }
                }
            }
            else
            {
                DialogPrompt dp = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")),
                    "Invalid Email Address: \n\n'" + newContactEmail + "'", "Try Again", "Cancel");
                dp.ShowDialog();
                if (dp.AnswerToPromptIsYes == true)
                {
                    return;
                }
                else
                {
                    Close();
                    return;
                }
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            processNewContactEntered();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // The contacts form is activated before this window closes so that it takes focus
            // back.
            Global.ContactsForm.Activate();
            this.Close();
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Return submits the same way the OK button does.
            if (e.Key == Key.Return)
            {
                processNewContactEntered();
                return;
            }

            if (e.Key == Key.Tab)
            {
                // Marking Tab as handled stops the key from moving focus away from the current
                // control.
                e.Handled = true;
            }
        }
    }
}
