/*
 * Builds server requests by filling a SerializedPosts object with a URL, a post type and named
 * form fields, then handing it to SerializedPosts.Save. The file-upload methods read a whole local
 * file into one string field, log and give up on any read error, and tag the request with the
 * caller's update time. UpdateDBWithCurrentUser is the entry point for a user's changed data: it
 * fetches one timestamp, stamps each dirty part with it, saves that part locally and, for
 * bookmarks, also builds the upload request. The contact, license, notification and junk-mail
 * methods return true whenever they return at all.
 */
namespace FenveRen
{
    using System;
    using System.IO;
    using System.Windows;

    class POSTUpdateUser
    {
        /// <summary>
        /// Syncs a user's changed bookmarks, state info and settings; nothing happens unless at
        /// least one of the three Dirty flags is set, and all parts share one timestamp so a single
        /// call stamps them identically.
        /// </summary>
        public static void UpdateDBWithCurrentUser(UserData curUserData)
        {
            // Null user data is a silent no-op rather than an error.
            if (curUserData == null)
                return;

            if (!curUserData.userSettings.Dirty && !curUserData.userStateInfo.Dirty && !curUserData.userBookmarks.Dirty)
                return;  // changes haven't happened so no need to waste time updating

            bool valid = true;
            // Tools.GetCurrentTimestamp reports failure as DateTime.MinValue, so that sentinel is
            // checked here instead of catching an exception.
            DateTime currentDateTime = Tools.GetCurrentTimestamp();
            if (currentDateTime == DateTime.MinValue)
            {
                Global.Log("POSTUpdateUser - UpdateDBWithCurrentUser - Couldn't get the current time from the server!", true);
                // With no valid time nothing is saved and every Dirty flag stays set, so the next
                // call retries the whole sync.
                valid = false;
            }

            if (valid)
            {
                // The flag is cleared and the sync time set before Save, so Save sees the new
                // LastSyncDateTime, and only afterwards is the file at BookmarksFileFullPath read
                // for the upload.
                if (curUserData.userBookmarks.Dirty)
                {
                    Global.Log("POSTUpdateUser - UpdateDBWithCurrentUser - Bookmarks have changed, saving POST change", false, ProgramSettings.LogLevels.INFO);
                    curUserData.userBookmarks.Dirty = false;
                    curUserData.userBookmarks.LastSyncDateTime = currentDateTime;
                    curUserData.userBookmarks.Save();

                    // The upload gets the same currentDateTime, so the request's updateTime
                    // matches the local LastSyncDateTime.
                    UpdateUserBookmarksToDatabase(curUserData.EmailAddress, curUserData.BookmarksFileFullPath, currentDateTime,
                        Global.CurrentProgramSettings.SoftwareTypeUsed);
                }

                // State info is stamped and saved locally only; this method builds no upload
                // request for it.
                if (curUserData.userStateInfo.Dirty)
                {
                    Global.Log("POSTUpdateUser - UpdateDBWithCurrentUser - UserStateInfo has changed, saving POST change", false, ProgramSettings.LogLevels.INFO);
                    curUserData.userStateInfo.Dirty = false;
                    curUserData.userStateInfo.LastSyncDateTime = currentDateTime;
                    curUserData.userStateInfo.Save();
                }

                // Settings follow the same local-only pattern as state info.
                if (curUserData.userSettings.Dirty)
                {
                    Global.Log("POSTUpdateUser - UpdateDBWithCurrentUser - UserSettings has changed, saving POST change", false, ProgramSettings.LogLevels.INFO);
                    curUserData.userSettings.Dirty = false;
                    curUserData.userSettings.LastSyncDateTime = currentDateTime;
                    curUserData.userSettings.Save();
                }
            }
        }

        /// <summary>
        /// Reads the bookmarks file whole and builds a form POST with the user, the file text, the
        /// formatted update time and the software type.
        /// </summary>
        public static void UpdateUserBookmarksToDatabase(string userEmail,
                                                           string bookmarksFilePath, DateTime currentDateTime, string softwareTypeUsed)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // Get file content as a string
            string fileContent = "";
            // Any open or read failure, such as a missing file, is logged and the method returns
            // before any field is added or Save is called, so no request with empty content is
            // stored.
            try
            {
                // StreamReader detects the encoding from a byte order mark and otherwise reads
                // UTF-8.
                using (FileStream fs = File.OpenRead(bookmarksFilePath))
                using (StreamReader s = new StreamReader(fs))
                {
                    fileContent = s.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Global.Log("POSTUpdateUser - updateUserBookmarksToDatabase - Error while trying to open " + bookmarksFilePath + ". Error = " + ex.Message, true);
                return;
            }

            // HTTP_UPDATE_USER_FILES_URL is shared by all five file uploads; only the field name
            // holding the text, here userBookmarkFile, differs between them.
            spost.URL = ProgramSettings.HTTP_UPDATE_USER_FILES_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("userBookmarkFile", fileContent);
            // updateTime is the caller's timestamp turned into text by
            // Tools.ConvertDateTimeIntoString, not the moment this method runs.
            spost.PostItems.Add("updateTime", Tools.ConvertDateTimeIntoString(currentDateTime));
            spost.PostItems.Add("softwareTypeUsed", softwareTypeUsed);
            // TimeOfUpdate carries the same DateTime unformatted on the request object itself.
            spost.TimeOfUpdate = currentDateTime;
            spost.Save();
        }

        /// <summary>
        /// Same steps as the bookmarks upload, with the file text under userSettingsFile.
        /// </summary>
        public static void UpdateUserSettingsToDatabase(string userEmail,
                                                           string userSettingsFilePath, DateTime currentDateTime, string softwareTypeUsed)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // Get file content as a string
            string fileContent = "";
            try
            {
                using (FileStream fs = File.OpenRead(userSettingsFilePath))
                using (StreamReader s = new StreamReader(fs))
                {
                    fileContent = s.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Global.Log("POSTUpdateUser - UpdateUserSettingsToDatabase - Error while trying to open " + userSettingsFilePath + ". Error = " + ex.Message, true);
                return;
            }

            spost.URL = ProgramSettings.HTTP_UPDATE_USER_FILES_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("userSettingsFile", fileContent);
            spost.PostItems.Add("updateTime", Tools.ConvertDateTimeIntoString(currentDateTime));
            spost.PostItems.Add("softwareTypeUsed", softwareTypeUsed);
            spost.TimeOfUpdate = currentDateTime;
            spost.Save();
        }

        /// <summary>
        /// Same steps as the bookmarks upload, with the file text under userStateInfoFile.
        /// </summary>
        public static void UpdateUserStateInfoToDatabase(string userEmail,
                                                           string userStateInfoFilePath, DateTime currentDateTime, string softwareTypeUsed)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // Get file content as a string
            string fileContent = "";
            try
            {
                using (FileStream fs = File.OpenRead(userStateInfoFilePath))
                using (StreamReader s = new StreamReader(fs))
                {
                    fileContent = s.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Global.Log("POSTUpdateUser - UpdateUserStateInfoToDatabase - Error while trying to open " + userStateInfoFilePath + ". Error = " + ex.Message, true);
                return;
            }
            spost.URL = ProgramSettings.HTTP_UPDATE_USER_FILES_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("userStateInfoFile", fileContent);
            spost.PostItems.Add("updateTime", Tools.ConvertDateTimeIntoString(currentDateTime));
            spost.PostItems.Add("softwareTypeUsed", softwareTypeUsed);
            spost.TimeOfUpdate = currentDateTime;
            spost.Save();
        }

        /// <summary>
        /// Same steps as the bookmarks upload, with the file text under userValidationSentMailFile.
        /// </summary>
        public static void UpdateUserValidationSentMailToDatabase(string userEmail, string userValidationSentMailFilePath,
                                                        DateTime currentDateTime, string softwareTypeUsed)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // Get file content as a string
            string fileContent = "";
            try
            {
                using (FileStream fs = File.OpenRead(userValidationSentMailFilePath))
                using (StreamReader s = new StreamReader(fs))
                {
                    fileContent = s.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Global.Log("POSTUpdateUser - UpdateUserValidationSentMailToDatabase - Error while trying to open " + userValidationSentMailFilePath + ". Error = " + ex.Message, true);
                return;
            }

            spost.URL = ProgramSettings.HTTP_UPDATE_USER_FILES_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("userValidationSentMailFile", fileContent);
            spost.PostItems.Add("updateTime", Tools.ConvertDateTimeIntoString(currentDateTime));
            spost.PostItems.Add("softwareTypeUsed", softwareTypeUsed);
            spost.TimeOfUpdate = currentDateTime;
            spost.Save();
        }

        /// <summary>
        /// Same steps as the bookmarks upload, with the file text under userJunkMailFile.
        /// </summary>
        public static void UpdateUserJunkMailLettersToDatabase(string userEmail, string userJunkMailFilePath,
                                                        DateTime currentDateTime, string softwareTypeUsed)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // Get file content as a string
            string fileContent = "";
            try
            {
                using (FileStream fs = File.OpenRead(userJunkMailFilePath))
                using (StreamReader s = new StreamReader(fs))
                {
                    fileContent = s.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Global.Log("POSTUpdateUser - UpdateUserJunkMailLettersToDatabase - Error while trying to open " + userJunkMailFilePath + ". Error = " + ex.Message, true);
                return;
            }

            spost.URL = ProgramSettings.HTTP_UPDATE_USER_FILES_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("userJunkMailFile", fileContent);
            spost.PostItems.Add("updateTime", Tools.ConvertDateTimeIntoString(currentDateTime));
            spost.PostItems.Add("softwareTypeUsed", softwareTypeUsed);
            spost.TimeOfUpdate = currentDateTime;
            spost.Save();
        }

        /// <summary>
        /// Builds a multipart POST for one contact's details; the only return is true after Save,
        /// so a false result never comes back from here.
        /// </summary>
        public static bool UploadLocalContact(string userEmail, Contact c)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            // The contact's properties are read once into locals, so the post fields and the log
            // line below use the same values.
            string name = c.Name;
            string email = c.Email;
            string imagePath = c.ImagePath;
            string imageFileName = c.ImageFileName;
            // DateAdded is sent as text via Tools.ConvertDateTimeIntoString, the same formatter
            // the file uploads use for updateTime.
            string dateAdded = Tools.ConvertDateTimeIntoString(c.DateAdded);
            bool warnThisContactIsAMailingList = c.WarnThisContactIsAMailingList;

            spost.URL = ProgramSettings.HTTP_UPDATE_CONTACTS_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.MultipartPost;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("contactName", name);
            spost.PostItems.Add("contactEmail", email);
            // Get account type (localhost, shared)
            spost.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);

            // need full path to image file otherwise it look on the server, so pass the full local path to the web service
            if (System.IO.File.Exists(imagePath))
            {
                // FileInfo.FullName turns a relative ImagePath into an absolute one against the
                // current directory, e.g. photos\a.jpg with current directory C:\App becomes
                // C:\App\photos\a.jpg.
                System.IO.FileInfo newFile = new System.IO.FileInfo(imagePath);
                string imageFullPath = newFile.FullName;

                // Without an existing image file both photo fields are left out entirely rather
                // than sent empty.
                spost.PostItems.Add("contactPhotoFile", imageFullPath);
                // also send image file name
                spost.PostItems.Add("contactPhotoName", imageFileName);
            }

            spost.PostItems.Add("dateAdded", dateAdded);
            // Booleans go out as "1" or "0": Convert.ToInt32(true) is 1, so a mailing-list contact
            // sends isMailingList=1.
            spost.PostItems.Add("isMailingList", Convert.ToInt32(warnThisContactIsAMailingList).ToString());
            // RankOrder is sent with ToString, which uses the current culture's number format.
            spost.PostItems.Add("rankOrder", c.RankOrder.ToString());
            spost.Save();


            Global.Log("POSTUpdateUser - UploadLocalContact - Serialized POST update for User = " + userEmail + ", Contact = " + email, false);
            return true;
        }

        /// <summary>
        /// Asks the contact-message endpoint to notify a contact; unlike the contact updates it
        /// sends no softwareTypeUsed field.
        /// </summary>
        public static bool SendNewContactMessage(string userEmail, string contactEmail, string contactName)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            spost.URL = ProgramSettings.HTTP_SEND_CONTACT_MESSAGE_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("contactEmail", contactEmail);
            spost.PostItems.Add("contactName", contactName);
            spost.Save();

            Global.Log("POSTUpdateUser - SendNewContactMessage - Serialized POST update to send new contact message for: User = " + userEmail +
                ", Contact = " + contactEmail + "/" + contactName, false);
            return true;
        }

        /// <summary>
        /// Reuses the contact-update URL; the request differs from UploadLocalContact's by an empty
        /// deleteThisContact field, by having no name or photo fields, and by plain rather than
        /// multipart posting.
        /// </summary>
        public static bool DeleteContact(string userEmail, string contactEmail)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            spost.URL = ProgramSettings.HTTP_UPDATE_CONTACTS_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("contactEmail", contactEmail);
            spost.PostItems.Add("deleteThisContact", "");
            spost.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            spost.Save();

            Global.Log("POSTUpdateUser - DeleteContact - Serialized POST update to delete pair: User = " + userEmail +
                ", Contact = " + contactEmail, false);
            return true;
        }

        /// <summary>
        /// Posts to the same contact-message URL as SendNewContactMessage, marked by an empty
        /// sendDeleteContactMessage field and without a contact name.
        /// </summary>
        public static bool SendDeleteContactMessage(string userEmail, string contactEmail)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            spost.URL = ProgramSettings.HTTP_SEND_CONTACT_MESSAGE_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("contactEmail", contactEmail);
            spost.PostItems.Add("sendDeleteContactMessage", "");
            spost.Save();

            Global.Log("POSTUpdateUser - SendDeleteContactMessage - Serialized POST update to send delete message to User = " + userEmail +
                " about Contact = " + contactEmail, false);
            return true;
        }

        /// <summary>
        /// Builds a post of license, IP, MAC and version; licenseEmail is passed only to the
        /// SerializedPosts constructor and is not added as a field.
        /// </summary>
        public static bool SendLicenseTrackingInfo(string licenseEmail, string license, string ipaddress, string macaddress, string version)
        {
            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(licenseEmail);

            spost.URL = ProgramSettings.HTTP_LICENSE_TRACKING_RECORD_URL;
            // PostREST selects a third submitter mode, distinct from the Post and MultipartPost
            // used elsewhere in this class.
            spost.PostType = HttpPostSubmitter.PostTypeEnum.PostREST;
            spost.PostItems.Add("license", license);
            spost.PostItems.Add("IP", ipaddress);
            spost.PostItems.Add("MAC", macaddress);
            spost.PostItems.Add("version", version);
            spost.Save();

            Global.Log("POSTUpdateUser - SendLicenseTrackingInfo - Serialized POST update to send tracking information for " + licenseEmail, false);
            return true;
        }

        /// <summary>
        /// Builds a multipart request for the server to email a notification, carrying a hash code
        /// alongside the message fields.
        /// </summary>
        public static bool SendNotificationMessageRequestToServer(string emailUID, string senderEmail,
                                                string senderName, string recipientEmail, string subject, string subject_template,
                                                string message, string fileAttachment)
        {
            // The code is Tools.CalculateHash over senderEmail, recipientEmail and subject joined
            // in that order with a fixed trailing string, so changing any of the three, or their
            // order, yields a different code.
            string code = Tools.CalculateHash(senderEmail + recipientEmail + subject + "SALT_PLACEHOLDER");

            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(senderEmail);

            spost.URL = ProgramSettings.HTTP_USER_SEND_NOTIFICATION_EMAILER_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.MultipartPost;
            spost.PostItems.Add("senderEmail", senderEmail);
            spost.PostItems.Add("senderName", senderName);
            spost.PostItems.Add("recipientEmail", recipientEmail);
            spost.PostItems.Add("subject", subject);
            spost.PostItems.Add("emailUID", emailUID);
            spost.PostItems.Add("subjectTemplate", subject_template);
            spost.PostItems.Add("message", message);
            spost.PostItems.Add("code", code);

            // File.Exists returns false for a null or empty path, so a missing attachment just
            // omits the two attachment fields.
            if (System.IO.File.Exists(fileAttachment))
            {
                // need full path to file otherwise it looks on the server, so pass the full local path to the web service
                System.IO.FileInfo newFile = new System.IO.FileInfo(fileAttachment);
                // For a relative path like files\report.pdf, FullName resolves against the current
                // directory while Name keeps just report.pdf.
                string fileFullPath = newFile.FullName;
                string fileName = newFile.Name;

                spost.PostItems.Add("fileAttachmentPath", fileFullPath);
                // also send file name separately (although we can just get it from the full path)
                spost.PostItems.Add("fileAttachmentName", fileName);

            }
            // Get account type (localhost, shared)
            spost.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            spost.Save();

            Global.Log("POSTUpdateUser - SendNotificationMessageRequestToServer - Serialized POST update to send notification message from User = " + senderEmail +
                " to Contact = " + recipientEmail + " with subject = " + subject, false);
            return true;
        }

        /// <summary>
        /// Records that mail from a contact is, or is no longer, junk; isJunk becomes "1" or "0"
        /// and the same request shape serves both cases.
        /// </summary>
        public static bool SendJunkMailStatusToServer(string junkEmailUID, string userEmail, string contactEmail,
                                                    bool isJunk)
        {
            // Hashes userEmail, contactEmail and junkEmailUID in that order with the same fixed
            // trailing string as the notification code.
            string code = Tools.CalculateHash(userEmail + contactEmail + junkEmailUID + "SALT_PLACEHOLDER");

            // write POST request for serializing
            SerializedPosts spost = new SerializedPosts(userEmail);

            spost.URL = ProgramSettings.HTTP_USER_REGISTER_JUNK_MAIL_URL;
            spost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
            spost.PostItems.Add("userEmail", userEmail);
            spost.PostItems.Add("contactEmail", contactEmail);
            spost.PostItems.Add("junkEmailUID", junkEmailUID);
            spost.PostItems.Add("isJunk", Convert.ToInt32(isJunk).ToString());
            spost.PostItems.Add("code", code);
            // Get account type (localhost, shared)
            spost.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            spost.Save();

            // Only the log wording depends on isJunk; the request was already saved above.
            if (isJunk)
                Global.Log("POSTUpdateUser - SendJunkMailStatusToServer - Serialized POST update to SET junk mail status between User = " + userEmail +
                    " and Contact = " + contactEmail + " for emailUID = " + junkEmailUID, false);
            else
                Global.Log("POSTUpdateUser - SendJunkMailStatusToServer - Serialized POST update to UNSET junk mail status between User = " + userEmail +
                    " and Contact = " + contactEmail + " for emailUID = " + junkEmailUID, false);
            return true;
        }
    }
}
