/*
 * Runs a background polling loop that works through each known user directory in turn. For each
 * user it first sends queued outgoing messages from the Outbox folder over SMTP. It then opens a
 * POP3 session, downloads messages not yet recorded as downloaded or as problems, closes the
 * session, starts a separate sent-mail download thread and waits before the next user. Static
 * fields carry the state these steps share: the POP client, the user being processed, a retry flag
 * that makes the whole user list run again, and a five-minute log throttle. The wait step keeps
 * sending outbox mail and announcing new messages while it waits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Mail;
using System.IO;
using Pop3;

namespace FenveRen
{
    /// <summary>
    /// All members are static, so one polling thread's state lives here. Initialize and
    /// AbortAndRestart replace only the thread held in T; every other field keeps its value across
    /// a restart until DoMultiUserWork resets it.
    /// </summary>
    class ThreadCheckEmail
    {
        /// <summary>
        /// ConnectToPop3Server replaces this for every user visited. CheckEmailOnServer and
        /// DisconnectFromPop3Server act on whatever instance it holds, so they must run after a
        /// connect for the same user.
        /// </summary>
        private static Pop3MimeClient m_popClient = null;

        /// <summary>
        /// Time of the last pass that had verbose logging turned on. Each pass compares it with the
        /// current time; once more than five minutes have passed, it turns logging on for that pass
        /// and moves the stamp forward. For example, a stamp of 10:00 and a pass at 10:06 enables
        /// logging and sets the stamp to 10:06.
        /// </summary>
        private static DateTime m_writeToLogTimeStamp = DateTime.Today;

        /// <summary>
        /// True only during the single pass that crossed the five-minute mark, because every pass
        /// first clears it. Routine informational log lines in the connect, check and disconnect
        /// steps are written only while it is set.
        /// </summary>
        private static bool m_bWriteToLogFile = false;
        /// <summary>
        /// CheckEmailOnServer sets this, either directly or through GetEmail's ref argument, when a
        /// transport problem means the user list should be walked again. DoMultiUserWork then
        /// leaves its foreach and repeats the enclosing do loop while the flag stays true.
        /// </summary>
        private static bool b_retryTheCurrentUser = false;
        /// <summary>
        /// Backing field for NewEmailsFound. It is set when a normal or unknown-sender message is
        /// saved, and cleared by WaitInBetweenPopConnections once that announcement has been
        /// handled.
        /// </summary>
        private static bool b_newEmailsFound;
        /// <summary>
        /// Lets the first wait after startup make one announcement even when NewEmailsFound is
        /// false. That announcement can be for zero messages, which plays nothing. The flag is
        /// cleared only inside a wait slice where Global.CurrentUserData is not null.
        /// </summary>
        private static bool b_firstTime = true;

        /// <summary>
        /// Thread returned by ThreadGetSentMail.Initialize. DownloadSentMessages starts a new one
        /// only when this is null or has finished, so this class never runs two of them at once.
        /// </summary>
        private static Thread threadGetSentMail = null;

        /// <summary>
        /// Shared flag read from more than one place. CheckEmailOnServer sets it after saving a
        /// message that should alert the user. WaitInBetweenPopConnections reads it together with
        /// the form's new-message count and clears it.
        /// </summary>
        public static bool NewEmailsFound
        {
            get
            {
                return ThreadCheckEmail.b_newEmailsFound;
            }
            set
            {
                ThreadCheckEmail.b_newEmailsFound = value;
            }
        }

        /// <summary>
        /// The polling thread that runs DoMultiUserWork; Initialize creates it and AbortAndRestart
        /// replaces it.
        /// </summary>
        private static Thread T;
        /// <summary>
        /// The user whose outbox and mailbox are being processed. DoMultiUserWork sets it to null
        /// at the start of each user iteration. isOutBoxEmpty, SendOutbox, NewEmailFoundOnServer,
        /// ConnectToPop3Server and the wait loop all read it, and several of them dereference it
        /// without a null check, so they must only run while it is set.
        /// </summary>
        public static UserData checkEmailForThisUser;

        /// <summary>
        /// Starts DoMultiUserWork at below-normal priority and hands back the thread. The loop
        /// first blocks on Global.threadEmailWaitEvent, so no mail work happens until that event is
        /// signalled.
        /// </summary>
        public static Thread Initialize()
        {
            T = new Thread(new ThreadStart(DoMultiUserWork));
            T.Priority = ThreadPriority.BelowNormal;
            T.Start();

            return T;
        }

        /// <summary>
        /// Stops the sent-mail thread first, then the polling thread if it is alive. Any exception
        /// from Thread.Abort is discarded. DoMultiUserWork catches the ThreadAbortException and
        /// logs it.
        /// </summary>
        public static void Abort()
        {
            AbortThreadGetSentMail();

            if (T != null && T.IsAlive)
            {
                try
                {
                    T.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Aborts the running poller, then the sent-mail thread, then starts a fresh
        /// DoMultiUserWork thread. T must already have been set by Initialize, because T.IsAlive is
        /// read without a null check. Fields such as checkEmailForThisUser and NewEmailsFound keep
        /// their values; the new thread resets m_popClient, the log stamp and the greeting.
        /// </summary>
        public static void AbortAndRestart()
        {
            bool bRetry;

            if (T.IsAlive)
            {
                // Calls Abort repeatedly for as long as it throws, logging each failure. There is
                // no retry limit, so an error that keeps recurring keeps this loop spinning.
                do
                {
                    try
                    {
                        T.Abort();
                        bRetry = false;
                    }
                    catch (Exception e)
                    {
                        Global.Log("ThreadCheckEmail - AbortAndRestart - Error while trying to abort the current thread! Error = " + e.Message, true);
                        bRetry = true;
                    }
                }
                while (bRetry);
            }

            AbortThreadGetSentMail();

            // A new Thread object is needed here because a thread that has already been started
            // cannot be started again.
            T = new Thread(new ThreadStart(DoMultiUserWork));

            // Repeats setting the priority and starting the thread until Start stops throwing.
            // Like the abort loop above, it has no retry limit.
            do
            {
                try
                {
                    T.Priority = ThreadPriority.BelowNormal;

                    T.Start();

                    bRetry = false;
                }
                catch (Exception e)
                {
                    Global.Log("ThreadCheckEmail - AbortAndRestart - Error while trying to start a new thread. Error = " + e.Message, true);
                    bRetry = true;
                }
            }
            while (bRetry);
        }

        /// <summary>
        /// Plays a prerecorded clip for the count of new messages through Global.PlaySyncSound.
        /// Counts 1 to 5 each have their own clip, 0 plays nothing, and every other value,
        /// including 6 or more and negative numbers, plays the "several" clip. ForceProgramToSpeak
        /// overrides both the text-to-speech switch and the time-of-day check. Without it, either
        /// of those can suppress the sound.
        /// </summary>
        public static void SpeakUserEmailNotification(int numberOfEmails)
        {
            if (!Global.CurrentProgramSettings.ForceProgramToSpeak)
            {
                if (Global.CurrentProgramSettings.DisableTextToSpeech)
                {
                    return;
                }
            }

            if (!Global.CurrentProgramSettings.ForceProgramToSpeak)
            {
                if (!Global.TimeOfDaySafeToSpeakOrMakeSound())
                {
                    return;
                }
            }

            // For example, a count of 7 matches no case and plays several.wav, while a count of 0
            // returns silently.
            switch (numberOfEmails)
            {
                case 1:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\one.wav");
                    break;
                case 2:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\two.wav");
                    break;
                case 3:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\three.wav");
                    break;
                case 4:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\four.wav");
                    break;
                case 5:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\five.wav");
                    break;
                case 0:
                    break;
                default:
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\several.wav");
                    break;
            }
        }

        /// <summary>
        /// Plays a greeting chosen by the time of day. The text-to-speech switch is checked before
        /// any currently playing sound or speech is stopped, while the quiet-hours check comes
        /// after. So during quiet hours, sound that is already playing is still cut off even though
        /// no greeting follows.
        /// </summary>
        private static void SpeakUserLoginGreeting()
        {
            if (!Global.CurrentProgramSettings.ForceProgramToSpeak)
            {
                if (Global.CurrentProgramSettings.DisableTextToSpeech)
                {
                    return;
                }
            }

            Global.StopAllSounds();
            Global.SpeakCancelCurrentlySpeaking();

            if (!Global.CurrentProgramSettings.ForceProgramToSpeak)
            {
                if (!Global.TimeOfDaySafeToSpeakOrMakeSound())
                {
                    return;
                }
            }

            // Time elapsed since midnight. Before 12 hours plays the morning clip, 12 to under 18
            // hours plays the afternoon clip, and later plays the evening clip. For example, 17:30
            // gives 17.5 hours, which is under 18, so the afternoon clip plays.
            TimeSpan ts = DateTime.Now.Subtract(DateTime.Today);

            try
            {
                if (ts < TimeSpan.FromHours(12))
                {
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\morning.wav");
                }
                else if (ts < TimeSpan.FromHours(18))
                {
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\afternoon.wav");
                }
                else
                {
                    Global.PlaySyncSound(Global.CurrentProgramPath + "Data\\Sounds\\Speech\\evening.wav");
                }
            }
            catch (Exception se)
            {
                Global.Log("ThreadCheckEmail - SpeakUserLoginGreating: Error while trying to access ...wav; error = " + se.Message, true);
            }
        }

        /// <summary>
        /// Sends one message and returns "" on success, or the exception's ToString text on an SMTP
        /// failure. Callers search that text for marker substrings. SmtpFailedRecipientException
        /// derives from SmtpException, so it must be caught first to be told apart. Other exception
        /// types propagate to the caller and skip the Dispose. The log lines read message.To[0], so
        /// the message needs at least one To address.
        /// </summary>
        private static string sendMessage(SmtpClient client, MailMessage message)
        {
            string sError = "";

            try
            {
                client.Send(message);
            }
            catch (SmtpFailedRecipientException e1)
            {
                Global.Log("Failure to send message to " + message.To[0].Address + " error: " + e1.ToString(), true);
                sError = e1.ToString();
            }
            catch (SmtpException e2)
            {
                Global.Log("General SMTP exception occured while sending a message to " + message.To[0].Address + " error: " + e2.ToString(), true);
                sError = e2.ToString();
            }

            // Disposing the MailMessage also disposes its attachments, so callers must not send
            // this message object again afterwards.
            message.Dispose();

            return sError;
        }

        /// <summary>
        /// Returns false only when the current user's Outbox folder holds at least one .xml file.
        /// No current user, an I/O error, or a folder that cannot be created all count as empty. A
        /// missing folder is recreated, and the result is still true because files stays the empty
        /// array.
        /// </summary>
        public static bool isOutBoxEmpty()
        {
            if (checkEmailForThisUser == null)
                return true;

            string sOutboxPath = checkEmailForThisUser.UserDirectoryPath + "Emails\\Outbox\\";
            // Starts as an empty array so the missing-folder path falls through to the "empty"
            // result.
            string[] files = { };

            try
            {
                files = Directory.GetFiles(sOutboxPath, "*.xml");
            }
            catch (DirectoryNotFoundException)
            {
                Global.Log("ThreadCheckEmail: " + sOutboxPath + " not found. Trying to create it.", true);

                //Maybe user renamed or user created but outbox folder not found, then create it again
                try
                {
                    Directory.CreateDirectory(sOutboxPath);
                }
                catch
                {
                    Global.Log("ThreadCheckEmail: Could not create outbox directory: " + sOutboxPath, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                Global.Log("ThreadCheckEmail: " + e.Message, true);
                return true;
            }

            if (files.Length > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends queued .xml messages from the current user's Outbox through one SMTP client signed
        /// in with the user's address and private password. Each file whose send succeeds, or fails
        /// only for a rejected recipient, is moved to Sent Messages. Files that fail to send stay
        /// in the Outbox for a later call. With sendAllMessages false, the loop stops after the
        /// first file that gets past loading, sending and moving. Nothing is sent while
        /// DisableSendingEmails is set.
        /// </summary>
        public static void SendOutbox(bool sendAllMessages)
        {
            if (checkEmailForThisUser == null)
            {
                Global.Log("ThreadCheckEmail - SendOutbox - no current user found!", true);
                return;
            }

            string sUserDirectory = checkEmailForThisUser.UserDirectoryPath;
            string sOutboxPath = sUserDirectory + "Emails\\Outbox\\";

            if (!Global.CurrentProgramSettings.DisableSendingEmails)
            {
                if (sendAllMessages)
                {
                    Global.Log("ThreadCheckEmail - SendOutbox - Outbox is non-empty for " + checkEmailForThisUser.UserDirectoryPath + ", trying to send all messages now...", false);
                }
                else
                {
                    Global.Log("ThreadCheckEmail - SendOutbox - Outbox is non-empty for " + checkEmailForThisUser.UserDirectoryPath + ", trying to send one message now...", false);
                }

                System.Net.Mail.MailAddress from;
                SmtpClient client;

                try
                {
                    // If building the client, credentials or sender address throws, the whole call
                    // gives up before any file is read, so the entire outbox waits for the next
                    // call.
                    client = new SmtpClient("mail.vendor.example", Global.CurrentProgramSettings.SMTPPort);
                    client.UseDefaultCredentials = false;
                    client.Credentials = new System.Net.NetworkCredential(checkEmailForThisUser.EmailAddress, checkEmailForThisUser.GetPrivatePassword());
                    from = new System.Net.Mail.MailAddress(checkEmailForThisUser.EmailAddress, checkEmailForThisUser.FullName);
                }
                catch (Exception e)
                {
                    Global.Log("ThreadCheckEmail - SendOutbox - Failure creating SMTP client. " + e.Message, true);
                    return;
                }

                //send all out messages
                Global.SendingUserEmailsNow = true;
                // GetFiles is not wrapped in a try. Callers reach this point after isOutBoxEmpty
                // has recreated a missing folder.
                string[] files = Directory.GetFiles(sOutboxPath, "*.xml");

                // For each queued file, the steps run in order: load it, build the MailMessage,
                // optionally attach a file and send, then move the file to Sent Messages when the
                // outcome counts as delivered.
                foreach (string file in files)
                {
                    EmailToSend e;
                    MailMessage mail;

                    try
                    {
                        Global.Log("ThreadCheckEmail - SendOutbox - Attempting to send email " + file, false);

                        // A deserialization error or a malformed recipient address logs the
                        // problem and skips to the next file, leaving this one in the Outbox.
                        e = EmailToSend.Deserialize(file);

                        System.Net.Mail.MailAddress to = new System.Net.Mail.MailAddress(e.RecipientEmail, e.RecipientName);
                        mail = new System.Net.Mail.MailMessage(from, to);

                        // The user's copy address is added as Bcc, so the recipient does not see
                        // it in the headers.
                        if (checkEmailForThisUser.SendCCEmailAddress != null)
                        {
                            MailAddress CCMailAddress = new MailAddress(checkEmailForThisUser.SendCCEmailAddress);
                            mail.Bcc.Add(CCMailAddress);
                        }

                        // The \s pattern matches every whitespace character, including CR, LF and
                        // tab, and each one becomes a single space. For example, "Hi\r\nthere"
                        // becomes "Hi  there", which keeps the subject on one line.
                        string fixedSubject = System.Text.RegularExpressions.Regex.Replace(e.Subject, @"\s", " ");
                        mail.Subject = fixedSubject;
                        mail.Body = e.Message;
                        
                        if(e.IsAReponseEmail)
                        {
                            // A custom header that carries the UID of the message this one
                            // answers; it is added only for replies.
                            mail.Headers.Add("RespondingToMailUID", e.RespondingToEmailUID);
                        }
                    }
                    catch (Exception ve)
                    {
                        Global.Log("ThreadCheckEmail: SendOutbox - Error loading email to send: " + file + " " + ve.Message, true);
                        continue;
                    }

                    // Target folder for the moved XML file and for a copy of the attachment.
                    string sent = sUserDirectory + "Emails\\Sent Messages\\";
                    // bSendWithoutAttachment stays true unless the attachment branch runs to the
                    // end, so an exception there falls back to the plain send below.
                    // bSaveEmailInSentMessages decides whether the Outbox file is moved
                    // afterwards.
                    bool bSendWithoutAttachment = true;
                    bool bSaveEmailInSentMessages = false;

                    if (e.m_attachmentFileNames != null)
                    {
                        if (e.m_attachmentFileNames.Count > 0)
                        {
                            try
                            {
                                // Only the first attachment name is used; any further names in the
                                // list are ignored.
                                string sImageName = e.m_attachmentFileNames[0];
                                FileInfo iInfo = new FileInfo(sImageName);

                                Attachment attachedFile = null;

                                // If the attachment file no longer exists, the message is still
                                // sent through this branch, just without it.
                                if (iInfo.Exists)
                                {
                                    // Attached as generic binary data. The disposition copies the
                                    // file's dates, and its name is cut down to the bare file name
                                    // so the recipient never sees the full local path.
                                    attachedFile = new Attachment(sImageName, "application/octet-stream");

                                    System.Net.Mime.ContentDisposition disposition = attachedFile.ContentDisposition;
                                    disposition.CreationDate = iInfo.CreationTime;
                                    disposition.ModificationDate = iInfo.LastWriteTime;
                                    disposition.ReadDate = iInfo.LastAccessTime;
                                    disposition.FileName = iInfo.Name;

                                    mail.Attachments.Add(attachedFile);

                                    Global.Log("ThreadCheckEmail - SendOutbox - Message sent from " + checkEmailForThisUser.EmailAddress + " to " + e.RecipientEmail +
                                        " with attachment: '"+iInfo.Name+"'", false);
                                }
                                else
                                {
                                    Global.Log("ThreadCheckEmail - SendOutbox - Message sent from " + checkEmailForThisUser.EmailAddress + " to " + e.RecipientEmail +
                                       " but could not find the attachment " + sImageName + ". Sending email without it.", true);
                                }

                                // Sends once through the shared helper. The attachment is disposed
                                // right afterwards, whether or not the send succeeded.
                                string sError = sendMessage(client, mail);

                                if (attachedFile != null)
                                {
                                    attachedFile.Dispose();
                                }

                                // A quota marker, or any other non-empty error text, keeps the
                                // file for a later retry. An empty result, or an error whose text
                                // contains "SmtpFailedRecipient", counts as done.
                                // Exception.ToString begins with the type's full name, so a
                                // per-recipient failure matches that substring and its file is
                                // moved rather than resent.
                                if (sError.Contains("--SENDER_QUOTA_REJECTION--"))
                                {
                                    Global.Log("ThreadCheckEmail - SendOutbox - send failed due to a SMTP sender quota rejection! Leaving the file and will attempt to send it again later.", true);

                                    bSaveEmailInSentMessages = false;
                                }
                                else if (sError != "" && !sError.Contains("SmtpFailedRecipient")) //a rejected recipient is not resent: the Bcc copy may have gone out
                                {
                                    Global.Log("ThreadCheckEmail - SendOutbox - send failed, leaving the file and will attempt to send it again later. Error = " + sError, true);

                                    bSaveEmailInSentMessages = false;
                                }
                                else
                                {
                                    //Copy the attachment to the sent directory just in case...
                                    if (iInfo.Exists)
                                    {
                                        // The copy overwrites any earlier file of the same name in
                                        // Sent Messages.
                                        string sentImageName = sent + iInfo.Name;
                                        try
                                        {
                                            iInfo.CopyTo(sentImageName, true);
                                        }
                                        catch (Exception eCopy)
                                        {
                                            //the message went out: a failed copy must not send it again
                                            Global.Log("ThreadCheckEmail - SendOutbox - could not copy the attachment to the Sent Messages folder. " + eCopy.Message, true);
                                        }
                                    }

                                    bSaveEmailInSentMessages = true;
                                }

                                // Marks the attachment path as finished, so the plain send below
                                // is skipped whatever the outcome was.
                                bSendWithoutAttachment = false;
                            }
                            catch (Exception eAttachment)
                            {
                                Global.Log("ThreadCheckEmail: SendOutbox - error sending message with attachment. Sending without it. Error = " + eAttachment.Message, true);
                            }
                        }
                    }

                    // Reached when there was no attachment name, or when the attachment branch
                    // threw. An exception here skips the move, so the file stays in the Outbox.
                    if (bSendWithoutAttachment)
                    {
                        try
                        {
                            string sError = sendMessage(client, mail);

                            Global.Log("ThreadCheckEmail - SendOutbox - Message sent from " + checkEmailForThisUser.EmailAddress + " to " + e.RecipientEmail, false);

                            if (sError.Contains("--SENDER_QUOTA_REJECTION--"))
                            {
                                Global.Log("ThreadCheckEmail - SendOutbox - send failed due to a SMTP sender quota rejection! Leaving the file and will attempt to send it again later.", true);

                                bSaveEmailInSentMessages = false;
                            }
                            else if (sError != "" && !sError.Contains("SmtpFailedRecipient")) //a rejected recipient is not resent: the Bcc copy may have gone out
                            {
                                Global.Log("ThreadCheckEmail - SendOutbox - send failed, leaving the file and will attempt to send it again later. Error = " + sError, true);

                                bSaveEmailInSentMessages = false;
                            }
                            else
                            {
                                bSaveEmailInSentMessages = true;
                            }
                        }
                        catch (Exception eSend)
                        {
                            Global.Log("ThreadCheckEmail - SendOutbox - error sending message with no attachments: " + eSend.Message, true);
                            continue;
                        }
                    }

                    try
                    {
                        //move file to sent messages
                        if (bSaveEmailInSentMessages)
                        {
                            // Picks a free name by appending a counter. For example, if "X" and
                            // "X1" already exist in Sent Messages, the loop tries X, then X1, then
                            // X2, and moves the file to X2. CreateDirectory does nothing when the
                            // folder already exists.
                            string newFile = sent + e.Name;
                            Directory.CreateDirectory(sent);
                            int i = 1;
                            string unusedFileName = newFile;
                            while (File.Exists(unusedFileName))
                            {
                                unusedFileName = newFile + i.ToString();
                                i++;
                            }
                            File.Move(file, unusedFileName);
                        }
                    }
                    catch (Exception eMove)
                    {
                        Global.Log("ThreadCheckEmail - SendOutbox - could not move to Sent Messages folder. " + eMove.Message, true);
                        continue;
                    }

                    // In single-send mode, the loop stops after this file whatever happened to it.
                    // In send-all mode, it stops at the first file left behind by a send error, so
                    // a failing server is not tried once for every queued file.
                    if (!sendAllMessages)
                        break;

                    if (!bSaveEmailInSentMessages)//then a sent error occured
                        break;
                }

                // Client disposal and clearing SendingUserEmailsNow happen only after the loop
                // ends normally.
                client.Dispose();
                Global.SendingUserEmailsNow = false;
            }
            else
            {
                Global.Log("ThreadCheckEmail - SendOutbox - Choosing not to send mail because ProgramSettings DisableSendEmail is ON.", false);
            }
        }

        /// <summary>
        /// Uses its own POP client with the given credentials instead of m_popClient, lists every
        /// message by unique id, issues a delete for each, then disconnects. Returns false when
        /// creating, connecting, listing or disconnecting fails. Individual delete failures are
        /// only logged and still lead to true, and so does a list call that returns false, since
        /// that only skips the deletes. In POP3, deletes take effect when the session ends in the
        /// update state, so the final Disconnect matters.
        /// </summary>
        public static bool DeleteAllEmailsOnServer(string userEmailAddress, string userPrivatePassword)
        {
            //First make sure there are no more messages on the Pop3Server.

            Global.Log("EmailThread - DeleteAllEmailsOnServer - Now attempting to delete all emails on the POP server.", false);

            // This first instance is immediately replaced by the configured one in the try block
            // below.
            Pop3.Pop3MimeClient popClient = new Pop3.Pop3MimeClient();
            try
            {
                popClient = new Pop3MimeClient("mail.vendor.example", Global.CurrentProgramSettings.MailPort, false, userEmailAddress, userPrivatePassword);
            }
            catch(Exception pe1)
            {
                Global.Log("EmailTherad: Error while trying to create the Pop3MimeClient. Error = " + pe1.Message, true);
                return false;
            }

            try
            {
                popClient.Connect();
            }
            catch (Exception pe2)
            {
                Global.Log("EmailThread: Error while trying to connect to the Pop3MimeClient, error = " + pe2.Message, true);
                return false;
            }

            List<EmailUid> allEmailsOnServer = null;

            bool bResult;

            try
            {
                bResult = popClient.GetUniqueEmailIdList(out allEmailsOnServer);
            }
            catch(Exception e1)
            {
                Global.Log("EmailThread: Error while getting the list of email Ids from the pop3 server, error = " + e1.Message, true);
                // After a listing failure, the session is closed on a best-effort basis; errors
                // from Disconnect are ignored here.
                try
                {
                    popClient.Disconnect();
                }
                catch (Exception)
                {
                }
                return false;
            }

            if (bResult)
            {
                foreach (EmailUid emailUid in allEmailsOnServer)
                {
                    try
                    {
                        popClient.DeleteEmail(emailUid.EmailId);
                    }
                    catch(Exception pe22)
                    {
                        Global.Log("EmailThread: Error while trying to delete email " + emailUid.Uid +". Error = " + pe22.Message, true);
                    }
                }
            }

            try
            {
                popClient.Disconnect();
            }
            catch (Exception e3)
            {
                Global.Log("EmailThread: Error while trying to disconnect from the Pop3 server. Error = " + e3.Message, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The thread body. bForceThrough is never set to true, so the loop only ends through an
        /// abort, which the catch below logs, or through some other exception escaping. Each pass
        /// refreshes the log throttle, rebuilds the user list with the logged-in user first, and
        /// then visits each user. A visit sends the outbox, connects, checks, disconnects, starts
        /// the sent-mail thread and waits. A transport retry restarts the whole list.
        /// </summary>
        public static void DoMultiUserWork()
        {
            try
            {
                Global.Log("ThreadCheckEmail - waiting for the App.xaml.cs thread to finish initialization...", false);

                // Blocks until the application's start-up code signals that initialization is
                // finished.
                Global.threadEmailWaitEvent.WaitOne();

                Global.Log("ThreadCheckEmail - done waiting!", false);

                // Gives m_popClient a non-null value before any connect. ConnectToPop3Server
                // replaces it on every visit.
                m_popClient = new Pop3.Pop3MimeClient();
                RxMailMessage mailMessage = new RxMailMessage();

                m_writeToLogTimeStamp = DateTime.Today;
                m_bWriteToLogFile = false;


                bool bSpeakGreeting = true;
                NewEmailsFound = false;

                bool bForceThrough = false;

                while (!bForceThrough)
                {
                    m_bWriteToLogFile = false;

                    //if it's time to write to the log file
                    DateTime curTimeStamp = DateTime.Now;
                    // Example: if the stamp is 09:00 and this pass starts at 09:05:30, that is 5.5
                    // minutes, which is more than 5, so this pass logs verbosely and the stamp
                    // becomes 09:05:30.
                    if (curTimeStamp.Subtract(m_writeToLogTimeStamp).TotalMinutes > 5)
                    {
                        m_bWriteToLogFile = true;
                        m_writeToLogTimeStamp = DateTime.Now;
                    }

                    //Get a list of the current user directories that are loaded
                    List<string> userPaths = Global.GetUserDirectories();

                    //Move the current user to the front of the list
                    if (Global.CurrentUserData != null)
                    {
                        // Moves the logged-in user's directory to the front so that user is served
                        // first on every pass. Remove and Contains use exact string equality here.
                        if (userPaths.Contains(Global.CurrentUserData.UserDirectoryPath))
                        {
                            userPaths.Remove(Global.CurrentUserData.UserDirectoryPath);
                            userPaths.Insert(0, Global.CurrentUserData.UserDirectoryPath);
                        }
                    }

                    //we'll use this to restart the foreach below on communications errors like POP and SMTP
                    b_retryTheCurrentUser = false;

                    // A retry reruns the entire user list from its first entry, which is the
                    // logged-in user, not just the user whose transfer failed.
                    do
                    {
                        foreach (string userPath in userPaths)
                        {
                            // True only for the logged-in user. That user has the whole outbox
                            // sent and all new messages downloaded in one visit; other users get
                            // one outgoing and one incoming message per visit.
                            bool bDownloadAllNewMessages = false;

                            checkEmailForThisUser = null;

                            if (Global.CurrentUserData != null)
                            {
                                // This is a substring match, so a path that contains the logged-in
                                // user's path is also treated as that user.
                                if (userPath.Contains(Global.CurrentUserData.UserDirectoryPath))
                                {
                                    bDownloadAllNewMessages = true;
                                    checkEmailForThisUser = Global.CurrentUserData;

                                    // bSpeakGreeting is local to this method, so the greeting
                                    // plays once per thread start, on the first visit to the
                                    // logged-in user.
                                    if (bSpeakGreeting)
                                    {
                                        bSpeakGreeting = false;

                                        SpeakUserLoginGreeting();
                                    }
                                }
                                else if (Global.MultiUser)
                                {
                                    checkEmailForThisUser = Global.LoadUserData(userPath);

                                    if (m_bWriteToLogFile && checkEmailForThisUser != null)
                                    {
                                        Global.Log("ThreadCheckEmail - setting the current user to " + checkEmailForThisUser.UserDirectoryPath, false);
                                    }
                                }
                            }
                            else if (Global.MultiUser)
                            {
                                checkEmailForThisUser = Global.LoadUserData(userPath);

                                if (m_bWriteToLogFile && checkEmailForThisUser != null)
                                {
                                    Global.Log("ThreadCheckEmail - setting the current user to " + checkEmailForThisUser.UserDirectoryPath, false);
                                }
                            }

                            if (checkEmailForThisUser != null)
                            {
                                // Outgoing mail is handled before the POP session, so a user's
                                // replies go out before new incoming mail is fetched.
                                if (!isOutBoxEmpty())
                                {
                                    Global.Log("ThreadCheckEmail - Outbox is non-empty for " + checkEmailForThisUser.UserDirectoryPath + " - let's try to send it...", false);

                                    SendOutbox(bDownloadAllNewMessages);
                                }

                                bool bConnectSuccess = ConnectToPop3Server();

                                if (bConnectSuccess)
                                {
                                    bool bRestartRightAway = false;

                                    bool bCheckSuccess = CheckEmailOnServer(bDownloadAllNewMessages, out bRestartRightAway);

                                    // The POP session is closed before the sent-mail thread starts
                                    // and before the wait, so it is not held open while waiting.
                                    DisconnectFromPop3Server();

                                    if (Global.CurrentProgramSettings != null)
                                    {
                                        if (!Global.CurrentProgramSettings.DisableDownloadingOfSentEmails)
                                        {
                                            DownloadSentMessages(bDownloadAllNewMessages);
                                        }
                                    }

                                    //If we don't need to restart right away then wait for the next download check
                                    if (!bRestartRightAway)
                                    {
                                        WaitInBetweenPopConnections(bDownloadAllNewMessages);
                                    }

                                    if (b_retryTheCurrentUser)
                                    {
                                        Global.Log("ThreadCheckEmail - DoMultiUserWork - Attempting to retry email downloading for " + checkEmailForThisUser.UserDirectoryPath, false);
                                        // Leaves the foreach; the enclosing do-while sees the flag
                                        // and walks the list again from the start. The database
                                        // update below is skipped on this path.
                                        break;
                                    }
                                    else
                                    {
                                        //This means that the POP server connection was successful so let's update the DB with the users
                                        //currect email #s
                                        if (bCheckSuccess)
                                        {
                                            // CheckEmailOnServer returns true only on a pass where
                                            // the server held no new messages, so the database is
                                            // updated only on quiet passes.
                                            POSTUpdateUser.UpdateDBWithCurrentUser(checkEmailForThisUser);
                                        }
                                    }
                                }
                                else
                                {
                                    //If we are in multi-user mode then just wait the normal amount of time until
                                    //POP connects again.
                                    //If we are not in multi-user mode then keep waiting until the configured error time has passed
                                    if (Global.CurrentProgramSettings.MultiUser)
                                    {
                                        WaitInBetweenPopConnections(bDownloadAllNewMessages);
                                    }
                                    else
                                    {
                                        Global.Log("EmailThread - DoMultiUserWork - Waiting for " +
                                            Global.CurrentProgramSettings.TimeBetweenPOPServerConnectsOnErrorMinutes +
                                            " minutes before checking POP server again...", true);

                                        DateTime startTime = DateTime.Now;

                                        do
                                        {
                                            WaitInBetweenPopConnections(bDownloadAllNewMessages);

                                            DateTime curTime = DateTime.Now;
                                            TimeSpan ts = curTime.Subtract(startTime);


                                            if (ts.TotalMinutes >= Global.CurrentProgramSettings.TimeBetweenPOPServerConnectsOnErrorMinutes)
                                            {
                                                //if we're in here then we've waited the time requested
                                                break;
                                            }
                                        }
                                        while (true);
                                    }
                                }
                            }
                        }

                    } while (b_retryTheCurrentUser);

                    if (b_retryTheCurrentUser)
                    {
                        b_retryTheCurrentUser = false;//reset this flag now that we are trying to take care of it
                    }

                }
            }
            catch (ThreadAbortException)
            {
                Global.Log("ThreadCheckEmail - DoMultiUserWork - Thread was aborted exception caught. But .NET will throw another anyways...", false);
            }
        }

        /// <summary>
        /// Starts the sent-mail thread for the current user unless one from an earlier visit is
        /// still running. In that case this visit's request is dropped rather than queued.
        /// </summary>
        private static void DownloadSentMessages(bool bDownloadAllMessages)
        {
            if (checkEmailForThisUser != null)
            {
                bool bCreateThread = false;

                if (threadGetSentMail == null)
                {
                    bCreateThread = true;
                }
                else
                {
                    if (!threadGetSentMail.IsAlive)
                    {
                        bCreateThread = true;
                    }
                }

                if (bCreateThread)
                {
                    threadGetSentMail = ThreadGetSentMail.Initialize(checkEmailForThisUser, bDownloadAllMessages);
                }
            }
        }

        /// <summary>
        /// Stops a running sent-mail thread; exceptions from Abort are discarded.
        /// </summary>
        private static void AbortThreadGetSentMail()
        {
            if (threadGetSentMail != null && threadGetSentMail.IsAlive)
            {
                try
                {
                    threadGetSentMail.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Lists the server's messages and keeps those not already downloaded or marked as
        /// problems. It trims duplicate control messages, then downloads each remaining one,
        /// handling oversized, failed and successful fetches differently. It returns true only when
        /// connected, both server queries succeed, and no new messages were found; any pass that
        /// processes messages returns false. A not-connected client returns false without logging.
        /// bRestartRightAway is set when GetEmail asks for a retry.
        /// </summary>
        private static bool CheckEmailOnServer(bool downloadAllNewMessages, out bool bRestartRightAway)
        {
            RxMailMessage mailMessage = new RxMailMessage();

            b_retryTheCurrentUser = false;
            bRestartRightAway = false;
            bool success = false;

            if (m_popClient == null)
            {
                return false;
            }

            if (m_popClient.isConnected())
            {
                m_popClient.IsCollectRawEmail = true;
                
                //Get total emails and inbox size in bytes
                int messageCount = 0;
                int mailboxSize = 0;
                bool bResult;

                try
                {
                    // The count and size are not used further. A true result only gates the next
                    // step.
                    bResult = m_popClient.GetMailboxStats(out messageCount, out mailboxSize);
                }
                catch (Exception e)
                {
                    Global.Log("EmailThread: Error while getting mailbox stats, error = " + e.Message, true);
                    return false;
                }

                if (bResult)
                {
                    List<EmailUid> allEmailsOnServer = null;
                    
                    try
                    {
                        bResult = m_popClient.GetUniqueEmailIdList(out allEmailsOnServer);
                    }
                    catch (Exception e)
                    {
                        Global.Log("EmailThread: Error while getting the list of email Ids from the pop3 server, error = " + e.Message, true);
                        return false;
                    }

                    if (bResult)
                    {
                        if (m_bWriteToLogFile)
                        {
                            Global.Log("EmailThread: Found " + allEmailsOnServer.Count + " total emails on the server for " + checkEmailForThisUser.UserDirectoryPath + ".", false);
                        }

                        if (Global.CurrentUserData != null)
                        {
                            // DownloadingEmailNow is raised only while the logged-in user's
                            // mailbox is being processed, and it is cleared after the new-message
                            // handling.
                            if (Global.CurrentUserData.UserDirectoryPath == checkEmailForThisUser.UserDirectoryPath)
                            {
                                Global.DownloadingEmailNow = true;
                            }
                        }

                        // Uses checkEmailForThisUser's downloaded, problem and download-last lists
                        // to pick the new messages and set their order.
                        List<EmailUid> newEmails = NewEmailFoundOnServer(allEmailsOnServer);

                        //get the subject of the new emails and if email update bookmark found, then clear it.
                        if (newEmails.Count > 0)
                        {
                            //Detect if the new emails include Update Bookmarks and return the new EmailUids 
                            //Note: this sorting uses up some bandwidth because each subject needs to be downloaded

                            List<EmailUid> newUpdateBookmarkEmails = new List<EmailUid>();
                            List<EmailUid> newConfigurationUpdateEmails = new List<EmailUid>();
                            List<string> headerLines = null;

                            // Fetches only the headers of each new message and inspects just the
                            // first line containing "Subject:". Control messages whose subject
                            // contains "Update Bookmarks" or "Update User State Info" are
                            // collected. If the header command returns false, the message is
                            // simply left unclassified. headerLines is reused by reference from
                            // one message to the next.
                            foreach (EmailUid emailUid in newEmails)
                            {
                                bool b_ResponseFromPopCommand = false;

                                b_ResponseFromPopCommand = m_popClient.GetHeadersCommand(emailUid.EmailId, ref headerLines);

                                if (b_ResponseFromPopCommand)
                                {
                                    foreach (string str in headerLines)
                                    {
                                        if (str.Contains("Subject:"))
                                        {
                                            if (str.Contains("Update Bookmarks"))
                                            {
                                                newUpdateBookmarkEmails.Add(emailUid);
                                                break;
                                            }
                                            else if (str.Contains("Update User State Info"))
                                            {
                                                newConfigurationUpdateEmails.Add(emailUid);
                                                break;
                                            }

                                            break;
                                        }
                                    }
                                }
                            }

                            // Keeps only the last bookmark update in server order. For example,
                            // with [A, B, C], C is removed from this list, and A and B are deleted
                            // from the server and dropped from newEmails, so only C is downloaded.
                            if (newUpdateBookmarkEmails.Count > 1)
                            {
                                //leave only one bookmark update
                                newUpdateBookmarkEmails.RemoveAt(newUpdateBookmarkEmails.Count - 1);

                                foreach (EmailUid eu in newUpdateBookmarkEmails)
                                {
                                    //remove this bookmark update
                                    m_popClient.DeleteEmail(eu.EmailId);
                                    newEmails.Remove(eu);
                                }
                            }

                            // The same trimming applied to configuration updates: the last one is
                            // kept, and earlier ones are deleted on the server and skipped.
                            if (newConfigurationUpdateEmails.Count > 1)
                            {
                                //leave only one configuration update
                                newConfigurationUpdateEmails.RemoveAt(newConfigurationUpdateEmails.Count - 1);

                                foreach (EmailUid eu in newConfigurationUpdateEmails)
                                {
                                    //remove this configuration update
                                    m_popClient.DeleteEmail(eu.EmailId);
                                    newEmails.Remove(eu);
                                }
                            }

                            if (newEmails.Count > 0)
                            {
                                Global.Log("EmailThread: Attempting to download " + newEmails.Count +
                                    " new email(s) from the total email count of " + allEmailsOnServer.Count +
                                    " for " + checkEmailForThisUser.UserDirectoryPath +".", false);

                                foreach (EmailUid emailUid in newEmails)
                                {
                                    //get email size
                                    int messageSize = 0;

                                    try
                                    {
                                        // A size lookup failure ends the download loop for this
                                        // pass; the remaining messages wait for the next pass.
                                        messageSize = m_popClient.GetEmailSize(emailUid.EmailId);
                                    }
                                    catch(Exception e)
                                    {
                                        Global.Log("EmailThread: Error while Getting the Email Size for index " + emailUid.Uid + ", error = " + e.Message, true);
                                        break;
                                    }

                                    //make sure the size was positive
                                    if (messageSize > 0)
                                    {
                                        // For an oversized message, only the body is fetched,
                                        // without attachments. A "too large" reply is built and
                                        // saved for the sender, and the UID is marked as
                                        // downloaded so the message is never fetched again. The
                                        // reply is built from mailMessage even when GetEmail
                                        // returned false.
                                        if (messageSize > Global.CurrentProgramSettings.MaxSizeOfEmailsToDownloadBytes)
                                        {
                                            Global.Log("Emailed received is too large! Size = " + messageSize + ". Max allowable is = " +
                                                Global.CurrentProgramSettings.MaxSizeOfEmailsToDownloadBytes, false);

                                            m_popClient.GetAttachments = false;

                                            bool bGotEmail = false;
                                            try
                                            {
                                                bGotEmail = m_popClient.GetEmail(emailUid.EmailId, ref mailMessage, ref b_retryTheCurrentUser);
                                            }
                                            catch (Exception e)
                                            {
                                                //the connection was lost: leave the email for the retry of this user
                                                Global.Log("EmailThread: Error while getting email (email index = " + emailUid.Uid + "). Error = " + e.Message, true);
                                                // A lost connection ends the loop; the message stays
                                                // unmarked so a later visit can try it again.
                                                break;
                                            }
                                            if (b_retryTheCurrentUser)
                                            {
                                                //if we had to retry the current user, then inform the main thread to restart right away
                                                //no use to wait, and let's try another transaction on that same user
                                                bRestartRightAway = true;
                                            }

                                            if (!bGotEmail)
                                            {
                                                Global.Log("DemoClient had an error when trying to GetEmail index " + emailUid.Uid + (mailMessage.From != null ? " from " + mailMessage.From.Address : ""), true);
                                            }

                                            //Respond to the sender with a "too large email" message
                                            Email tooLargeMessage = new Email(mailMessage, emailUid.Uid, ref checkEmailForThisUser, false);

                                            // Placeholder flags in the template are replaced with
                                            // the current user's names, address, passwords and id
                                            // before the reply is assembled.
                                            string tooLargeReply = Emails.ReplaceFlagsWithProgramConstants("Thank you for your email to FLAG_USERNAME.\n\nFLAG_USERNAME is using the FenveRen Computer System to easily manage their computer. \n\rThe email you sent was too large. Currently FenveRen only accepts emails with total size up to 11 megabytes. If you are sending multiple items try sending each item in a separate message. If you have an image editor, you could also convert them to a smaller size and send them again. \n\rFor more information please visit http://www.vendor.example/support/",
                                                null,
                                                checkEmailForThisUser.FirstName,
                                                checkEmailForThisUser.LastName,
                                                checkEmailForThisUser.FullName,
                                                checkEmailForThisUser.EmailAddress,
                                                checkEmailForThisUser.PublicPassword,
                                                checkEmailForThisUser.GetPrivatePassword(),
                                                checkEmailForThisUser.UserID);

                                            // Appends the measured size. For example, a
                                            // 15000000-byte message adds "Your previous email was
                                            // 15000000 bytes!".
                                            tooLargeReply += "\n\rYour previous email was " + messageSize + " bytes!\n\r";

                                            //Append the previous message to the reply with a return to sender separator
                                            tooLargeReply += Email.FormatMessageAsForwardString(tooLargeMessage, checkEmailForThisUser.EmailAddress);

                                            Global.Log("Sending an error email back to " + tooLargeMessage.EmailAddress, false);

                                            EmailToSend se = new EmailToSend(false,
                                                tooLargeMessage.Sender,
                                                tooLargeMessage.EmailAddress,
                                                tooLargeReply,
                                                Emails.ReplaceFlagsWithProgramConstants("Your email was too large!", null,
                                                checkEmailForThisUser.FirstName,
                                                checkEmailForThisUser.LastName,
                                                checkEmailForThisUser.FullName,
                                                checkEmailForThisUser.EmailAddress,
                                                checkEmailForThisUser.PublicPassword,
                                                checkEmailForThisUser.GetPrivatePassword(),
                                                checkEmailForThisUser.UserID), null, checkEmailForThisUser.UserDirectoryPath);

                                            // The reply is saved rather than sent from here; this
                                            // thread sends no SMTP mail during the download loop.
                                            se.Save();

                                            // Once marked as downloaded, the UID is filtered out
                                            // by NewEmailFoundOnServer on every later pass.
                                            checkEmailForThisUser.SetDownloadedEmailIdList(emailUid.Uid, true);
                                        }
                                        else
                                        {
                                            m_popClient.GetAttachments = true;

                                            bool getEmailSucceeded = false;
                                            string getEmailFailureError = "";

                                            try
                                            {
                                                Global.Log("EmailThread: Attempting to get email UID = " + emailUid.Uid, false);

                                                getEmailSucceeded = m_popClient.GetEmail(emailUid.EmailId, ref mailMessage, ref b_retryTheCurrentUser);
                                                if (b_retryTheCurrentUser)
                                                {
                                                    //if we had to retry the current user, then inform the main thread to restart right away
                                                    //no use to wait, and let's try another transaction on that same user
                                                    bRestartRightAway = true;
                                                }
                                            }
                                            catch(Exception e)
                                            {
                                                Global.Log("EmailThread: Error while getting email (email index = " + emailUid.Uid + "). Error = " + e.Message, true);
                                                getEmailFailureError = e.Message;
                                            }

                                            if (!getEmailSucceeded)
                                            {
                                                // A read failure on the transport is treated as
                                                // temporary. The UID goes on the download-last list
                                                // and a retry is requested, so the outer loop
                                                // restarts and NewEmailFoundOnServer moves this
                                                // message behind the others. Failures without this
                                                // text are handled as permanent below.
                                                if (getEmailFailureError.Contains("Unable to read data from the transport connection"))
                                                {
                                                    Global.Log("ThreadCheckEmail - DoWork - Error while trying to get email " + emailUid.EmailId +
                                                        ". Error = " + getEmailFailureError + ". Resetting and trying to download other email first.", false);

                                                    if (!checkEmailForThisUser.DownloadTheseEmailsLast.ContainsKey(emailUid.Uid))
                                                    {
                                                        checkEmailForThisUser.SetDownloadTheseEmailsLast(emailUid.Uid, true);
                                                    }

                                                    b_retryTheCurrentUser = true;
                                                }
                                                else
                                                {
                                                    if (mailMessage != null && mailMessage.From != null)
                                                    {
                                                        Global.Log("EmailThread: Error when trying to GetEmail from " + mailMessage.From.Address, true);
                                                    }

                                                    Global.Log("EmailThread: Adding Email Index " + emailUid.Uid + " to the problem email list.", false);

                                                    string subject = "Error when downloading email index " + emailUid.Uid + " for user " + checkEmailForThisUser.FullName;
                                                    string emailBody = "Error found while processing email index " + emailUid.Uid + " for email " + checkEmailForThisUser.EmailAddress + "\n\r";

                                                    if (mailMessage != null)
                                                    {
                                                        emailBody += "\n\rPartial original message:\n\r" + mailMessage.MailStructure();
                                                    }

                                                    EmailToSend problemEmail = new EmailToSend(false, "Incompatible Emails",
                                                        "incompatibleemails@vendor.example", emailBody, subject, null, checkEmailForThisUser.UserDirectoryPath);
                                                    problemEmail.Save();

                                                    checkEmailForThisUser.SetProblemEmailIdList(emailUid.Uid, true);
                                                }
                                            }
                                            else
                                            {
                                                //create an Email object from the RxMail
                                                bool bCreateEmail = true;
                                                Email newEmail = null;

                                                try
                                                {
                                                    // checkEmailForThisUser is passed by reference, so
                                                    // this constructor can replace the shared user
                                                    // object. Any exception sends the message down the
                                                    // same problem-list path as a failed download.
                                                    newEmail = new Email(mailMessage, emailUid.Uid, ref checkEmailForThisUser, false);
                                                }
                                                catch (Exception createEmailError)
                                                {
                                                    Global.Log("ThreadCheckEmail: Error while trying to create the Email object from RxMailMessage. Error = " + createEmailError.Message, true);

                                                    string subject = "Error when creating Email object from RxMailMessage for " + checkEmailForThisUser.FullName;
                                                    string emailBody = "Error found while processing email index " + emailUid.Uid + " for email " + checkEmailForThisUser.EmailAddress + "\n\r";

                                                    emailBody += "Error = " + createEmailError.Message;
                                                    emailBody += "\n\rOriginal message:\n\r" + mailMessage.MailStructure();

                                                    EmailToSend problemEmail = new EmailToSend(false, "Incompatible Emails",
                                                        "incompatibleemails@vendor.example", emailBody, subject, null, checkEmailForThisUser.UserDirectoryPath);
                                                    problemEmail.Save();

                                                    checkEmailForThisUser.SetProblemEmailIdList(emailUid.Uid, true);

                                                    bCreateEmail = false;
                                                }

                                                if (bCreateEmail == true)
                                                {
                                                    //now save the email
                                                    bool bSaveSucceeded = newEmail.SaveMessage(emailUid.Uid, checkEmailForThisUser);

                                                    if (mailMessage == null)
                                                    {
                                                        //Because the message has no text BAD BAD!!!
                                                        Console.WriteLine("Email " + emailUid.Uid + " cannot be displayed.");
                                                    }

                                                    if (bSaveSucceeded == true)
                                                    {
                                                        bool bAlreadyDownloaded = false;

                                                        // Only normal or unknown-sender messages raise the
                                                        // alert flag. The main menu is notified only when
                                                        // the message belongs to the logged-in user.
                                                        if (newEmail.IsNormalEmail || newEmail.UnknownSender)
                                                        {
                                                            //Alert the user of a new message...
                                                            ThreadCheckEmail.NewEmailsFound = true;
                                                            if (Global.CurrentUserData != null)
                                                            {
                                                                if (Global.CurrentUserData.UserDirectoryPath == checkEmailForThisUser.UserDirectoryPath)
                                                                {
                                                                    FormMainMenu.NewEmailFound();
                                                                }
                                                            }
                                                        }

                                                        // DownloadedEmailIdList maps each UID to a flag. An
                                                        // existing true entry means the message was already
                                                        // fully marked, so that is logged as an error. An
                                                        // existing false entry is upgraded to true. In both
                                                        // cases bAlreadyDownloaded stops the message from
                                                        // being marked unread again.
                                                        if (checkEmailForThisUser.DownloadedEmailIdList.ContainsKey(emailUid.Uid))
                                                        {
                                                            bool bOutputErrorLog = checkEmailForThisUser.DownloadedEmailIdList[emailUid.Uid];

                                                            if (bOutputErrorLog)
                                                            {
                                                                //We've tried more than one time to download this message...
                                                                //let's call here an error an log it so we can debug!
                                                                Global.Log("Email: This message has already been marked as downloaded, index = "
                                                                    + emailUid.Uid, true);
                                                            }
                                                            else
                                                            {
                                                                Global.Log("Email: Marking email index " + emailUid.Uid + " as downloaded. ", false);

                                                                checkEmailForThisUser.SetDownloadedEmailIdList(emailUid.Uid, true);
                                                            }

                                                            bAlreadyDownloaded = true;
                                                        }
                                                        else
                                                        {
                                                            bAlreadyDownloaded = false;
                                                            checkEmailForThisUser.SetDownloadedEmailIdList(emailUid.Uid, true);
                                                        }

                                                        // Once saved, the UID no longer needs to be placed
                                                        // at the end of the list.
                                                        checkEmailForThisUser.RemoveDownloadTheseEmailsLast(emailUid.Uid);

                                                        //if the bAlreadyDownloaded = true, meaning that another thread is in the middle of downloading
                                                        //and processing this specific email, then don't try to do anything
                                                        //else let's finish up, if it's not a special email then mark it as an unread message
                                                        if (!bAlreadyDownloaded && !newEmail.IsSpecialEmailMessage)
                                                        {
                                                            checkEmailForThisUser.SetDownloadedEmailUnreadList(emailUid.Uid, true);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    try
                                    {
                                        // Processes pending Windows Forms messages for this thread
                                        // between downloads; any failure is only logged.
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                    catch (Exception e1)
                                    {
                                        Global.Log("ThreadCheckEmail - CheckEmailOnServer - Error occured while calling Application.DoEvents - Error = " +
                                            e1.Message, true);
                                    }

                                    //This means a communications error occured and we need to abort the thread, or the one email of this pass was handled
                                    if (b_retryTheCurrentUser || (!downloadAllNewMessages && messageSize > 0))
                                    {
                                        break;
                                    }
                                }
                            }
                            else if (m_bWriteToLogFile)
                            {
                                Global.Log("EmailThread: Found 0 new emails", false);
                            }
                        }
                        else
                        {
                            //We didn't find any new emails on the server...
                            success = true;
                        }

                        Global.DownloadingEmailNow = false;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Instance method that switches checkEmailForThisUser to the Global.CurrentUserData object
        /// when both have exactly the same directory path. It dereferences checkEmailForThisUser
        /// without a null check.
        /// </summary>
        private void changeToGlobalUserIfTheyLoggedIn()
        {
            //test to see if the next retrieved user is the global user, if so, then swith to it
            if (Global.CurrentUserData != null)
            {
                if (Global.CurrentUserData.UserDirectoryPath == checkEmailForThisUser.UserDirectoryPath)
                {
                    checkEmailForThisUser = Global.CurrentUserData;
                }
            }
        }

        /// <summary>
        /// Closes the current POP session. It returns false and logs when Disconnect throws, and
        /// writes a success line only on verbose passes.
        /// </summary>
        private static bool DisconnectFromPop3Server()
        {
            //Log off POP account
            try
            {
                m_popClient.Disconnect();
            }
            catch (Exception e)
            {
                Global.Log("EmailThread: Error while trying to disconnect from the Pop3 server. Error = " + e.Message, true);
                return false;
            }

            if (m_bWriteToLogFile)
            {
                Global.Log("EmailThread: Disconnected from mail server: mail.vendor.example", false);
            }

            return true;
        }

        /// <summary>
        /// Waits in one-second slices. Each slice may announce new mail, checks whether the wait is
        /// over, honours a CheckEmailNow request, and sends the outbox if it holds files. In
        /// multi-user mode the wait ends once more than 0.1 minutes (6 seconds) have passed, which
        /// takes about six or seven slices; otherwise it ends after more than 5 minutes. It always
        /// returns true and clears CheckEmailNow on exit.
        /// </summary>
        private static bool WaitInBetweenPopConnections(bool downloadAllNewMessages)
        {
            DateTime StartTime = DateTime.Now;

            //Let's wait for the next POP check now, checking on outbox for new messages to send as we go.

            bool bFinishedWaiting = false;

            const int numMSecondsToWaitBeforeCheckingOutbox = 1000;

            while (!bFinishedWaiting)
            {
                System.Threading.Thread.Sleep(numMSecondsToWaitBeforeCheckingOutbox);

                int iNumberOfNewEmails = 0;

                if (Global.EmailsForm != null)
                {
                    iNumberOfNewEmails = Global.EmailsForm.GetNumberOfNewMessages();
                }
                
                if (Global.CurrentUserData != null)
                {
                    // Announces when the form reports unread messages and new mail was flagged, or
                    // on the very first wait. Both flags are cleared even when the user being
                    // processed is not the logged-in one, in which case nothing is played or
                    // shown.
                    if ((iNumberOfNewEmails > 0 && NewEmailsFound) || b_firstTime)
                    {
                        b_firstTime = false;
                        NewEmailsFound = false;

                        if (Global.CurrentUserData.UserDirectoryPath == checkEmailForThisUser.UserDirectoryPath)
                        {
                            FormMainMenu.NewEmailFound();

                            ThreadCheckEmail.SpeakUserEmailNotification(iNumberOfNewEmails);
                        }
                    }
                }

                if (Global.CurrentProgramSettings.MultiUser)
                {
                    DateTime CurrentTime = DateTime.Now;

                    TimeSpan ts = CurrentTime.Subtract(StartTime);

                    if (ts.TotalMinutes > 0.1)
                    {
                        bFinishedWaiting = true;
                    }
                }
                else
                {
                    if (DateTime.Now.Subtract(StartTime) > TimeSpan.FromMinutes(5))
                    {
                        bFinishedWaiting = true;
                    }
                }

                // A CheckEmailNow request ends the wait after the current slice; the flag is
                // cleared only when the method returns.
                if(Global.CheckEmailNow == true)
                {
                    bFinishedWaiting = true;
                }

                // Checking the outbox in every slice means queued mail goes out within about a
                // second. The send mode matches the caller: everything for the logged-in user, one
                // message otherwise.
                if (!ThreadCheckEmail.isOutBoxEmpty())
                {
                    SendOutbox(downloadAllNewMessages);
                }
            }

            Global.CheckEmailNow = false;

            return true;
        }

        /// <summary>
        /// Builds a new POP client for the current user on every call, replacing the previous one,
        /// sets its ReadTimeout to 10000 and connects. Only Connect is inside the try: a connect
        /// failure is logged and returns false, while exceptions from the constructor propagate to
        /// DoMultiUserWork.
        /// </summary>
        private static bool ConnectToPop3Server()
        {
            //Connect to POP3 Email server
            m_popClient = new Pop3.Pop3MimeClient("mail.vendor.example", Global.CurrentProgramSettings.MailPort, false,
                checkEmailForThisUser.EmailAddress,
                checkEmailForThisUser.GetPrivatePassword());

            if (m_bWriteToLogFile)
            {
                Global.Log("EmailThread: Connecting to mail server: mail.vendor.example for " +
                    checkEmailForThisUser.UserDirectoryPath, false, ProgramSettings.LogLevels.INFO);
            }
            else
            {
                System.Console.WriteLine("EmailThread: Connecting to mail server: mail.vendor.example for " +
                    checkEmailForThisUser.UserDirectoryPath);
                System.Console.WriteLine("EmailThread: Getting mailbox stats.");
            }

            //Limit the read timeout so that a server that does not respond does not block this thread
            m_popClient.ReadTimeout = 10000;

            try
            {
                m_popClient.Connect();
            }
            catch (Exception e)
            {
                Global.Log("EmailThread - ConnectToPop3Server - Error while trying to connect to the Pop3MimeClient, error = " + e.Message, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the server's messages whose UIDs are on neither the downloaded list nor the
        /// problem list, in server order. Messages on the download-last list are then moved to the
        /// end in that list's key order. For example, with server [a, b, c] and a on the
        /// download-last list, the result is [b, c, a]. checkEmailForThisUser must be non-null. A
        /// null input yields an empty list, though the reorder loop still runs.
        /// </summary>
        public static List<EmailUid> NewEmailFoundOnServer(List<EmailUid> currentEmailsOnServer)
        {
            List<EmailUid> lstrNewEmails = new List<EmailUid>();

            if (currentEmailsOnServer != null)
            {
                foreach (EmailUid emailUid in currentEmailsOnServer)
                {
                    try
                    {
                        // A lookup error for one entry is logged and that message is left out of
                        // the result for this pass.
                        if (!checkEmailForThisUser.DownloadedEmailIdList.ContainsKey(emailUid.Uid) &&
                           !checkEmailForThisUser.ProblemEmailIdList.ContainsKey(emailUid.Uid))
                        {
                            lstrNewEmails.Add(emailUid);
                        }
                    }
                    catch (Exception e)
                    {
                        Global.Log("ThreadCheckEmail: Error while trying to determine if email index " + emailUid.Uid + 
                            " is located in the ProblemEmailIdList or DownloadedEmailIdList, error = " + e.Message, true);
                    }
                }
            }

            EmailUid temp;
            int jj;
            EmailUid emailTemp;

            foreach (string sUid in checkEmailForThisUser.DownloadTheseEmailsLast.Keys)
            {
                // A probe with id 0. IndexOf finds an entry only if EmailUid equality matches this
                // probe to the listed message by UID alone.
                temp = new EmailUid(0, sUid);
                jj = lstrNewEmails.IndexOf(temp);

                if (jj > -1)
                {
                    emailTemp = lstrNewEmails[jj];

                    // Removing and then re-adding moves the message to the end. Keys processed
                    // later end up after keys processed earlier.
                    lstrNewEmails.Remove(emailTemp);
                    lstrNewEmails.Add(emailTemp);
                }
            }

            return lstrNewEmails;
        }
    }
}
