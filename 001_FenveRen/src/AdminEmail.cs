/*
 * Turns one downloaded licence-mailbox message into a command that is carried out and a record
 * that is kept. The constructor copies the subject, body and delivery date out of the
 * RxMailMessage. Save then chooses the command by a case-sensitive substring match on the subject
 * and runs it. After that it writes the object as XML, whatever the command's outcome.
 * XmlSerializer writes only the public properties, so the message itself is not kept. Only an
 * instance built from a message can save attachments, since they are read from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Xml.Serialization;
using Pop3;

namespace FenveRen
{
    /// <summary>
    /// A mail from the licence mailbox. ThreadAdmin makes one of each new mail it downloads and calls
    /// Save, which carries out the command in the subject and keeps a record of the mail in
    /// Admin\AdminEmails\ (in Admin\AdminEmails\Junk\ when the subject holds no command):
    /// "New Files" - each .zip attachment is kept in Admin\AdminEmails\ and unpacked into
    /// Admin\Updates\. That makes Global.IsFenveRenRestartRequired true, and at the restart the
    /// launcher copies the unpacked tree over the program folder.
    /// "Delete User" - erases the data of the current user, or of every user when the body says
    /// "All Users".
    /// </summary>
    [Serializable]
    public class AdminEmail
    {
        /// <summary>
        /// Subject and body default to empty strings, so the Contains and IndexOf checks never see
        /// null even when the message lacks them.
        /// </summary>
        private string m_subject = "";
        private string m_body = "";
        /// <summary>
        /// Gives the first part of every file name this mail produces.
        /// </summary>
        private DateTime m_deliveryDate;
        /// <summary>
        /// Filled by SaveAndUnzipAttachments and serialized, so the XML record lists where each
        /// attachment was written.
        /// </summary>
        private List<string> m_attachmentFileNames = new List<string>();

        private RxMailMessage m_mailMessage;

        public AdminEmail()
        {
            // for XmlSerializer
        }

        public AdminEmail(RxMailMessage mailMessage)
        {
            m_mailMessage = mailMessage;
            if (mailMessage.Subject != null)
            {
                m_subject = mailMessage.Subject;
            }
            if (mailMessage.Body != null)
            {
                m_body = mailMessage.Body;
            }
            m_deliveryDate = mailMessage.DeliveryDate;
        }

        public void Save()
        {
            // Both keywords can appear in one subject; the if/else below then runs only New Files.
            bool bNewFiles = m_subject.Contains(ProgramSettings.ADMIN_KEYWORD_NEW_ZIP_FILE);
            bool bDeleteUser = m_subject.Contains(ProgramSettings.ADMIN_KEYWORD_DELETE_USER);

            string directory = Global.CurrentProgramPath + ProgramSettings.ADMIN_EMAIL_DIRECTORY;
            if (!bNewFiles && !bDeleteUser)
            {
                directory = Global.CurrentProgramPath + ProgramSettings.ADMIN_EMAIL_JUNK_DIRECTORY;
            }
            // Both the attachments and the .xml use this as their prefix: date and time, then the
            // cleaned subject. Two mails with the same second and subject get the same name, and
            // FileMode.Create overwrites the earlier files.
            string fileName = directory + m_deliveryDate.ToString("yyyyMMdd_HHmmss_") + Email.RemoveInvalidFilenameCharacters(m_subject);

            // Any exception from the command is logged here, so the record below is still written.
            try
            {
                if (bNewFiles)
                {
                    Global.AdminLog("AdminEmail - Save - " + ProgramSettings.ADMIN_KEYWORD_NEW_ZIP_FILE + " command received.", false);
                    SaveAndUnzipAttachments(fileName);
                }
                else if (bDeleteUser)
                {
                    Global.AdminLog("AdminEmail - Save - " + ProgramSettings.ADMIN_KEYWORD_DELETE_USER + " command received.", false);
                    EraseUsers();
                }
                else
                {
                    Global.AdminLog("AdminEmail - Save - No command in the subject \"" + m_subject + "\". Keeping it in " + directory, false);
                }
            }
            catch (Exception e)
            {
                Global.AdminLog("AdminEmail - Save - Error while carrying out \"" + m_subject + "\". Error = " + e.Message, true);
            }

            // Kept as a separate try, so a failed command still leaves an XML record, including
            // the attachment names saved before the failure.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AdminEmail));
                using (FileStream stream = new FileStream(fileName + ".xml", FileMode.Create))
                {
                    serializer.Serialize(stream, this);
                }
            }
            catch (Exception e)
            {
                Global.AdminLog("AdminEmail - Save - Error while trying to serialize " + fileName + ".xml. Error = " + e.Message, true);
            }
        }

        private void SaveAndUnzipAttachments(string filePrefix)
        {
            foreach (Attachment attachment in m_mailMessage.Attachments)
            {
                // When the Content-Disposition carries no file name, the attachment's Name is used
                // instead.
                string name = attachment.ContentDisposition.FileName;
                if (name == null || name == "")
                {
                    name = attachment.Name;
                }
                // For example, an attachment named update.zip is saved as the prefix followed by
                // "_update.zip".
                string savedFile = filePrefix + "_" + Email.RemoveInvalidFilenameCharacters(name);

                using (FileStream stream = new FileStream(savedFile, FileMode.Create))
                {
                    // Rewinds so the copy starts at the first byte, whatever position the stream
                    // was left at.
                    attachment.ContentStream.Seek(0, SeekOrigin.Begin);
                    attachment.ContentStream.CopyTo(stream);
                }
                // Recorded before unpacking, so a zip that fails to unpack is still listed.
                m_attachmentFileNames.Add(savedFile);

                // Lower-casing first lets ".ZIP" and ".Zip" match too.
                if (savedFile.ToLower().EndsWith(".zip"))
                {
                    UnzipIntoUpdates(savedFile);
                }
                else
                {
                    Global.AdminLog("AdminEmail - SaveAndUnzipAttachments - " + savedFile + " is not a zip file. Kept but not unpacked.", true);
                }
            }
        }

        private void UnzipIntoUpdates(string zipFile)
        {
            // FastZip -r -x <zip file> <folder> unpacks the whole tree into the folder. The folder
            // is given without its last backslash, which would escape the closing quote.
            Process unzip = new Process();
            // The unzip program is found relative to the program folder, which is also set as the
            // working directory below.
            unzip.StartInfo.FileName = Global.CurrentProgramPath + ProgramSettings.ZIP_PROGRAM_COMMAND_LINE;
            // Both paths are quoted, so folders with spaces stay single arguments.
            unzip.StartInfo.Arguments = ProgramSettings.ZIP_PROGRAM_EXTRACT_PARAMETERS + "\"" + zipFile + "\" \"" +
                                        Global.CurrentProgramPath + ProgramSettings.UPDATE_DIRECTORY.TrimEnd('\\') + "\"";
            unzip.StartInfo.WorkingDirectory = Global.CurrentProgramPath;
            unzip.StartInfo.UseShellExecute = false;
            unzip.StartInfo.CreateNoWindow = true;

            Global.AdminLog("AdminEmail - UnzipIntoUpdates - Running " + unzip.StartInfo.FileName + unzip.StartInfo.Arguments, false);
            unzip.Start();
            // Blocks the calling thread until the unpack ends, so ExitCode can be read and the
            // next attachment is not started early.
            unzip.WaitForExit();

            if (unzip.ExitCode != 0)
            {
                // A failed unpack is only logged; no exception is thrown, so the remaining
                // attachments are still processed.
                Global.AdminLog("AdminEmail - UnzipIntoUpdates - Unpacking " + zipFile + " failed with exit code " + unzip.ExitCode, true);
            }
            else if (Global.IsFenveRenRestartRequired())
            {
                // Reached only when the exit code is 0 and IsFenveRenRestartRequired returns true.
                // A clean unpack that it does not report leaves no log line.
                Global.AdminLog("AdminEmail - UnzipIntoUpdates - Unpacked " + zipFile + " into " + ProgramSettings.UPDATE_DIRECTORY + ". It is applied at the next restart.", false);
            }
        }

        private void EraseUsers()
        {
            // The flags say what the command asks for, and stay set in the program settings until
            // it is done.
            if (m_body.IndexOf("All Users", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Global.CurrentProgramSettings.EraseAllUsers = true;
            }
            else
            {
                Global.CurrentProgramSettings.EraseCurrentUser = true;
            }
            // Writes the request to disk before any data is removed.
            Global.SaveProgramSettings();

            // Tests the saved flag rather than the body, so an all-users request still pending
            // from earlier wins over a current-user command.
            if (Global.CurrentProgramSettings.EraseAllUsers)
            {
                Global.AdminLog("AdminEmail - EraseUsers - Erasing all users.", false);
                Global.EraseAllUsers();
                Global.CurrentProgramSettings.EraseAllUsers = false;
                // Erasing all users covers the current one too, so both flags are cleared.
                Global.CurrentProgramSettings.EraseCurrentUser = false;
            }
            else
            {
                // With nobody logged in, the current user is the only one there is.
                UserData currentUser = Global.CurrentUserData;
                if (currentUser == null)
                {
                    currentUser = Global.LoadUserData("");
                }
                if (currentUser != null)
                {
                    Global.AdminLog("AdminEmail - EraseUsers - Erasing " + currentUser.UserDirectoryPath, false);
                    Global.EraseCurrentUser(currentUser);
                    // Cleared only after an erase; when no user is found, the flag stays set.
                    Global.CurrentProgramSettings.EraseCurrentUser = false;
                }
                else
                {
                    Global.AdminLog("AdminEmail - EraseUsers - No current user to erase.", true);
                }
            }
            // Stores the cleared flags. If an erase throws, this line is not reached and the flags
            // stay set on disk.
            Global.SaveProgramSettings();
        }

        /// <summary>
        /// These public properties are what XmlSerializer writes to the record and reads back
        /// through the parameterless constructor.
        /// </summary>
        public string Subject
        {
            get { return m_subject; }
            set { m_subject = value; }
        }

        public string Body
        {
            get { return m_body; }
            set { m_body = value; }
        }

        public DateTime DeliveryDate
        {
            get { return m_deliveryDate; }
            set { m_deliveryDate = value; }
        }

        public List<string> AttachmentFileNames
        {
            get { return m_attachmentFileNames; }
            set { m_attachmentFileNames = value; }
        }
    }
}
