/*
 * Downloads one user's sent mail from a POP3 server on a background thread and stores each new
 * message locally. Initialize fills the static user and mode fields and starts GetSentMail, which
 * connects, calls DownloadSentMailFromServer, then disconnects; every step shares the static
 * m_popClient. A message is fetched only if its UID is in neither the user's downloaded table nor
 * the problem table. A successful save marks the UID downloaded, while a failed fetch or
 * conversion saves a report message and marks the UID as a problem, so either way it is skipped on
 * later runs. Unless all messages are requested, at most one message is handled per run.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;    // for the List<> object
using System.Text;                   // for Encoding Sample;
using System.Timers;
using System.Configuration;          // for the configuration file manipulations
using System.Security.Permissions;

namespace FenveRen
{
	/// <summary>
	/// All members are static, so the class holds the state of a single run: the one set up by the
	/// latest Initialize call.
	/// </summary>
	class ThreadGetSentMail
	{
		static Thread T;
        /// <summary>
        /// Created in GetSentMail, replaced by ConnectToPop3Server, and used by the download and
        /// disconnect helpers.
        /// </summary>
        static Pop3.Pop3MimeClient m_popClient = null;
        /// <summary>
        /// Must be set before the thread starts. NewEmailFoundOnServer and the download loop
        /// dereference it directly and rely on the null check in GetSentMail.
        /// </summary>
        public static UserData checkEmailForThisUser;

        /// <summary>
        /// When false, DownloadSentMailFromServer stops after the first new message whose size is
        /// above zero.
        /// </summary>
        static bool m_bDownloadAllMessages;


        public static Thread Initialize(UserData currentUser, bool bDownloadAllMessages)
        {
            // create a new thread and return it for the MainForm object to inspect and wait for when it wants to exit.
            T = new Thread(GetSentMail);
            // BelowNormal priority lets the scheduler favour normal-priority threads, such as the
            // UI thread, over this polling work.
            T.Priority = ThreadPriority.BelowNormal;
            // The static fields are assigned before Start, so the new thread reads this user and
            // mode.
            checkEmailForThisUser = currentUser;
            m_bDownloadAllMessages = bDownloadAllMessages;
            // Start the GetMail thread
            T.Start();

            return T;
        }


        /// <summary>
        /// Thread entry point. Each server call in the helpers catches and logs its own errors; any
        /// other error is logged here and the connection closed. With no user set, nothing connects
        /// and only the exit line is logged.
        /// </summary>
        public static void GetSentMail()
        {
            try
            {
                // ConnectToPop3Server replaces this unconnected client. Until that happens, this
                // is the instance that the catch block's DisconnectFromPop3Server call acts on.
                m_popClient = new Pop3.Pop3MimeClient();
                Pop3.RxMailMessage mailMessage = new Pop3.RxMailMessage();

                if (checkEmailForThisUser != null)
                {
                    // connect to the Pop3 server
                    if ( ConnectToPop3Server() )
                    {
                        DownloadSentMailFromServer();
                        
                        // Reached only after a successful connect; after an error the catch
                        // below disconnects.
                        DisconnectFromPop3Server();
                    }
                }
                // Logged on every normal exit, including when no user was set or the connection
                // failed.
                Global.SentMailLog("ThreadGetSentMail - GetSentMail - Exiting Thread.", false);
            }
            catch ( ThreadAbortException )
            {
                Global.SentMailLog("ThreadGetSentMail - GetSentMail - Thread was aborted exception caught. But .NET will throw another anyways...", false);
            }
            catch ( Exception ex )
            {
                // An error escaping the helpers ends this run only; the next pass starts a new thread.
                Global.SentMailLog("ThreadGetSentMail - GetSentMail - Error while downloading the sent mail, error = " + ex.Message, true);
                DisconnectFromPop3Server();
            }


        }


        /// <summary>
        /// Returns false when there is no client or when the stats or UID-list request throws.
        /// Every other path returns true, including a disconnected client, a false result from
        /// either request, and errors on single messages. GetSentMail ignores the result.
        /// </summary>
        static bool DownloadSentMailFromServer()
        {
            // This single message object is passed by ref to every GetEmail call in the loop
            // below.
            Pop3.RxMailMessage mailMessage = new Pop3.RxMailMessage();
            if (m_popClient == null)
            {
                return false;
            }
            
            if (m_popClient.isConnected())
            {
                m_popClient.IsCollectRawEmail = true;

                int count = 0;

                int size = 0;

                bool getMailboxStatsResults = false;
                
                try
                {
                    // count and size are filled in, but only the boolean result decides whether to
                    // continue.
                    getMailboxStatsResults =  m_popClient.GetMailboxStats(out count, out size);
                }
                catch (Exception ex)
                {
                    Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error while getting mailbox stats, error = "+ex.Message, true);
                    return false;
                }

                if (getMailboxStatsResults)
                {
                    List<Pop3.EmailUid> currentEmailsOnServer = null;

                    bool results = false;
                    try
                    {
                        // Each entry carries a server index (EmailId) and a UID. Server requests
                        // use EmailId, while the download and problem tables are keyed by Uid.
                        results = m_popClient.GetUniqueEmailIdList( out currentEmailsOnServer );
                    }
                    catch (Exception ex)
                    {
                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error while getting the list of email Ids from the pop3 server, error = " + ex.Message, true);
                        return false;
                    }

                    if (results)
                    {
                        // Example: with UIDs A, B and C on the server, where A is already
                        // downloaded and B is in the problem table, only C is returned and
                        // fetched.
                        List<Pop3.EmailUid> newEmailsOnServer = NewEmailFoundOnServer(currentEmailsOnServer);

                        if (newEmailsOnServer.Count > 0)
                        {
                            Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Attempting to download " + newEmailsOnServer.Count + " new email(s) from the total email count of " + currentEmailsOnServer.Count + " for " + checkEmailForThisUser.UserDirectoryPath + ".", false);

                            // Passed by ref to every GetEmail call and never read in this method.
                            bool reconnectNeeded = false;
                            foreach (Pop3.EmailUid tmpEmailUid in newEmailsOnServer)
                            {
                                int tmpSize = 0;
                                try
                                {
                                    // A size error ends the whole loop and leaves the remaining
                                    // new messages for a later run.
                                    tmpSize = m_popClient.GetEmailSize(tmpEmailUid.EmailId);
                                }
                                catch (Exception ex)
                                {
                                    Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error while Getting the Email Size for index " + tmpEmailUid.Uid + ", error = "+ex.Message, true);
                                    break;
                                }

                                // Messages with a size of zero or less are skipped without being
                                // marked, so they are listed as new again on the next run.
                                if (tmpSize > 0)
                                {
                                    m_popClient.GetAttachments = true;
                                    bool result = false;

                                    try
                                    {
                                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Attempting to get email UID = " + tmpEmailUid.Uid, false);
                                        // mailMessage and reconnectNeeded are reused across iterations. If
                                        // GetEmail throws, result stays false and the message is
                                        // handled as a failed download.
                                        result = m_popClient.GetEmail(tmpEmailUid.EmailId, ref mailMessage, ref reconnectNeeded);
                                    }
                                    catch (Exception ex)
                                    {
                                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error while getting email (email index = " + tmpEmailUid.Uid + "). Error = "+ex.Message, true);
                                        string exceptionMessage = ex.Message;
                                    }

                                    // A thrown fetch and a false result both arrive here.
                                    // mailMessage is checked for null because GetEmail receives it
                                    // by ref and can replace it.
                                    if (result == false)
                                    {
                                        if (mailMessage != null)
                                        {
                                            if (mailMessage.From != null)
                                            {
                                                Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error when trying to GetEmail from " + mailMessage.From.Address, true);
                                            }
                                        }
                                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Adding Email Index " + tmpEmailUid.Uid + " to the problem email list.", false);

                                        // Send an email to help us adapt...
                                        string subject = "Error when downloading email index " + tmpEmailUid.Uid + " from user " + checkEmailForThisUser.FullName + "'s Sent Mail!";
                                        // The report body names the UID and the user, and includes
                                        // the message structure when a message object is
                                        // available.
                                        string body = "Error found while processing email index " + tmpEmailUid.Uid + " for email " + checkEmailForThisUser.EmailAddress + "\n\r";

                                        // could be null, so check for null.
                                        if (mailMessage != null)
                                        {
                                            body = body + "\n\rPartial original message:\n\r" + mailMessage.MailStructure();
                                        }
                                        EmailToSend tmpEmail = new EmailToSend(false, "Incompatible Emails", "incompatibleemails@mail.example", body, subject, null, checkEmailForThisUser.UserDirectoryPath);
                                        // Save persists the report through EmailToSend. The UID is
                                        // then recorded in the problem table, so
                                        // NewEmailFoundOnServer leaves it out of future runs.
                                        tmpEmail.Save();
                                        // mark the ProblemEmailHash
                                        checkEmailForThisUser.SetProblemDownloadedSentEmail(tmpEmailUid.Uid, true);
                                    }
                                    else
                                    {
                                        // success stays true only if the Email object is built. If
                                        // building fails, the code takes the same report-and-mark
                                        // path as a failed fetch.
                                        bool success = true;
                                        Email myStoredEmailMessage = null;
                                        // Get is successful, so do something with it.
                                        // if our download stuff is working well, we'll assume that emails saved are already unique, so we won't check if they're unique anymore.
                                        try
                                        {
                                            myStoredEmailMessage = new Email(mailMessage, tmpEmailUid.Uid, ref checkEmailForThisUser, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Error while trying to create the Email object from RxMailMessage. Error = " + ex.Message, true);
                                            // Send an email to help us adapt...
                                            string subject = "Error when creating Email object from RxMailMessage for " + checkEmailForThisUser.FullName + "'s Sent Mail!";
                                            string body = "Error found while processing email index " + tmpEmailUid.Uid + " for email " + checkEmailForThisUser.EmailAddress + "\n\r";
                                            body = body + "Error = " + ex.Message;
                                            body = body + "\n\rOriginal message:\n\r" + mailMessage.MailStructure();
                                            EmailToSend tmpEmail = new EmailToSend(false, "Incompatible Emails", "incompatibleemails@mail.example", body, subject, null, checkEmailForThisUser.UserDirectoryPath);
                                            tmpEmail.Save();
                                            // mark the ProblemEmailHash
                                            checkEmailForThisUser.SetProblemDownloadedSentEmail(tmpEmailUid.Uid, true);
                                            success = false;
                                        }

                                        if (success)
                                        {
                                            // If SaveMessage returns false, the UID is left
                                            // unmarked and will be fetched again on a later run.
                                            bool bSuccessfulSave = myStoredEmailMessage.SaveMessage(tmpEmailUid.Uid, checkEmailForThisUser);
                                            if (bSuccessfulSave)
                                            {
                                                // mark these as downloaded for future referencing
                                                if (checkEmailForThisUser.DownloadedSentMessages.ContainsKey(tmpEmailUid.Uid))
                                                {
                                                    // A UID that is already mapped to true is only
                                                    // logged. A UID mapped to false, or absent from the
                                                    // table, is set to downloaded.
                                                    bool downloaded = (bool)checkEmailForThisUser.DownloadedSentMessages[tmpEmailUid.Uid];
                                                    if (downloaded)
                                                    {
                                                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - This message has already been marked as downloaded, index = " + tmpEmailUid.Uid, true);
                                                    }
                                                    else
                                                    {
                                                        Global.SentMailLog("ThreadGetSentMail - DownloadSentMailFromServer - Marking email index " + tmpEmailUid.Uid + " as downloaded. ", false);
                                                        checkEmailForThisUser.SetDownloadedSentEmailIdList(tmpEmailUid.Uid, true);

                                                    }
                                                }
                                                else
                                                {
                                                    checkEmailForThisUser.SetDownloadedSentEmailIdList(tmpEmailUid.Uid, true);

                                                }
                                            }
                                        }
                                    }
                                }

                        		// This check is skipped when a size error breaks out early.
                        		// Otherwise, with the flag off, only the first new message with a
                        		// size above zero is handled per call, whether it succeeded or failed.
                        		if (m_bDownloadAllMessages == false && tmpSize > 0)
		                        {
                                    break;  // Only download 1 message per iteration from the email server.
		                        }

                                // DoEvents pumps any Windows Forms messages waiting for this
                                // thread. The five-second sleep then spaces out successive fetches
                                // from the server.
                                Application.DoEvents();
                                Thread.Sleep(5000);
                            }   // for
                        }   // if new emails were found
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Builds the list of server messages not yet recorded as downloaded or as problems. A null
        /// input gives an empty list. If checking one UID throws, the error is logged and that UID
        /// is left out, so it is not fetched this run.
        /// </summary>
        public static List<Pop3.EmailUid> NewEmailFoundOnServer(List<Pop3.EmailUid> currentEmailsOnServer)
        {

            List<Pop3.EmailUid> newEmailsOnServer = new List<Pop3.EmailUid>();

            // List of emails that are on the server
            if (currentEmailsOnServer != null)
            {
                // go through all the emails found on the server...
                foreach (Pop3.EmailUid tmpEmailUid in currentEmailsOnServer)
                {
                    try
                    {
                        // if we find it here in either list, then don't add it as a new email...
                        if (!checkEmailForThisUser.DownloadedSentMessages.ContainsKey(tmpEmailUid.Uid))
                        {
                            if (!checkEmailForThisUser.ProblemSentEmailMessagesList.ContainsKey(tmpEmailUid.Uid))
                            {
                                // if we don't find it in either list, then add it as a new email.
                                newEmailsOnServer.Add(tmpEmailUid);
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        Global.SentMailLog("ThreadGetSentMail - NewEmailFoundOnServer - Error while trying to determine if email index "+tmpEmailUid.Uid+" is located in the ProblemSentEmailMessagesList or DownloadedSentMessages, error = " + ex.Message, true);
                    }
                }
            }
            return newEmailsOnServer;
        }


        /// <summary>
        /// Logs the error and returns false if Disconnect throws. This keeps a failed disconnect
        /// from escaping out of GetSentMail's catch block.
        /// </summary>
        static bool DisconnectFromPop3Server()
        {
            try
            {
                m_popClient.Disconnect();
            }
            catch (Exception ex)
            {
                Global.SentMailLog("EmailThread: Error while trying to disconnect from the Pop3 server. Error = " + ex.Message, true);
                return false;
            }

            return true;
        }

        static bool ConnectToPop3Server()
        {
            // A new client is built for each connection from the program's mail port and the
            // user's SendCCEmailAddress and password.
            m_popClient = new Pop3.Pop3MimeClient("mail.example", Global.CurrentProgramSettings.MailPort, false, checkEmailForThisUser.SendCCEmailAddress, checkEmailForThisUser.GetPrivatePassword());
            Global.SentMailLog("ThreadGetSentMail - ConnectToPop3Server - Connecting to mail server: mail.example for " + checkEmailForThisUser.UserDirectoryPath, false);
            m_popClient.ReadTimeout = 10000;
            try
            {
                // A connect failure is logged and returned as false, so GetSentMail skips both the
                // download and the disconnect.
                m_popClient.Connect();
            }
            catch ( Exception ex )
            {
                Global.SentMailLog("ThreadGetSentMail - ConnectToPop3Server - Error while trying to connect to the Pop3MimeClient, error = " + ex.Message, true);
                return false;
            }

            return true;
        }
	}
}
