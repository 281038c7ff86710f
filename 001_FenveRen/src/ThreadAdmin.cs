/*
 * Runs a background loop that polls a POP3 mailbox for administrative messages, saves the new
 * ones, and sends queued outgoing messages over SMTP between polls. DoWork waits on a shared
 * event, then on each pass checks for a replacement launcher, connects, lists server ids, and
 * drops ids already recorded as downloaded or as problems. It reads headers to find "New Files"
 * and "Delete User" commands and discards those delivered at or before the last update time, then
 * downloads and saves the rest. Outgoing messages are queued as XML files through
 * EmailToSend.Save, and SendOutbox drains the Outgoing folder while DoWork waits. Global settings
 * hold the downloaded and problem id lists, and Global flags coordinate with other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using Pop3;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace FenveRen
{
  class ThreadAdmin
  {
    /// <summary>
    /// Starts DoWork on a new thread and returns that thread to the caller; the thread starts at
    /// once but blocks inside DoWork until the shared wait event is signalled.
    /// </summary>
    public static Thread Initialize()
    {
      Global.AdminLog("---------------------------------------------", false);
      Thread result = new Thread(new ThreadStart(DoWork));
      result.Start();
      return result;
    }

    /// <summary>
    /// Logs only when an instance of this class is collected, so it is not tied to the end of the
    /// thread started by Initialize.
    /// </summary>
    ~ThreadAdmin()
    {
      Global.AdminLog("AdminThread Ends here-------------------------", false);
    }

    // isOutBoxEmpty
    // Check to see if there are emails to send
    public static bool isOutBoxEmpty()
    {
      // Built by plain concatenation, so CurrentProgramPath must already end with a path
      // separator.
      string OutgoingMessagesPath = Global.CurrentProgramPath + "Admin\\AdminEmails\\Outgoing\\";
      // Only top-level .xml files count as queued messages; other files in the folder are ignored.
      string[] files = System.IO.Directory.GetFiles(OutgoingMessagesPath, "*.xml");
      if (files.Length > 0)
      {
        return false;
      }
      else
      {
        return true;
      }
    }


    // SendOutbox
    // Send Emails over from the Outbox
    public static void SendOutbox()
    {
      string OutgoingMessagesPath = Global.CurrentProgramPath + "Admin\\AdminEmails\\Outgoing\\";
      // When sending is disabled, queued files stay in Outgoing, so the DoWork wait loop calls
      // this again on every 5-second tick and returns at once each time.
      if (!Global.CurrentProgramSettings.DisableSendingEmails)
      {
        MailAddress fromAddress;
        SmtpClient client;
        // One client and one sender address are built and reused for every queued file; if
        // building them fails, the method returns before the sending flag is set.
        try
        {
          client = new SmtpClient("mailhost.example", Global.CurrentProgramSettings.SMTPPort);
          client.UseDefaultCredentials = false;
          client.Credentials = new NetworkCredential(Global.CurrentProgramSettings.LicenseEmailAccount, Global.CurrentProgramSettings.GetLicensePassword());
          fromAddress = new MailAddress(Global.CurrentProgramSettings.LicenseEmailAccount, Global.CurrentProgramSettings.LicenseEmailAccount);
        }
        catch (Exception e)
        {
          Global.AdminLog("ThreadAdmin: SendOutbox - Failure creating SMTP client. " + e.Message, true);
          return;
        }

        // Stays true while the queue is drained and is cleared only after the loop finishes.
        Global.SendingAdminEmailsNow = true;

        EmailToSend e2s;
        MailMessage m;
        MailAddress recipient;
        string subject;

        // Takes a snapshot of the folder, so files queued during this call wait for the next call.
        string[] files = System.IO.Directory.GetFiles(OutgoingMessagesPath, "*.xml");
        foreach (string file in files)
        {
          // Deserialize Email stored on the HD
          try
          {
            // A file that cannot be deserialized or turned into a message is logged and skipped
            // but left in Outgoing, so it is tried again on every later call.
            e2s = EmailToSend.Deserialize(file);

            recipient = new MailAddress(e2s.RecipientEmail, e2s.RecipientName);
            m = new MailMessage(fromAddress, recipient);
            // Every whitespace character becomes one space, so "A\r\nB" turns into "A  B" with two
            // spaces, because CR and LF are replaced separately.
            subject = Regex.Replace(e2s.Subject, @"\s", " "); // need to remove any \n\r codes from the subject
            m.Subject = subject;
            m.Body = e2s.Message;
          }
          catch (Exception err)
          {
            Global.AdminLog("ThreadAdmin: SendOutbox - Error loading email to send: " + file + " " + err.Message, true);
            continue;
          }

          string AdminResults;
          // Successfully sent XML files and copies of attachments end up in this folder.
          string SentMessagesPath = Global.CurrentProgramPath + "Admin\\AdminEmails\\Sent\\";
          bool MessageWasSent = false;

          // if attached
          if (e2s.m_attachmentFileNames != null && e2s.m_attachmentFileNames.Count > 0)
          {
            // Only the first entry in the attachment list is attached; any further names are not
            // used here.
            try
            {
              // Create  the file attachment for this mail message.
              string zipfilename = e2s.m_attachmentFileNames[0];
              System.IO.FileInfo zipFileInfo = new System.IO.FileInfo(zipfilename);

              // Opens the file as a generic binary attachment; its disposition dates are then
              // copied from the file on disk.
              Attachment attachmentFile = new Attachment(zipfilename, MediaTypeNames.Application.Octet);
              // Add time stamp information for the file.
              ContentDisposition disposition = attachmentFile.ContentDisposition;
              disposition.CreationDate = zipFileInfo.CreationTime;
              disposition.ModificationDate = zipFileInfo.LastWriteTime;
              disposition.ReadDate = zipFileInfo.LastAccessTime;
              // Sets the file name the recipient sees to the bare name, without the local folder
              // path.
              disposition.FileName = zipFileInfo.Name;
              // Add the file attachment to this e-mail message.
              m.Attachments.Add(attachmentFile);

              // This log line is written before the send, so it appears even when the send then
              // fails.
              Global.AdminLog("ThreadAdmin: Message sent from " + Global.CurrentProgramSettings.LicenseEmailAccount + " to " + e2s.RecipientEmail + " with attachment: '" + zipFileInfo.Name + "'", false);
              // sendMessage returns an empty string on success and the exception text on an SMTP
              // failure; any other exception escapes to the outer catch below.
              AdminResults = sendMessage(client, m);

              // if there was an error, leave it there, it will be processed again next time
              if (AdminResults != "")
              {
                Global.AdminLog("ThreadCheckEmail - SendOutbox - send failed, leaving the file and will attempt to send it again later. Error = " + AdminResults, true);
                MessageWasSent = false;
              }
              else
              {
                MessageWasSent = true;
              }

              // Releases the attachment after the send attempt; sendMessage has already disposed
              // the message itself.
              attachmentFile.Dispose();

              // Whether or not the message was sent, save a copy of the Zip file we created in the file system
              string nextFileName = SentMessagesPath + zipFileInfo.Name;
              try
              {
                // Overwrites an earlier copy with the same name; this copy is made even when the
                // send failed.
                zipFileInfo.CopyTo(nextFileName, true);
              }
              catch (Exception copyErr)
              {
                // a failed copy must not send the message again
                Global.AdminLog("ThreadAdmin: SendOutbox - could not copy the attachment to the Sent folder. " + copyErr.Message, true);
              }
            }
            catch (Exception err)
            {
              // Any unexpected error leaves the XML file in Outgoing, so the message is tried
              // again on the next call.
              Global.AdminLog("ThreadAdmin: SendOutbox - error sending message with attachment: " + err.Message, true);
              continue;
            }
          }
          else // no attachment
          {
            try
            {
              Global.AdminLog("ThreadAdmin: Message sent from " + Global.CurrentProgramSettings.LicenseEmailAccount + " to " + e2s.RecipientEmail, false);
              // Same result convention as the attachment branch: an empty string means the message
              // was sent.
              AdminResults = sendMessage(client, m);
              if (AdminResults != "")
              {
                Global.AdminLog("ThreadCheckEmail - SendOutbox - send failed, leaving the file and will attempt to send it again later. Error = " + AdminResults, true);
                MessageWasSent = false;
              }
              else
              {
                MessageWasSent = true;
              }
            }
            catch (Exception err)
            {
              Global.AdminLog("ThreadAdmin: SendOutbox - error sending message with no attachments: " + err.Message, true);
              continue;
            }
          } // end no attachment

          // Now move the sent xml file to the "Sent" folder so that we don't try to send it again
          try
          {
            // Only successful sends move the XML file out of Outgoing; failed ones stay for the
            // next call.
            if (MessageWasSent)
            {
              // Finds a free name by appending a counter to the end of the name; if "X" and "X1"
              // already exist, the loop tries "X1" and then settles on "X2".
              string nextFileName = SentMessagesPath + e2s.Name;
              int i = 1;
              string unusedFileName = nextFileName;
              while (System.IO.File.Exists(unusedFileName))
              {
                unusedFileName = nextFileName + i.ToString();
                i++;
              }

              // Moving the file out of Outgoing is what stops it from being picked up again by
              // GetFiles.
              File.Move(file, unusedFileName);
            }
          }
          catch (Exception err)
          {
            Global.AdminLog("ThreadCheckEmail: SendOutbox - could not move to Sent Messages folder. " + err.Message, true);
            continue;
          }

        } // foreach

        // The client is disposed and the flag cleared only after every file in the snapshot has
        // been handled.
        client.Dispose();
        Global.SendingAdminEmailsNow = false;
      }
    }

    /// <summary>
    /// Sends one message and reports the outcome as a string: empty on success, or the exception
    /// text for SMTP errors. Other exception types propagate to the caller. The message is disposed
    /// after both success and SMTP errors, so callers must not reuse it.
    /// </summary>
    private static string sendMessage(SmtpClient client, MailMessage message)
    {
      string messageError = "";
      try
      {
        client.Send(message);
      }
      catch (SmtpFailedRecipientException ex)
      {
        // The recipient lookup relies on the message having at least one To address, which
        // SendOutbox always provides through the MailMessage constructor.
        Global.AdminLog("ThreadAdmin - sendMessage - Failure to send message to " + message.To[0].Address + " error: " + ex.ToString(), true);
        messageError = ex.ToString();
      }
      catch (SmtpException ex)
      {
        Global.AdminLog("General SMTP exception occured while sending a message to " + message.To[0].Address + " error: " + ex.ToString(), true);
        messageError = ex.ToString();
      }
      message.Dispose();

      return messageError;
    }

    /// <summary>
    /// Queues a message to the administrator rather than sending it; SendOutbox delivers it later.
    /// When originalMessage is not null it is appended to the body after a separator. Any failure
    /// is logged and not rethrown, so callers carry on.
    /// </summary>
    public static void SendEmailMessageToAdmin(string subject, string body, string attachment, string originalMessage)
    {
      string nextSubject = subject;
      if (originalMessage != null)
      {
        body += ("\n\rOriginal Message:\n\r------------------------------\n\r" + originalMessage);
      }

      try
      {
        // The recipient name and address are fixed here; the caller supplies only the subject,
        // body and attachment path.
        EmailToSend e2s = new EmailToSend(true, "Administrator", "admin@mailhost.example", body, nextSubject, attachment, null);
        e2s.Save();
      }
      catch (Exception err)
      {
        Global.AdminLog("AdminEmail: Error while trying to send an email to the Administrator!" +
          "\n\rSubject: " + subject +
          "\n\rBody: " + body +
          "\n\rAttachment: " + attachment +
          "\n\rError = " + err.Message, true);
      }
    }

    /// <summary>
    /// Same queuing pattern as SendEmailMessageToAdmin, to a different fixed recipient, with no
    /// attachment and no original message.
    /// </summary>
    public static void SendEmailMessageToIPAddress(string subject, string body)
    {
      string nextSubject = subject;
      try
      {
        EmailToSend e2s = new EmailToSend(true, "IP Address", "ipaddress@mailhost.example", body, nextSubject, null, null);
        e2s.Save();
      }
      catch (Exception err)
      {
        Global.AdminLog("AdminEmail: Error while trying to send an email to IP Address!" +
          "\n\rSubject: " + subject +
          "\n\rBody: " + body +
          "\n\rError = " + err.Message, true);
      }
    }

    /// <summary>
    /// Endless polling loop with no exit path; each pass reconnects, downloads new administrative
    /// messages, disconnects and then waits.
    /// </summary>
    public static void DoWork()
    {
      Global.AdminLog("AdminEmailThread - waiting for the App.xaml.cs thread to finish initialization...", false);
      // Blocks with no timeout until another part of the program sets this event.
      Global.threadAdminEmailWaitEvent.WaitOne();
      Global.AdminLog("AdminEmailThread - done waiting!", false);

      // Holds the time of the last verbose pass. Starting at midnight today means the first pass
      // logs verbosely unless the program starts within five minutes after midnight.
      DateTime TheOldDay = DateTime.Today;
      bool ConnectionMessagesDisplayed = false;

      RxMailMessage mailMessage = new RxMailMessage();
      bool reInitializeConnectionBecauseOfTimeout = false;
      // Replaced by a new client at the top of every pass, so no connection state carries over
      // between passes.
      Pop3MimeClient pop3Client = new Pop3MimeClient();
      // Reused by reference for every header request in a pass, so its contents always come from
      // the latest GetHeadersCommand call.
      List<string> listOfHeaders = null;

      while (true)
      {
        // Runs once per pass, before connecting, so a launcher placed in Admin\Updates is
        // installed within one polling cycle.
        checkForNewFenveRenLauncherAndUpdateIt();

        pop3Client = new Pop3MimeClient("mailhost.example",
          Global.CurrentProgramSettings.MailPort, false,
          Global.CurrentProgramSettings.LicenseEmailAccount,
          Global.CurrentProgramSettings.GetLicensePassword());

        ConnectionMessagesDisplayed = false;
        // Passes more than five minutes after the last verbose pass write connection messages to
        // the admin log; the others write them only to the console.
        if (DateTime.Now.Subtract(TheOldDay).TotalMinutes > 5)
        {
          ConnectionMessagesDisplayed = true;
          Global.AdminLog("AdminEmailThread: Connecting to mail server: mailhost.example", false);
          Global.AdminLog("AdminEmailThread: Getting mailbox stats.", false);
        }
        else
        {
          System.Console.WriteLine("AdminEmailThread: Connecting to mail server: mailhost.example");
          System.Console.WriteLine("AdminEmailThread: Getting mailbox stats.");
        }

        pop3Client.ReadTimeout = 10000;
        try
        {
          pop3Client.Connect();
        }
        catch (Exception err)
        {
          Global.AdminLog("AdminEmailThread - DoWork - Error while trying to connect to the Pop3MimeClient, error = " + err.Message, true);
          Global.AdminLog("AdminEmailThread - DoWork - Waiting for 5 minutes...", true);
          // After this wait the code falls through to isConnected; if still not connected, it
          // skips the wait loop and reconnects straight away with a new client.
          Thread.Sleep(300000);
        }

        if (pop3Client.isConnected())
        {
          pop3Client.IsCollectRawEmail = true;

          int numEmails = 0;
          int totalSize = 0;
          bool retMailboxStats = false;
          try
          {
            // Only the success flag is used; the returned count and size do not limit what is
            // downloaded.
            retMailboxStats = pop3Client.GetMailboxStats(out numEmails, out totalSize);
          }
          catch (System.Exception err)
          {
            Global.AdminLog("EmailThread: Error while getting mailbox stats, error = " + err.Message, true);
          }

          if (retMailboxStats)
          {
            // Given the number of emails on the server, get the unique email id list
            List<EmailUid> currentEmailsOnServer = null;
            bool ret = false;
            try
            {
              // currentEmailsOnServer is used only when ret is true; on failure no download
              // happens, but the disconnect and wait still run.
              ret = pop3Client.GetUniqueEmailIdList(out currentEmailsOnServer);
            }
            catch (System.Exception err)
            {
              Global.AdminLog("AdminEmailThread: Error while getting the list of email Ids from the pop3 server, error = " + err.Message, true);
            }

            if (ret)
            {
              if (ConnectionMessagesDisplayed)
              {
                Global.AdminLog("AdminEmailThread: Found " + currentEmailsOnServer.Count + " emails on the server.", false);
              }

              // Create a user id list of all the emails that haven't been downloaded yet
              List<EmailUid> newEmailsLocatedOnServer = NewEmailFoundOnServer(currentEmailsOnServer);

              // Download only new emails
              if (newEmailsLocatedOnServer.Count > 0)
              {
                // find the duplicates "new message" commands
                List<EmailUid> listOfDuplicateNewMessageCommands = new List<EmailUid>();
                // The uid lists and date lists are filled together, so each uid and its delivery
                // date share an index, which RemoveRedundantAdminMessagesFromNewList relies on.
                List<EmailUid> listOfDuplicateDeleteUserCommands = new List<EmailUid>();
                List<DateTime> listOfDuplicateNewMessageCommandsDeliveryDate = new List<DateTime>();
                List<DateTime> listOfDuplicateDeleteUserCommandsDeliveryDate = new List<DateTime>();

                foreach (EmailUid uid in newEmailsLocatedOnServer)
                {
                  bool ret2 = false;
                  // When headers cannot be fetched, the message is not classified and stays in the
                  // list as an ordinary message.
                  ret2 = pop3Client.GetHeadersCommand(uid.EmailId, ref listOfHeaders);
                  if (ret2)
                  {
                    bool SuccessfulInTryingToParseDate = false;
                    DateTime EmailDeliveryDateTimeUniversal = DateTime.MinValue;
                    string typeOfAdminCommand = null;
                    foreach (string line in listOfHeaders)
                    {
                      if (line.StartsWith("Subject:"))
                      {
                        // "New Files" is tested first, so a subject that contains both phrases
                        // counts as a New Files command.
                        if (line.Contains("New Files"))
                        {
                          typeOfAdminCommand = "New Files";
                        }
                        else if (line.Contains("Delete User"))
                        {
                          typeOfAdminCommand = "Delete User";
                        }
                      }
                      else if (line.StartsWith("Date: "))
                      {
                        try
                        {
                          // Parses the rest of the header with DateTime.Parse and converts it to
                          // UTC; a parse failure is logged, and the message then counts as
                          // ordinary.
                          string UniversalStringForParsingEmailHeaderData = line.Substring(("Date: ").Length);
                          DateTime nextTimeValue = DateTime.Parse(UniversalStringForParsingEmailHeaderData);
                          EmailDeliveryDateTimeUniversal = nextTimeValue.ToUniversalTime();
                          SuccessfulInTryingToParseDate = true;
                        }
                        catch (Exception)
                        {
                          Global.AdminLog("DoWork - Error while trying to acquire the email delivery date from email UID " + uid.Uid + " from the header " + line, true);
                        }
                      }
                      // Scanning stops only when both the command type and the date are known;
                      // otherwise every header line is read.
                      if (typeOfAdminCommand != null && SuccessfulInTryingToParseDate) break;
                    } // each line in list

                    // if any unsuccessful in parsing the admin command in subject line or the time, then default to assuming it's a normal email to process
                    if (typeOfAdminCommand == null || !SuccessfulInTryingToParseDate)
                    {
                      // it stays in the list and is marked as downloaded once it has been downloaded
                    }
                    else if (typeOfAdminCommand == "Delete User")
                    {
                      // Delete User commands are recorded here together with their delivery dates
                      // and are filtered separately from New Files commands.
                      listOfDuplicateDeleteUserCommands.Add(uid);
                      listOfDuplicateDeleteUserCommandsDeliveryDate.Add(EmailDeliveryDateTimeUniversal);
                    }
                    else if (typeOfAdminCommand == "New Files")
                    {
                      listOfDuplicateNewMessageCommands.Add(uid);
                      listOfDuplicateNewMessageCommandsDeliveryDate.Add(EmailDeliveryDateTimeUniversal);
                    }
                  }
                } // index


                // Command messages delivered at or before TimeOfLastUpdate are marked downloaded
                // and removed from the list; newer commands and ordinary messages remain.
                RemoveRedundantAdminMessagesFromNewList(listOfDuplicateNewMessageCommands, listOfDuplicateNewMessageCommandsDeliveryDate, ref newEmailsLocatedOnServer);
                RemoveRedundantAdminMessagesFromNewList(listOfDuplicateDeleteUserCommands, listOfDuplicateDeleteUserCommandsDeliveryDate, ref newEmailsLocatedOnServer);


                if (newEmailsLocatedOnServer.Count > 0)
                {
                  Global.AdminLog("AdminEmailThread: Attempting to download " + newEmailsLocatedOnServer.Count + " email(s).", false);
                  foreach (EmailUid uid in newEmailsLocatedOnServer)
                  {
                    int size = 0;
                    try
                    {
                      // An error here stops the whole download pass; the remaining messages stay
                      // new and are tried on a later pass.
                      size = pop3Client.GetEmailSize(uid.EmailId);
                    }
                    catch (System.Exception err)
                    {
                      Global.AdminLog("AdminEmailThread: Error while Getting the Email Size for index " + uid.Uid + ", error = " + err.Message, true);
                      break;
                    }
                    // Messages with a size of zero are skipped without being recorded, so they
                    // come up as new again on the next pass.
                    if (size > 0)
                    {
                      pop3Client.GetAttachments = true;

                      bool ret2 = false;
                      string errorMessage = "";
                      try
                      {
                        Global.AdminLog("AdminEmailThread: Attempting to get email UID = " + uid.Uid, false);
                        // GetEmail can set reInitializeConnectionBecauseOfTimeout through the ref
                        // parameter, which ends this pass after the current message.
                        ret2 = pop3Client.GetEmail(uid.EmailId, ref mailMessage, ref reInitializeConnectionBecauseOfTimeout);
                      }
                      catch (System.Exception err)
                      {
                        Global.AdminLog("AdminEmailThread: Error while getting email (email index = " + uid.Uid + "). Error = " + err.Message, true);
                        errorMessage = err.Message;
                      } //catch 
                      if (!ret2)
                      {
                        // A transport read error is not counted as a problem message: the id stays
                        // unrecorded, and the pass ends so a fresh connection can retry it later.
                        if (errorMessage.Contains("Unable to read data from the transport connection"))
                        {
                          Global.AdminLog("AdminEmailThread - DoWork - Error while trying to get email " + uid.EmailId + ". Error = " + errorMessage + ". Resetting and trying to download other email first.", false);
                          reInitializeConnectionBecauseOfTimeout = true;
                        }
                        else
                        {
                          // Log to main gui for debugging.
                          if (mailMessage != null && mailMessage.From != null)
                          {
                            Global.AdminLog("AdminEmailThread: Error when trying to GetEmail from " + mailMessage.From.Address, true);
                          }

                          // Add email Uid to the problem list of emails so that we don't download it next time
                          Global.AdminLog("AdminEmailThread: Adding Email Index " + uid.Uid + " to the problem email list.", false);

                          // Send an email out about the error
                          string subjectLine = "Error when downloading email index " + uid.Uid + " for license " + Global.CurrentProgramSettings.LicenseEmailAccount;
                          string messageBody = "Error found while processing email index " + uid.Uid + " for email " + Global.CurrentProgramSettings.LicenseEmailAccount + "\n\r";
                          if (mailMessage != null)
                          {
                            messageBody += "\n\rPartial original message:\n\r" + mailMessage.MailStructure();
                          }
                          // Any other failure queues a report and adds the id to the problem list,
                          // so NewEmailFoundOnServer excludes it from then on.
                          EmailToSend s = new EmailToSend(true, "Incompatible Emails", "incompatibleemails@mailhost.example", messageBody, subjectLine, null, null);
                          s.Save();

                          Global.CurrentProgramSettings.SetProblemAdminEmailIdList(uid.Uid, true);
                        }
                      }
                      else // email retrieved
                      {
                        bool bRetVal = true;
                        AdminEmail e2r = null;
                        try
                        {
                          // Building the AdminEmail can fail; that case is handled like a download
                          // failure, with a report and the id added to the problem list.
                          e2r = new AdminEmail(mailMessage);
                        }
                        catch (Exception err)
                        {
                          Global.AdminLog("AdminEmailThread: Error while trying to create the Email object from RxMailMessage. Error = " + err.Message, true);

                          string subjectLine = "Error when creating Email object from RxMailMessage for " + Global.CurrentUserData.FullName;
                          string messageBody = "Error found while processing email index " + uid.Uid + " for email " + Global.CurrentUserData.EmailAddress + "\n\r";
                          messageBody += "\n\rOriginal message:\n\r" + mailMessage.MailStructure();
                          EmailToSend s = new EmailToSend(true, "Incompatible Emails", "incompatibleemails@mailhost.example", messageBody, subjectLine, null, null);
                          s.Save();

                          Global.CurrentProgramSettings.SetProblemAdminEmailIdList(uid.Uid, true);
                          bRetVal = false;
                        }

                        if (bRetVal)
                        {
                          // The message is saved first and only then recorded as downloaded.
                          e2r.Save();
                          Global.CurrentProgramSettings.SetDownloadedAdminEmailIdList(uid.Uid, true);
                        }
                      }
                    } // if (size > 0)

                    // Resets the flag and leaves the download loop; the outer loop then reconnects
                    // with a new client on the next pass.
                    if (reInitializeConnectionBecauseOfTimeout)
                    {
                      reInitializeConnectionBecauseOfTimeout = false;
                      break;
                    }
                  } // foreach email we need to download
                } // if at least 1 email to download
              }
              else if (ConnectionMessagesDisplayed)
              {
                Global.AdminLog("AdminEmailThread: Found 0 new emails", false);
              }
            }
          }


          try
          {
            // Disconnect errors are only logged, so the wait and the next pass go ahead
            // regardless.
            pop3Client.Disconnect();
          }
          catch (System.Exception err)
          {
            Global.AdminLog("AdminEmailThread: Error while trying to disconnect from the Pop3 server. Error = " + err.Message, true);
          }

          if (ConnectionMessagesDisplayed)
          {
            Global.AdminLog("AdminEmailThread: Disconnected from mail server: mailhost.example", false);
          }

          // Ticks every 5 seconds and ends once more than 3 minutes have passed, about 36 to 37
          // ticks, or as soon as CheckEmailNow is set; each tick sends the outbox if it is not
          // empty. CheckEmailNow is not reset here, so while it stays set each wait lasts only one
          // tick.
          DateTime waitingTime = DateTime.Now;
          bool WaitAgainBecauseEmailBoxNotRead = false;
          while (!WaitAgainBecauseEmailBoxNotRead)
          {
            Thread.Sleep(5000);
            // if timeout => check admin emails again, or something wrong, user interrupt 
            if (DateTime.Now.Subtract(waitingTime) > TimeSpan.FromMinutes(3))
            {
              WaitAgainBecauseEmailBoxNotRead = true;
            }
            // check the emails again, user interrupt
            if (Global.CheckEmailNow)
            {
              WaitAgainBecauseEmailBoxNotRead = true;
            }

            if (!isOutBoxEmpty())
            {
              SendOutbox();
            }
          }
        }
        // Updated only after verbose passes, so verbose connection logging comes back roughly
        // every five minutes.
        if (ConnectionMessagesDisplayed)
        {
          TheOldDay = DateTime.Now;
          ConnectionMessagesDisplayed = false;
        }
      }
    }

    /// <summary>
    /// The two lists are parallel, pairing each uid with its delivery date by index. Nothing
    /// happens when they are empty or of different lengths. A uid whose date is at or before
    /// TimeOfLastUpdate is marked downloaded and removed from newEmailIds. For example, with a last
    /// update at 12:00, a command delivered at 11:59 is dropped and one delivered at 12:01 is kept.
    /// </summary>
    public static void RemoveRedundantAdminMessagesFromNewList(List<EmailUid> listOfDuplicateNewMessageCommands, List<DateTime> listOfDuplicateNewMessageCommandsDeliveryDate, ref List<EmailUid> newEmailIds)
    {
      if (listOfDuplicateNewMessageCommands.Count >= 1 && listOfDuplicateNewMessageCommands.Count == listOfDuplicateNewMessageCommandsDeliveryDate.Count)
      {
        Global.Log("Attempting to Remove Admin Messages that arrived before TimeOfLastUpdate which is: " + Global.CurrentProgramSettings.TimeOfLastUpdate.ToString(), false);
        int iTime = 0;
        foreach (EmailUid uid in listOfDuplicateNewMessageCommands)
        {
          // CompareTo compares tick values only, so it relies on TimeOfLastUpdate being held in
          // UTC like the parsed delivery dates.
          if (Global.CurrentProgramSettings.TimeOfLastUpdate.CompareTo(listOfDuplicateNewMessageCommandsDeliveryDate[iTime]) >= 0)
          {
            Global.Log("  Reject updated email because earlier: " + uid.Uid, false);
            Global.CurrentProgramSettings.SetDownloadedAdminEmailIdList(uid.Uid, true);
            // The uid was taken from newEmailIds itself, so Remove finds that same entry.
            newEmailIds.Remove(uid);
          }
          else
          {
            Global.Log("  Accepted update email: " + uid.Uid, false);
          }
          iTime++;
        }
      }
    }

    // NewEmailFoundOnServer
    // Given a List of emails located on the server
    // return the list of emails which can be downloaded b/c we haven't downloaded them 
    // or flagged them as erroring out
    public static List<EmailUid> NewEmailFoundOnServer(List<EmailUid> currentEmailsOnServer)
    {
      // A null input gives an empty list; otherwise server order is kept, and an id is excluded if
      // either the downloaded or the problem list contains it.
      List<EmailUid> missingEmailIndexes = new List<EmailUid>();

      if (currentEmailsOnServer != null)
      {
        foreach (EmailUid uid in currentEmailsOnServer)
        {
          try
          {
            if (!Global.CurrentProgramSettings.DownloadedAdminEmailIdList.ContainsKey(uid.Uid) && !Global.CurrentProgramSettings.ProblemAdminEmailIdList.ContainsKey(uid.Uid))
            {
              missingEmailIndexes.Add(uid);
            }
          }
          catch (System.Exception err)
          {
            // A lookup error skips only this id for the current pass; the id is checked again on
            // the next pass.
            Global.AdminLog("ThreadCheckEmail: Error while trying to determine if email index " + uid.Uid + " is located in the ProblemEmailIdList or DownloadedEmailIdList, error = " + err.Message, true);
          }
        }
      }

      return missingEmailIndexes;
    }

    /// <summary>
    /// Uses paths relative to the current working directory, unlike the outbox, which uses
    /// CurrentProgramPath. Any existing launcher is moved into Admin\Recycled under a name prefixed
    /// with the date, hour and minute. The update then takes its place, and a notice is queued to
    /// the administrator.
    /// </summary>
    private static void checkForNewFenveRenLauncherAndUpdateIt()
    {
      string sourceLauncherFileName = "Admin\\Updates\\FenveRenLauncher.exe";
      if (File.Exists(sourceLauncherFileName))
      {
        try
        {
          if (!Directory.Exists("Admin\\Recycled\\"))
          {
            Directory.CreateDirectory("Admin\\Recycled\\");
          }

          // With a minute-level stamp, a second update in the same minute collides with the
          // earlier recycled file; File.Move then throws, the error is logged, and the update
          // stays in Admin\Updates for a later pass.
          string destinationLauncherFileName = "Admin\\Recycled\\" + DateTime.Now.ToString("yyyyMMdd_HH_mm") + "FenveRenLauncher.exe";
          Global.AdminLog("Attempting to move FenveRenLauncher.exe to " + destinationLauncherFileName, false);

          if (File.Exists("FenveRenLauncher.exe"))
          {
            File.Move("FenveRenLauncher.exe", destinationLauncherFileName);
          }

          Global.AdminLog("Attempting to move " + sourceLauncherFileName + " to FenveRenLauncher.exe", false);
          // If the first move succeeded but this one fails, there is no launcher in the working
          // directory until a later pass moves the update in.
          File.Move(sourceLauncherFileName, "FenveRenLauncher.exe");
          Global.AdminLog(DateTime.Now.ToLongDateString() + " - Successfuly updated program FenveRenLauncher.exe", false);
          // The notice is queued only after both moves have succeeded.
          SendEmailMessageToAdmin("New FenveRenLauncher.exe", "[ThreadAdmin] Noticed you sent a Launcher, so copied FenveRenLauncher.exe over immediately.", null, null);
        }
        catch (System.Exception err)
        {
          Global.AdminLog("Error updating executable (FenveRenLauncher.exe): " + err.Message, true);
        }
      }
    }

  } // class
} // namespace
