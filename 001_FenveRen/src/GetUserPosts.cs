/*
 * Runs one-shot queries against remote user and license endpoints. Each method builds a fresh
 * HttpPostSubmitter, posts form items and reads the plain-text reply. Most user queries go to the
 * same info URL and differ only in which flag key they send alongside the email. A reply starting
 * with "Error." means failure; any other reply is returned, converted where needed, through an out
 * parameter together with a bool. License checks map reply prefixes such as "Yes." or "No." onto
 * UserLicenseResult, which GetUserLicenseStringFromResult turns into display text.
 */
namespace FenveRen
{
    using System;

    /// <summary>
    /// All members are static and each builds its own submitter, so no state carries between calls
    /// and they can be made in any order; the only shared inputs are the static ProgramSettings
    /// URLs and Global.CurrentProgramSettings.SoftwareTypeUsed.
    /// </summary>
    public class GetUserPosts
    {
        /// <summary>
        /// Maps each of the five UserLicenseResult values to a fixed sentence. Any other value,
        /// such as one cast from an integer outside 0 to 4, falls out of the switch to the final
        /// fallback text.
        /// </summary>
        public static string GetUserLicenseStringFromResult(UserLicenseResult result)
        {
            switch (result)
            {
                case UserLicenseResult.INVALID_LICENSE_PARAMETERS:
                    return "This license is invalid.";

                case UserLicenseResult.VALID_LICENSE_PARAMTERS:
                    return "This license is valid.";

                case UserLicenseResult.EXPIRED_LICENSE:
                    return "This license has expired.";

                case UserLicenseResult.DISABLED_LICENSE:
                    return "This license has been disabled.";

                case UserLicenseResult.ERROR:
                    return "Error has occured.";
            }
            return "Unknown result";
        }

        /// <summary>
        /// Asks the info endpoint for the numeric ID tied to the email by sending the getID flag
        /// key with an empty value. The reply text itself is the ID, so a reply of "123" yields
        /// userID 123 and true.
        /// </summary>
        public static bool getUserID(string emailAddress, out long userID)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getID", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            // Only a reply beginning with "Error." counts as failure, and StartsWith here is
            // case-sensitive, so "error." would not match; any other reply is treated as the
            // value.
            if (!response.StartsWith("Error."))
            {
                userID = Convert.ToInt64(response);
                return true;
            }
            // C# requires the out parameter to be assigned on every path; 0 marks the failure case
            // alongside false.
            userID = 0L;
            return false;
        }

        /// <summary>
        /// Same request shape as getUserID with the getContactsAddedCounter flag. The reply is read
        /// as an unsigned 32-bit count, so "42" gives 42.
        /// </summary>
        public static bool getUserContactsAddedCounter(string emailAddress, out uint contactsCounter)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getContactsAddedCounter", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                contactsCounter = Convert.ToUInt32(response);
                return true;
            }
            contactsCounter = 0;
            return false;
        }

        /// <summary>
        /// The reply text is returned unchanged as the city; on failure city is null, so callers
        /// test the bool before using it.
        /// </summary>
        public static bool getUserCity(string emailAddress, out string city)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getCity", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                city = response;
                return true;
            }
            city = null;
            return false;
        }

        /// <summary>
        /// Fetches the private password for the email as raw reply text, using the
        /// getPrivatePassword flag; null after an "Error." reply.
        /// </summary>
        public static bool getPrivatePassword(string emailAddress, out string privatePassword)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getPrivatePassword", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                privatePassword = response;
                return true;
            }
            privatePassword = null;
            return false;
        }

        /// <summary>
        /// Same pattern with the getPublicPassword flag; the out parameter carries whatever text
        /// the server returns for that flag.
        /// </summary>
        public static bool getPublicPassword(string emailAddress, out string sharedPassword)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getPublicPassword", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                sharedPassword = response;
                return true;
            }
            sharedPassword = null;
            return false;
        }

        /// <summary>
        /// The reply is a date string handed to Tools.ConvertStringIntoDateTime. On failure the out
        /// value is DateTime.MinValue, which compares earlier than any other DateTime.
        /// </summary>
        public static bool getUserBookmarksLastUpdated(string emailAddress, out DateTime lastDateSynced)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserBookmarksLastUpdated", "_");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                // The accepted date format is decided inside Tools.ConvertStringIntoDateTime; this
                // method passes the reply to it without trimming or checking.
                lastDateSynced = Tools.ConvertStringIntoDateTime(response);
                return true;
            }
            lastDateSynced = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Returns the whole bookmarks content as one string. The reply is not decoded or checked
        /// beyond the "Error." prefix.
        /// </summary>
        public static bool getUserBookmarksFile(string emailAddress, out string userBookmarksFile)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserBookmarks", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                userBookmarksFile = response;
                return true;
            }
            userBookmarksFile = null;
            return false;
        }

        /// <summary>
        /// Settings counterpart of getUserBookmarksLastUpdated, with the same DateTime.MinValue
        /// value on failure.
        /// </summary>
        public static bool getUserSettingsLastUpdated(string emailAddress, out DateTime lastDateSynced)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserSettingsLastUpdated", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                lastDateSynced = Tools.ConvertStringIntoDateTime(response);
                return true;
            }
            lastDateSynced = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Returns the settings content as raw reply text, or null when the reply starts with
        /// "Error.".
        /// </summary>
        public static bool getUserSettingsFile(string emailAddress, out string userSettingsFile)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserSettings", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                userSettingsFile = response;
                return true;
            }
            userSettingsFile = null;
            return false;
        }

        /// <summary>
        /// State-info timestamp query, built and failing the same way as the other LastUpdated
        /// methods.
        /// </summary>
        public static bool getUserStateInfoLastUpdated(string emailAddress, out DateTime lastDateSynced)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserStateInfoLastUpdated", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                lastDateSynced = Tools.ConvertStringIntoDateTime(response);
                return true;
            }
            lastDateSynced = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Returns the state-info content as raw reply text, or null on an "Error." reply.
        /// </summary>
        public static bool getUserStateInfoFile(string emailAddress, out string userStateInfoFile)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserStateInfo", "");
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                userStateInfoFile = response;
                return true;
            }
            userStateInfoFile = null;
            return false;
        }

        /// <summary>
        /// Unlike the sibling queries, it posts no softwareTypeUsed item. It also treats an empty
        /// reply as failure, so success requires a non-empty reply that does not begin with
        /// "Error.".
        /// </summary>
        public static bool getUserValidationSentMailFile(string emailAddress, out string userValidationSentMailFile)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("getUserValidationSentMail", "");
            string response = submitter.Post();
            if (!response.StartsWith("Error.") && (response != ""))
            {
                userValidationSentMailFile = response;
                return true;
            }
            userValidationSentMailFile = null;
            return false;
        }

        /// <summary>
        /// Asks the pair-check endpoint whether serialNumber belongs to emailAddress for the given
        /// software type. The result is true only if the reply begins with "Yes.", so "No.", an
        /// error text or an empty reply all give false.
        /// </summary>
        public static bool getValidUserLicensePair(string emailAddress, string serialNumber, string licenseSoftwareType)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_CHECK_EMAIL_AND_LICENSE_NUM_PAIR_URL;
            submitter.PostItems.Clear();
            submitter.PostItems.Add("userEmail", emailAddress);
            submitter.PostItems.Add("userLicenseNum", serialNumber);
            submitter.PostItems.Add("softwareTypeUsed", licenseSoftwareType); 
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string str = submitter.Post();
            if (!str.StartsWith("Yes."))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the email registered for a user directory. No flag key is sent, only
        /// userDirectory, and on success the reply text is the email.
        /// </summary>
        public static bool getUserEmailFromDirectory(string userDirectory, out string userEmail)
        {
            // Reduces the path to a bare name. For "Users\\abc\\ " the first Replace gives "abc\\
            // ", Trim gives "abc\\", and the second Replace gives "abc". Replace removes every
            // occurrence, not only a leading one.
            string userDirectoryName = userDirectory.Replace("Users\\", "").Trim();
            userDirectoryName = userDirectoryName.Replace("\\", "");
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_INFO_ON_USER_URL;
            submitter.PostItems.Add("userDirectory", userDirectoryName);
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string response = submitter.Post();
            if (!response.StartsWith("Error."))
            {
                userEmail = response;
                return true;
            }
            userEmail = null;
            return false;
        }

        /// <summary>
        /// Validates a license account's email and password against the license-account URL and
        /// classifies the reply into a UserLicenseResult.
        /// </summary>
        public static UserLicenseResult getValidLicenseAccount(string licenseEmail, string licensePassword)
        {
            // Only empty strings are rejected locally. A null email or password does not equal ""
            // and is passed on to the request.
            if ((licenseEmail == "") || (licensePassword == ""))
            {
                return UserLicenseResult.INVALID_LICENSE_PARAMETERS;
            }
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_CHECK_LICENSE_ACCOUNT_URL;
            submitter.PostItems.Add("licenseEmail", licenseEmail);
            submitter.PostItems.Add("licensePassword", licensePassword);
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string str = submitter.Post();

            // This log line runs after the request has returned, whatever the reply, and records
            // the URL but not the credentials.
            Global.Log("GetUserPosts - getValidLicenseAccount - Trying to validate at " + ProgramSettings.HTTP_CHECK_LICENSE_ACCOUNT_URL, false);

            // Reply prefixes are checked in turn: "Yes." means valid, "No." means invalid
            // parameters, and "Expired." and "Disabled." map to their own states. Anything else,
            // including "Error." replies, falls through to ERROR and the full reply is logged.
            if (str.StartsWith("Yes."))
            {
                return UserLicenseResult.VALID_LICENSE_PARAMTERS;
            }
            if (str.StartsWith("No."))
            {
                return UserLicenseResult.INVALID_LICENSE_PARAMETERS;
            }
            if (str.StartsWith("Expired."))
            {
                return UserLicenseResult.EXPIRED_LICENSE;
            }
            if (str.StartsWith("Disabled."))
            {
                return UserLicenseResult.DISABLED_LICENSE;
            }
            Global.Log("GetUserPosts - getValidLicenseAccount - Error while getting license info. Result = " + str, false);
            return UserLicenseResult.ERROR;
        }

        /// <summary>
        /// Reads the license count from the license-account URL using the getNumLicenses flag; only
        /// the email is sent, with no password.
        /// </summary>
        public static int GetNumLicensesOnAccount(string licenseEmail)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_CHECK_LICENSE_ACCOUNT_URL;
            submitter.PostItems.Add("licenseEmail", licenseEmail);
            submitter.PostItems.Add("getNumLicenses", "");
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string strNumber = submitter.Post();
            // A reply such as "5" returns 5. Any reply that does not parse as an int, for example
            // "Error. x", is caught, logged and reported as 0, so a return of 0 covers both a zero
            // count and a failed parse.
            try
            {
                return Convert.ToInt32(strNumber);
            }
            catch (Exception)
            {
                Global.Log("GetUserPosts - GetNumLicensesOnAccount - Garbage string returned: " + strNumber, true);
                return 0;
            }
        }

        /// <summary>
        /// Returns the reply text as the password type, unchanged and not checked against any list,
        /// or null when it begins with "Error.".
        /// </summary>
        public static string GetMultiUserPasswordTypeOnLicenseAccount(string licenseEmail)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_CHECK_LICENSE_ACCOUNT_URL;
            submitter.PostItems.Add("licenseEmail", licenseEmail);
            submitter.PostItems.Add("getMultiUserPasswordType", "");
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string passwordType = submitter.Post();
            if (passwordType.StartsWith("Error.") )
            {
                return null;
            }
            return passwordType;
        }

        /// <summary>
        /// Same shape as GetMultiUserPasswordTypeOnLicenseAccount, using the getSoftwareTypeUsed
        /// flag.
        /// </summary>
        public static string GetSoftwareTypeOnLicenseAccount(string licenseEmail)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_CHECK_LICENSE_ACCOUNT_URL;
            submitter.PostItems.Add("licenseEmail", licenseEmail);
            submitter.PostItems.Add("getSoftwareTypeUsed", "");
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string softwareType = submitter.Post();
            if (softwareType.StartsWith("Error."))
            {
                return null;
            }
            return softwareType;
        }

        /// <summary>
        /// Authenticates with the license email and password plus the current software type. On
        /// success the raw reply is handed to the ListOfUsers constructor, which does the parsing;
        /// userList is null after an "Error." reply.
        /// </summary>
        public static bool GetListOfUsersForLicense(string licenseEmail, string licensePassword, out ListOfUsers userList)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_LIST_OF_USERS_ON_LICENSE_URL;
            submitter.PostItems.Add("licenseEmail", licenseEmail);
            submitter.PostItems.Add("licensePassword", licensePassword);
            submitter.PostItems.Add("softwareTypeUsed", Global.CurrentProgramSettings.SoftwareTypeUsed);
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;
            string listOfUsers = submitter.Post();
            if (listOfUsers.StartsWith("Error."))
            {
                userList = null;
                return false;
            }
            userList = new ListOfUsers(listOfUsers);
            return true;
        }

        /// <summary>
        /// The incoming value of output_string is ignored and always overwritten. On success it
        /// holds the full reply, including its "Yes." prefix; otherwise "Error. " is put in front
        /// of whatever came back, so a reply of "No." becomes "Error. No.".
        /// </summary>
        public static bool GetUsersContactValidationStatus(string userID, ref string output_string)
        {
            HttpPostSubmitter submitter = new HttpPostSubmitter();
            submitter.Url = ProgramSettings.HTTP_GET_USERS_CONTACT_VALIDATION_STATUS_URL;
            submitter.PostItems.Add("userID", userID);
            submitter.Type = HttpPostSubmitter.PostTypeEnum.Post;

            string responseString = submitter.Post();

            if (responseString.StartsWith("Yes."))
            {
                output_string = responseString;
                return true;
            }

            output_string = "Error. " + responseString;
            return false;
        }

        /// <summary>
        /// Outcomes of a license check, produced by getValidLicenseAccount and turned into text by
        /// GetUserLicenseStringFromResult. The members take the default values 0 to 4 in
        /// declaration order.
        /// </summary>
        public enum UserLicenseResult
        {
            INVALID_LICENSE_PARAMETERS,
            VALID_LICENSE_PARAMTERS,
            EXPIRED_LICENSE,
            DISABLED_LICENSE,
            ERROR
        }
    }
}
