/*
 * Keeps an observable list of saved emails in step with the *.xml files in the current user's
 * Emails folder, and adds static helpers for message text, template flags, recycling and the send
 * and voicemail dialogs. The dispatcher constructor fills the list with ReloadList and then turns
 * on a FileSystemWatcher. Its Created and Deleted handlers run on the watcher's thread. Each one
 * adds or removes an entry while holding Global.AccessingEmailListLock, then asks the old-email
 * window, through that window's dispatcher, to renumber its list. RecordVoiceMail and
 * SendTheMessage both save an EmailToSend first, then call MarkEmailReplied, then show a
 * confirmation dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace FenveRen
{
    /// <summary>
    /// Summary description for Emails.
    /// </summary>
    public class Emails : ObservableCollectionOneThreadSafe<Email>
    {
        /// <summary>
        /// Set only by the dispatcher constructor; it watches the saved-emails folder for *.xml
        /// files being created or deleted.
        /// </summary>
        private FileSystemWatcher m_emailWatcher = null;
        /// <summary>
        /// Folder path that ends in a backslash, so that file masks and names can be added straight
        /// onto it.
        /// </summary>
        private string m_savedEmailsPath;

        /// <summary>
        /// Constructor
        /// </summary>
        public Emails()
        {
        }

        /// <summary>
        /// Builds the folder path, hooks up the watcher handlers, loads the folder, and only then
        /// turns on events. Handlers therefore never fire while the initial load is running. The
        /// parameterless constructor sets none of this up.
        /// </summary>
        public Emails(Dispatcher dispatcherOfUIThread)
            : base(dispatcherOfUIThread)
        {
            // Relative to Environment.CurrentDirectory, so the process working directory decides
            // which folder is watched and loaded.
            m_savedEmailsPath = Environment.CurrentDirectory + "\\" + Global.CurrentUserData.UserDirectoryPath + "Emails\\";
            m_emailWatcher = new FileSystemWatcher(m_savedEmailsPath, "*.xml");
            m_emailWatcher.Created += new System.IO.FileSystemEventHandler(OnEmailCreated);
            m_emailWatcher.Deleted += new System.IO.FileSystemEventHandler(OnEmailDeleted);
            ReloadList();
            m_emailWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread, not the UI thread. A file that fails to deserialize is logged
        /// and skipped, but the window is still told to renumber.
        /// </summary>
        private void OnEmailCreated(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                Email newEmail = null;
                // Holding the shared lock keeps the contains check and the add together, so
                // another holder of the same lock cannot add the same email in between.
                System.Threading.Monitor.Enter(Global.AccessingEmailListLock);
                try
                {
                    newEmail = Email.Deserialize(e.FullPath);
                    // Skipping emails already present keeps an email added by ReloadList from
                    // appearing twice.
                    if (!ContainsThreadSafe(newEmail))
                    {
                        AddThreadSafe(newEmail);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(Global.AccessingEmailListLock);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId + " Emails - OnEmailCreated - failed to add the email " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }

            // The renumbering call is queued with BeginInvoke onto the window's own dispatcher, so
            // this watcher thread does not wait for the UI. It passes the event args and the word
            // "created".
            if (Global.EmailsForm != null && Global.EmailsForm.WindowOldEmail != null)
            {
                Global.EmailsForm.WindowOldEmail.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Global.TwoArgDelegate(Global.EmailsForm.WindowOldEmail.UpdateNumberingOnListboxDelegate), e, "created");
            }
        }

        /// <summary>
        /// Mirrors OnEmailCreated. The file is already gone, so a matching Email is built from the
        /// event args rather than deserialized.
        /// </summary>
        private void OnEmailDeleted(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                System.Threading.Monitor.Enter(Global.AccessingEmailListLock);
                try
                {
                    // This temporary Email exists only to be matched against list entries by
                    // ContainsThreadSafe and RemoveThreadSafe.
                    Email existingEmail = new Email(e);
                    if (ContainsThreadSafe(existingEmail))
                    {
                        RemoveThreadSafe(existingEmail);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(Global.AccessingEmailListLock);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId + " Emails - OnEmailDeleted - failed to delete the email " + e.FullPath + " to the current collection! Error = " + ex.Message, true);
            }

            if (Global.EmailsForm != null && Global.EmailsForm.WindowOldEmail != null)
                Global.EmailsForm.WindowOldEmail.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Global.TwoArgDelegate(Global.EmailsForm.WindowOldEmail.UpdateNumberingOnListboxDelegate), e, "deleted");
        }

        /// <summary>
        /// Populate the list with the *.xml files inside the email folder
        /// </summary>
        public void ReloadList()
        {
            // Empties the list first, so a reload replaces the contents instead of merging into
            // them.
            this.Clear();
            string[] serializedEmailFilePaths = System.IO.Directory.GetFiles(m_savedEmailsPath, "*.xml");
            foreach (string filename in serializedEmailFilePaths)
            {
                Email email = null;
                try
                {
                    email = Email.Deserialize(filename);
                }
                catch (Exception ex)
                {
                    Global.Log("Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId + " FormEmailSelector - AddEmailsInFolder - Error while trying to reload emails. Error = " + ex.Message, true);
                    // A file that cannot be deserialized is logged and left out, and loading goes
                    // on with the next file.
                    continue;
                }

                if (!ContainsThreadSafe(email))
                    AddThreadSafe(email);
            }
        }

        /// <summary>
        /// Counts the entries whose UnRead flag is set; an empty list gives 0.
        /// </summary>
        public int GetNumberOfNewMessages()
        {
            int numNew = 0;
            foreach (Email email in this)
            {
                if (email.UnRead)
                {
                    numNew += 1;
                }
            }
            return numNew;
        }

        public static void Initialize()
        {
        }

        /// <summary>
        /// Removes every character whose code is below 32 or above 126, so line breaks, tabs and
        /// accented letters go too. Example: "a\tb\né" becomes "ab".
        /// </summary>
        public static string StripNonASCIICharacters(string email_body)
        {
            for (int i = 0; i < email_body.Length; i++)
            {
                int currentvalue = email_body[i];
                if ((currentvalue < 32 || currentvalue > 126))
                {
                    email_body = email_body.Remove(i, 1);
                    // After Remove, the next character has moved into position i, so i is stepped
                    // back to check that same position again.
                    i--;
                }
            }
            return email_body;
        }

        /// <summary>
        /// Replace single \n by replacing single occurences of \n with spaces.
        /// Note that carridge returns and empty spaces will not be changed.
        /// Note that multiple \n will not be changed.
        /// </summary>
        /// <param name="email_body"></param>
        /// <returns></returns>
        public static string StripLineWrapping(string email_body)
        {
            // Each "\n" that has no "\n" right before or after it becomes a space, and runs of two
            // or more are kept. Example: "a\nb\n\nc" becomes "a b\n\nc". In "\r\n" the "\n" is
            // replaced, giving "\r ".
            string rv = email_body;
            for (int i = 0; i < rv.Length; i++)
            {
                if (rv.Substring(i, 1).Equals("\n") == true)
                {
                    if (!((i > 0 && rv.Substring(i - 1, 1).Equals("\n") == true) || (i < rv.Length - 1 && rv.Substring(i + 1, 1).Equals("\n") == true)))
                    {
                        // Inserting a space at i and then removing position i+1 swaps the "\n" for
                        // a space without changing the string's length, so the loop index stays
                        // valid.
                        rv = rv.Insert(i, " ");
                        rv = rv.Remove(i + 1, 1);
                    }
                }
            }

            return rv;
        }

        public static string StripLineWrappingSingleSlashN(string email_body)
        {
            // Protects each "\n\n" pair with a placeholder token, turns every remaining "\n" into
            // a space, then puts the pairs back. Replace works left to right without overlap, so
            // "\n\n\n" becomes "\n\n ". Text that already contains the token would also be turned
            // into "\n\n".
            string str = email_body.Replace("\n\n", "GOOD_NEW_PARAGRAPHXX2");
            str = str.Replace("\n", " ");
            str = str.Replace("GOOD_NEW_PARAGRAPHXX2", "\n\n");
            return str;
        }

        public static string StripOutQuotations(string emailText)
        {
            // Removes every "> " anywhere in the text, not only at line starts, and leaves a ">"
            // with no space after it in place.
            return emailText.Replace("> ", "");
        }

        public static string StripOutEmailFooters(string body, bool keepCRLF)
        {
            // Footers are applied one after another to the body as it has already been cut. Each
            // match cuts the body at the first place that footer occurs, so everything from there
            // on is dropped.
            foreach (string footer in ProgramSettings.EMAIL_FOOTERS_TO_REMOVE)
            {
                string footer_copy = footer;
                // With keepCRLF false, line breaks are removed from the footer text so that it can
                // match a body whose breaks were already removed.
                if (!keepCRLF)
                {
                    footer_copy = footer_copy.Replace("\r", "");
                    footer_copy = footer_copy.Replace("\n", "");
                }
                // Footers may hold FLAG_USERNAME; it is filled with the current user's full name
                // before searching, so the match depends on Global.CurrentUserData.
                footer_copy = footer_copy.Replace("FLAG_USERNAME", Global.CurrentUserData.FullName);

                int start = body.IndexOf(footer_copy);
                if (start >= 0)
                {
                    body = body.Substring(0, start);
                }
            }
            return body;
        }

        /// <summary>
        /// Each flag token is replaced everywhere it occurs, one Replace after another. A null
        /// argument removes its token, because string.Replace with a null new value deletes the
        /// matches; RecordVoiceMail relies on this when it passes null for the recipient.
        /// </summary>
        public static string ReplaceFlagsWithProgramConstants(string emailYouAreSending, string emailAddressYouAreSendingTo, string currentUserFirstName, string currentUserLastName, string currentUserFullName, string currentUserEmail, string currentUserPublicPassword, string currentUserPrivatePassword, string currentUserID)
        {
            string emailWithFlagsReplaced = emailYouAreSending;
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_FIRSTNAME", currentUserFirstName);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_LASTNAME", currentUserLastName);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_USERNAME", currentUserFullName);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_USERID", currentUserID);
            // FLAG_CODE is filled with Tools.CalculateAbbreviatedHash of the private password, not
            // with the password itself.
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_CODE", Tools.CalculateAbbreviatedHash(currentUserPrivatePassword));
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_USER_EMAILADDRESS", currentUserEmail);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_PUBLIC_PASSWORD", currentUserPublicPassword);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_SUPPORT_EMAIL_ADDRESS", "help@mailhelp.example");
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_SENDER_EMAILADDRESS", emailAddressYouAreSendingTo);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION", ProgramSettings.WEB_INTRO_TO_FENVEREN_CUSTOMIZATION);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_WEB_VALIDATE", ProgramSettings.WEB_VALIDATE);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_WEB_CHANGEADD_CONTACT_PHOTO", ProgramSettings.WEB_CHANGEADD_CONTACT_PHOTO);
            emailWithFlagsReplaced = emailWithFlagsReplaced.Replace("FLAG_SOFTWARE_TYPE", Global.CurrentProgramSettings.SoftwareTypeUsed);
            return emailWithFlagsReplaced;
        }

        public static void RecycleEmail(Email emailToRecycle, string userDirectoryPath)
        {
            // Moves the email's file into Emails\Recycled\ under the user directory. If the source
            // file no longer exists, nothing happens.
            string messageToMoveFilePath = emailToRecycle.FullPath;

            // A user path that does not already contain the program path is taken as relative and
            // gets the program path put in front of it.
            if (!userDirectoryPath.Contains(Global.CurrentProgramPath))
            {
                userDirectoryPath = Global.CurrentProgramPath + userDirectoryPath;
            }
           
            String recycleFilePath = userDirectoryPath + "Emails\\Recycled\\";
            recycleFilePath += emailToRecycle.FileName;

            if (File.Exists(messageToMoveFilePath))
            {
                // File.Move throws if the destination exists, so an earlier recycled file with the
                // same name is deleted first and replaced.
                if (File.Exists(recycleFilePath))
                {
                    File.Delete(recycleFilePath);
                }
                File.Move(messageToMoveFilePath, recycleFilePath);
            }
        }

        /// <summary>
        /// Returns true only when a voicemail was recorded and the user chose to send it. Not
        /// recording, or declining both sending and re-recording, returns false.
        /// </summary>
        public static bool RecordVoiceMail(Contact contactToSendTo, Email emailToReplyTo)
        {
            bool keepRecording = true;
            string soundPath = "";
            while (keepRecording)
            {
                // Each pass starts out meaning "stop". Only a yes to "record again" sets it back
                // to true for another pass.
                keepRecording = false;
                DialogAudioPrompt di = new FenveRen.DialogAudioPrompt(contactToSendTo);
                di.ShowDialog();

                if (di.ActuallyRecordedSomething)
                {
                    soundPath = di.SoundFilePath;
                    DialogPrompt promptListen = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "Finished recording.\n\nWould you like to listen to your message?");
                    promptListen.ShowDialog();
                    if (promptListen.AnswerToPromptIsYes)
                    {
                        DialogAudioPlayPrompt dap = new FenveRen.DialogAudioPlayPrompt(di.SoundFilePath, contactToSendTo);
                        dap.ShowDialog();
                    }
                    DialogPrompt promptSend = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/mailbox.png")), "Send this voicemail to " + contactToSendTo.Name + "?");
                    promptSend.ShowDialog();
                    if (promptSend.AnswerToPromptIsYes)
                    {
                        string toName = contactToSendTo.Name;
                        string toEmail = contactToSendTo.Email;

                        // The body is built from two separately filled templates. Only the footer
                        // call gets toEmail, so FLAG_SENDER_EMAILADDRESS in its link carries the
                        // recipient. The first call passes null, which would delete that flag.
                        string body = ReplaceFlagsWithProgramConstants("\nFLAG_USERNAME has sent you a voicemail - an mp3 audio file is attached to this email.\n\nFor instructions on how to download and play mp3 files click here:\n\nhttp://voicemail-help.example/help/voicemail.html\n\nNote: You may reply to this message like you would any other email - you don't need to reply with a voicemail yourself.\n", null, Global.CurrentUserData.FirstName, Global.CurrentUserData.LastName, Global.CurrentUserData.FullName, Global.CurrentUserData.EmailAddress, Global.CurrentUserData.PublicPassword, Global.CurrentUserData.GetPrivatePassword(), Global.CurrentUserData.UserID) 
+ ReplaceFlagsWithProgramConstants("\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \nFind out how to share photos and websites with FLAG_FIRSTNAME at:\nFLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n", toEmail, Global.CurrentUserData.FirstName, Global.CurrentUserData.LastName, Global.CurrentUserData.FullName, Global.CurrentUserData.EmailAddress, Global.CurrentUserData.PublicPassword, Global.CurrentUserData.GetPrivatePassword(), Global.CurrentUserData.UserID);
                        // This subject text must stay identical to the string IsFenveRenVoiceMail
                        // looks for, or received voicemails stop being recognised.
                        string subject = ReplaceFlagsWithProgramConstants("You have a new voicemail message!", null, Global.CurrentUserData.FirstName, Global.CurrentUserData.LastName, Global.CurrentUserData.FullName, Global.CurrentUserData.EmailAddress, Global.CurrentUserData.PublicPassword, Global.CurrentUserData.GetPrivatePassword(), Global.CurrentUserData.UserID);

                        // The recorded sound path goes in the argument where SendTheMessage passes
                        // null.
                        EmailToSend ets = new EmailToSend(false, toName, toEmail, body, subject, soundPath, Global.CurrentUserData.UserDirectoryPath);
                        ets.Save();

                        // Runs only after the outgoing email has been saved; a null emailToReplyTo
                        // is ignored.
                        MarkEmailReplied(emailToReplyTo);

                        DialogSinglePrompt pHeard = new DialogSinglePrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/checkmark.png")), "Voicemail message sent!\n\nTo continue touch OK.", "OK");
                        pHeard.ShowDialog();
                        return true;
                    }
                    else
                    {
                        DialogPrompt promptPlayAgain = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "\nDo you want to record your message to " + contactToSendTo.Name + " again?");
                        promptPlayAgain.ShowDialog();
                        if (promptPlayAgain.AnswerToPromptIsYes)
                        {
                            // Loops back to a fresh recording dialog for the same contact.
                            keepRecording = true;
                        }
                        else
                        {
                            DialogSinglePrompt pHeard = new DialogSinglePrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/delete.png")), "Voicemail cancelled!\n\nTo continue touch OK.", "OK");
                            pHeard.ShowDialog();
                            // Leaves the loop and falls through to the final return false.
                            break;
                        }
                    }
                }
                else
                {
                    DialogSinglePrompt pHeard = new DialogSinglePrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/delete.png")), "We're sorry, but recording is not available at this time. Please contact FenveRen.\n\nTo continue touch OK.", "OK");
                    pHeard.ShowDialog();
                    // Shown when the audio dialog reports that nothing was recorded; no retry is
                    // offered.
                    return false;
                }
            }

            return false;
        }

        public static bool UserSaysGoHomeWithoutSavingChanges()
        {
            DialogPrompt promptUserForWhetherToGoToHomeScreenWithoutSavingChanges = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/alert.png")),
                                                                                                "Going to the FenveRen Home Page will delete the email you have written.\n\nGo to the FenveRen Home Page?",
                                                                                                "Yes", "No");
            promptUserForWhetherToGoToHomeScreenWithoutSavingChanges.ShowDialog();
            return promptUserForWhetherToGoToHomeScreenWithoutSavingChanges.AnswerToPromptIsYes;
        }

        public static bool UserSaysCancelWithoutSavingChanges()
        {
            DialogPrompt promptUserForWhetherToCancelWithoutSavingChanges = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/alert.png")),
                                                                                  "If you cancel writing this email you will lose what you have already written.\n\nAre you sure you want to cancel writing this email?\n\n",
                                                                                  "Yes", "No");
            promptUserForWhetherToCancelWithoutSavingChanges.ShowDialog();
            return promptUserForWhetherToCancelWithoutSavingChanges.AnswerToPromptIsYes;
        }

        public static bool UserSaysSendTheMessage(string body, string name)
        {
            // Null and "" both get the empty-message prompt. A body of only whitespace counts as
            // written text and gets the normal prompt, which names the recipient.
            if (body == null || body == "")
            {
                DialogPrompt promptForSendingEmptyMessage = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "Are you sure you want to send an empty message?");
                promptForSendingEmptyMessage.ShowDialog();
                if (!promptForSendingEmptyMessage.AnswerToPromptIsYes)
                {
                    return false;
                }
            }
            else
            {
                string sendMessageWarningMessage = "Are you sure you want to send this message to " + name + "?";
                DialogPrompt promptUserForWhetherToSendWhatHasBeenWritten = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/mailbox.png")), sendMessageWarningMessage);
                promptUserForWhetherToSendWhatHasBeenWritten.ShowDialog();
                if (!promptUserForWhetherToSendWhatHasBeenWritten.AnswerToPromptIsYes)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool UserSaysRecordVoicemailWhenTheyHaveWrittenText()
        {
            DialogPrompt promptUserToMakeSureTheyWantToRecordAVoicemailWithoutSendingTheMessage = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "I see that you have written a message. Recording a voicemail will delete what you have already written. Record a voicemail?");
            promptUserToMakeSureTheyWantToRecordAVoicemailWithoutSendingTheMessage.ShowDialog();
            if (promptUserToMakeSureTheyWantToRecordAVoicemailWithoutSendingTheMessage.AnswerToPromptIsYes)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records that the user has answered this email (by voicemail or a typed reply). Does
        /// nothing for a new message, where there is no email.
        /// </summary>
        public static void MarkEmailReplied(Email emailToReplyTo)
        {
            // Does nothing for null. Otherwise it marks the email replied and read, records the
            // reply date, and saves it.
            if (emailToReplyTo != null)
            {
                // DateReplied is set first so that the user-data record and the saved email carry
                // the same timestamp.
                emailToReplyTo.DateReplied = DateTime.Now; 
                emailToReplyTo.Replied = true;
                emailToReplyTo.UnRead = false;
                if (Global.CurrentUserData != null)
                {
                    Global.CurrentUserData.SetEmailReplyDate(emailToReplyTo.EmailUID, emailToReplyTo.DateReplied);
                }
                emailToReplyTo.Save();
            }
        }

        /// <summary>
        /// A typed reply passes the email it answers: the message is sent as a response to it and
        /// that email is marked replied once the message is in the outbox.
        /// </summary>
        public static void SendTheMessage(string name, string email, string body, string subject, bool showConfirmationDialogue, Email emailToReplyTo = null)
        {
            // No attachment path is passed, unlike RecordVoiceMail. The reply link is set only
            // when there is an email being answered.
            EmailToSend ets = new EmailToSend(false, name, email, body, subject, null, Global.CurrentUserData.UserDirectoryPath);
            if (emailToReplyTo != null)
                ets.RespondingToEmailUID = emailToReplyTo.EmailUID;
            // Saving comes before MarkEmailReplied, so the original is marked replied only after
            // the outgoing message has been saved.
            ets.Save();
            MarkEmailReplied(emailToReplyTo);
            if (showConfirmationDialogue)
            {
                DialogSinglePrompt pHeard = new DialogSinglePrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/checkmark.png")), "Message sent!\n\nTo continue touch OK.", "OK");
                pHeard.ShowDialog();
            }
        }

        /// <summary>
        /// Stops at the first listed suffix the URL ends with and removes exactly one last
        /// character, even if that suffix is longer. Example: if "." is listed, "site.com." becomes
        /// "site.com".
        /// </summary>
        internal static string StripTrailingPunctuation(string actualURL)
        {
            foreach (string s in ProgramSettings.EMAIL_URL_TRAILING_PUNCTUATION_TO_SKIP)
            {
                if (actualURL.EndsWith(s))
                {
                    return actualURL.Remove(actualURL.Length - 1, 1);
                }
            }
            return actualURL;
        }

        /// <summary>
        /// Case-sensitive substring test, so a listed suffix found anywhere in the text counts, not
        /// only at the end. An empty list gives false.
        /// </summary>
        public static bool URLContainsFenveRenEmailSuffix(string text)
        {
            foreach (string program_suffix in ProgramSettings.EMAIL_ADDRESS_SUFFIX)
            {
                if (text.Contains(program_suffix))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every underscore and asterisk.
        /// </summary>
        public static string FilterOutNonSpokenCharacters(string messageBody)
        {
            messageBody = messageBody.Replace("_", "");
            messageBody = messageBody.Replace("*", "");
            return messageBody;
        }

        internal static bool IsFenveRenVoiceMail(Email email)
        {
            // Both tests must pass. The address must contain a listed suffix, and the subject must
            // contain the same phrase RecordVoiceMail writes into its subject.
            if (URLContainsFenveRenEmailSuffix(email.EmailAddress) && email.Subject.Contains("You have a new voicemail message!"))
                return true;
            return false;
        }
    }
}
